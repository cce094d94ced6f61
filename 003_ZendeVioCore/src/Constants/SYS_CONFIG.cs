namespace ZendeVio.Core.Constants
{
    /// <summary>
    /// These strings are lookup keys for system settings, not the setting values. Changing a string
    /// stops lookups from finding rows stored under the old key. Keys whose summaries say several
    /// values are separated by semicolons, such as the administrator accounts and public holidays,
    /// must be split on ';' before use. Values should be trimmed so a stray space does not break
    /// matching.
    /// </summary>
    public static class SYS_CONFIG
    {
        /// <summary>
        /// The fields are static readonly rather than const, so they cannot appear in attribute
        /// arguments or switch case labels. Referencing them always reads the value from this
        /// assembly, so changing a key affects every caller without each caller being rebuilt. Two
        /// fields sharing the same string would read the same setting row.
        /// </summary>
        public static readonly string SystemName = "SYSTEM_NAME";


        /// <summary>
        /// 系統管理者帳號, 多個用分號分隔
        /// </summary>
        public static readonly string 系統管理者帳號 = "系統管理者帳號";


        /// <summary>
        /// 開放租賃縣市
        /// </summary>
        public static readonly string 開放租賃縣市 = "開放租賃縣市";


        /// <summary>
        /// 國定假日, 多個用分號分隔
        /// </summary>
        public static readonly string 國定假日 = "國定假日";


        /// <summary>
        /// 租賃網址
        /// </summary>
        public static readonly string UrlZendeVio = "UrlZendeVio";


        /// <summary>
        /// 後台網址
        /// </summary>
        public static readonly string UrlZendeVioAdmin = "UrlZendeVioAdmin";


        /// <summary>
        /// 簡訊範本_付款通知
        /// </summary>
        public static readonly string 簡訊_付款通知 = "簡訊範本_付款通知";


        /// <summary>
        /// 簡訊範本_忘記密碼
        /// </summary>
        public static readonly string 簡訊_忘記密碼 = "簡訊範本_忘記密碼";


        /// <summary>
        /// 簡訊範本_即將到期通知
        /// </summary>
        public static readonly string 簡訊_即將到期通知 = "簡訊範本_即將到期通知";


        /// <summary>
        /// 簡訊範本_到期通知
        /// </summary>
        public static readonly string 簡訊_到期通知 = "簡訊範本_到期通知";


        /// <summary>
        /// 簡訊範本_即將到期通知_佳醫代客下單
        /// </summary>
        public static readonly string 簡訊_即將到期通知_佳醫代客下單 = "簡訊範本_即將到期通知_佳醫代客下單";


        /// <summary>
        /// 簡訊範本_到期通知_佳醫代客下單
        /// </summary>
        public static readonly string 簡訊_到期通知_佳醫代客下單 = "簡訊範本_到期通知_佳醫代客下單";


        /// <summary>
        /// 簡訊範本_即將到期通知_小編
        /// </summary>
        public static readonly string 簡訊_即將到期通知_小編 = "簡訊範本_到期通知_小編";


        /// <summary>
        /// 簡訊範本_到期通知_小編
        /// </summary>
        public static readonly string 簡訊_到期通知_小編 = "簡訊範本_到期通知_小編";


        /// <summary>
        /// 輔具分類編號_輪椅
        /// </summary>
        public static readonly string 輔具分類編號_輪椅 = "輔具分類編號_輪椅";


        /// <summary>
        /// 輔具分類編號_床墊
        /// </summary>
        public static readonly string 輔具分類編號_床墊 = "輔具分類編號_床墊";


        /// <summary>
        /// 輔具分類編號_電動床
        /// </summary>
        public static readonly string 輔具分類編號_電動床 = "輔具分類編號_電動床";


        /// <summary>
        /// 運費類型編號_居家照顧床
        /// </summary>
        public static readonly string 運費類型編號_居家照顧床 = "運費類型編號_居家照顧床";


        /// <summary>
        /// 輔具產編列印_公司名稱
        /// </summary>
        public static readonly string 輔具產編列印_公司名稱 = "輔具產編列印_公司名稱";


        /// <summary>
        /// 輔具產編列印_電話
        /// </summary>
        public static readonly string 輔具產編列印_電話 = "輔具產編列印_電話";


        /// <summary>
        /// 代工輔具分類編號_輪椅
        /// </summary>
        public static readonly string 代工輔具分類編號_輪椅 = "代工輔具分類編號_輪椅";


        /// <summary>
        /// 對帳報表匯出_公司名稱
        /// </summary>
        public static readonly string 對帳報表匯出_公司名稱 = "對帳報表匯出_公司名稱";


        /// <summary>
        /// 對帳報表匯出_公司郵遞區號
        /// </summary>
        public static readonly string 對帳報表匯出_公司郵遞區號 = "對帳報表匯出_公司郵遞區號";


        /// <summary>
        /// 對帳報表匯出_公司地址
        /// </summary>
        public static readonly string 對帳報表匯出_公司地址 = "對帳報表匯出_公司地址";


        /// <summary>
        /// 對帳報表匯出_公司電話
        /// </summary>
        public static readonly string 對帳報表匯出_公司電話 = "對帳報表匯出_公司電話";


        /// <summary>
        /// 官網聯絡我們_地址
        /// </summary>
        public static readonly string 官網聯絡我們_地址 = "官網聯絡我們_地址";


        /// <summary>
        /// 官網聯絡我們_信箱
        /// </summary>
        public static readonly string 官網聯絡我們_信箱 = "官網聯絡我們_信箱";


        /// <summary>
        /// 官網聯絡我們_電話
        /// </summary>
        public static readonly string 官網聯絡我們_電話 = "官網聯絡我們_電話";


        /// <summary>
        /// 官網聯絡我們_傳真
        /// </summary>
        public static readonly string 官網聯絡我們_傳真 = "官網聯絡我們_傳真";


        /// <summary>
        /// 官網Copyright
        /// </summary>
        public static readonly string 官網_Copyright = "官網_Copyright";


        /// <summary>
        /// 官網HeadTitle
        /// </summary>
        public static readonly string 官網_HeadTitle = "官網_HeadTitle";


        /// <summary>
        /// 合約書_直客_出租人
        /// </summary>
        public static readonly string 合約書_直客_出租人 = "合約書_直客_出租人";


        /// <summary>
        /// 合約書_門市_供貨廠商
        /// </summary>
        public static readonly string 合約書_門市_供貨廠商 = "合約書_門市_供貨廠商";


        /// <summary>
        /// 出貨單標題_租賃
        /// </summary>
        public static readonly string 出貨單標題_租賃 = "出貨單標題_租賃";


        /// <summary>
        /// 回收單標題_租賃
        /// </summary>
        public static readonly string 回收單標題_租賃 = "回收單標題_租賃";


        /// <summary>
        /// 佳醫代客下單帳號
        /// </summary>
        public static readonly string 佳醫代客下單帳號 = "佳醫代客下單帳號";
    }
}
