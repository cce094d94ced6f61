namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// Holds the permission code list used to decide which staff functions a login may reach.
    /// </summary>
    public class Auth
    {
        /// <summary>
        /// Each value identifies one back-office function, grouped by area in numeric ranges.
        /// 100-700 are system settings, 1100-1500 assistive devices, 2100 consumers, 3100-3200
        /// channels and stores, and 5100-5500 orders. 6100-6920 are partner-factory work and
        /// 9100-9800 are reports. A new function should take a free number inside its area's range,
        /// and existing numbers must not change. The three negative values are access levels rather
        /// than functions: NotLogin (-100), Login (-50) and 不設限 (-1). Keeping them below zero stops
        /// them colliding with any function code. When adding an entry, keep the Chinese member
        /// name and its summary in step. The summaries don't always repeat the name; 系統管理員, for
        /// example, is described as per-role permission setup.
        /// </summary>
        public enum Code
        {
            #region System
            /// <summary>
            /// 未登入
            /// </summary>
            NotLogin = -100,

            /// <summary>
            /// 已登入
            /// </summary>
            Login = -50,

            /// <summary>
            /// 不設限
            /// </summary>
            不設限 = -1,

            /// <summary>
            /// 各角色權限設定
            /// </summary>
            系統管理員 = 1,

            /// <summary>
            /// 後台功能設定
            /// </summary>
            後台選單管理 = 100,

            /// <summary>
            /// 帳號管理
            /// </summary>
            帳號管理 = 200,

            /// <summary>
            /// 群組管理
            /// </summary>
            群組管理 = 300,

            /// <summary>
            /// 權限管理
            /// </summary>
            權限管理 = 400,

            /// <summary>
            /// 形象圖管理
            /// </summary>
            形象圖管理 = 500,

            /// <summary>
            /// 新聞發佈管理
            /// </summary>
            新聞發佈管理 = 600,

            /// <summary>
            /// 網站固定頁面設定
            /// </summary>
            固定頁管理 = 700,
            #endregion

            #region 輔具
            /// <summary>
            /// 輔具運費管理
            /// </summary>
            輔具_運費管理 = 1100,

            /// <summary>
            /// 輔具分類管理
            /// </summary>
            輔具_分類管理 = 1200,

            /// <summary>
            /// 輔具規格管理
            /// </summary>
            輔具_規格管理 = 1250,

            /// <summary>
            /// 輔具管理
            /// </summary>
            輔具_輔具管理 = 1300,

            /// <summary>
            /// 輔具排行榜管理
            /// </summary>
            輔具_排行榜管理 = 1400,

            /// <summary>
            /// 輔具庫存管理
            /// </summary>
            輔具_庫存管理 = 1500,
            #endregion

            #region 消費者
            /// <summary>
            /// 消費者帳號管理
            /// </summary>
            消費者帳號管理 = 2100,
            #endregion

            #region 門市
            /// <summary>
            /// 通路管理
            /// </summary>
            門市_通路管理 = 3100,

            /// <summary>
            /// 門市管理
            /// </summary>
            門市_門市管理 = 3200,
            #endregion

            #region 訂單
            /// <summary>
            /// 詢問單管理
            /// </summary>
            訂單_詢問單管理 = 5100,

            /// <summary>
            /// 訂單管理
            /// </summary>
            訂單_訂單管理 = 5200,

            /// <summary>
            /// 出貨管理
            /// </summary>
            訂單_出貨管理 = 5300,

            /// <summary>
            /// 回收管理
            /// </summary>
            訂單_回收管理 = 5400,

            /// <summary>
            /// 回收清消維修報廢管理
            /// </summary>
            訂單_回收清消維修報廢 = 5500,
            #endregion

            #region 輔具(代工)
            /// <summary>
            /// 代工運費管理
            /// </summary>
            代工_運費管理 = 6100,

            /// <summary>
            /// 代工輔具類別管理
            /// </summary>
            代工_分類管理 = 6200,

            /// <summary>
            /// 代工輔具清潔消毒費設定
            /// </summary>
            代工_清消費用管理 = 6300,

            /// <summary>
            /// 代工輔具型號管理.
            /// </summary>
            代工_輔具管理 = 6400,

            /// <summary>
            /// 代工輔具庫存管理.
            /// </summary>
            代工_庫存管理 = 6500,

            /// <summary>
            /// 代工出貨管理.
            /// </summary>
            代工_出貨管理 = 6600,

            /// <summary>
            /// 代工回收管理.
            /// </summary>
            代工_回收管理 = 6700,

            /// <summary>
            /// 代工輔具清消維修報廢管理.
            /// </summary>
            代工_待確認執行管理 = 6800,

            /// <summary>
            /// 代工分潤報表.
            /// </summary>
            代工_對帳報表 = 6900,

            /// <summary>
            /// 代工輔具清潔消毒維修紀錄.
            /// </summary>
            代工_輔具清消維修記錄 = 6910,

            /// <summary>
            /// 代工執行統計.
            /// </summary>
            代工_輔具清消維修統計 = 6915,

            /// <summary>
            /// 輔具執行記錄表.
            /// </summary>
            代工_輔具執行記錄 = 6920,
            #endregion

            #region 報表
            /// <summary>
            /// 輔具出租記錄
            /// </summary>
            報表_輔具出租記錄 = 9100,

            /// <summary>
            /// 輔具清潔消毒維修記錄
            /// </summary>
            報表_輔具清消維修記錄 = 9200,

            /// <summary>
            /// 輔具清潔消毒維修統計
            /// </summary>
            報表_輔具清消維修統計 = 9300,

            /// <summary>
            /// 租轉售記錄
            /// </summary>
            報表_租轉售記錄 = 9350,

            /// <summary>
            /// 門市分潤報表
            /// </summary>
            報表_門市對帳報表 = 9400,

            /// <summary>
            /// 直客分潤報表
            /// </summary>
            報表_直客對帳報表 = 9500,

            /// <summary>
            /// 銷售報表
            /// </summary>
            報表_銷售報表 = 9600,

            /// <summary>
            /// 營業報表
            /// </summary>
            報表_營業報表 = 9800
            #endregion
        }
    }
}
