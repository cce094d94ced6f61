namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// InvoiceType here and OrderMain.InvoiceType both use 100/200 for the same forms. Keep those
    /// numbers equal if one is converted to the other by value.
    /// </summary>
    public class Market
    {
        /// <summary>
        /// 通路狀態
        /// </summary>
        public enum Status
        {
            停用 = 0,
            正常 = 1
        }


        /// <summary>
        /// 是否為代工廠
        /// </summary>
        public enum OemAgency
        {
            否 = 0,
            是 = 1
        }


        /// <summary>
        /// 收費
        /// </summary>
        public enum COD
        {
            否 = 0,   // 不用收費
            是 = 1    // 要收費
        }

        /// <summary>
        /// 帳單類型
        /// </summary>
        public enum BillType
        {
            郵寄 = 100,
            電子檔 = 200
        }

        /// <summary>
        /// 發票類型
        /// </summary>
        public enum InvoiceType
        {
            二聯式 = 100,
            三聯式 = 200
        }
    }
}
