using System;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 訂單.
    /// </summary>
    public class OrderMain
    {
        /// <summary>
        /// 訂單類型.
        /// </summary>
        public enum Type
        {
            一般 = 100,
            續租 = 200
        }

        /// <summary>
        /// 訂單來源.
        /// </summary>
        public enum Source
        {
            直客 = 100,
            通路 = 200,
            通路轉介 = 300,
            /// <summary>
            /// 後台整批匯入的訂單.
            /// </summary>
            匯入 = 400,
            /// <summary>
            /// 純銷售: a purchase order (RentedFor 訂購), whose lines keep their cost.
            /// </summary>
            純銷售 = 500
        }

        /// <summary>
        /// 租借目的.
        /// </summary>
        public enum RentedFor
        {
            客人租用 = 100,
            門市展示 = 200,
            訂購 = 300
        }

        /// <summary>
        /// 訂單狀態.
        /// </summary>
        public enum Status
        {
            詢問中 = 100,
            待付款 = 200,
            待確認 = 210,
            待出貨 = 300,
            出貨準備中 = 400,
            訂單中止 = 500,
            已出貨 = 600,
            使用中 = 700,
            待結案 = 800,
            已結案 = 9999
        }

        /// <summary>
        /// 付款方式.
        /// </summary>
        public enum PayMethod
        {
            ATM轉帳 = 100,
            現金支付 = 300,
            月結 = 500
        }

        /// <summary>
        /// 付款狀態.
        /// </summary>
        public enum PaymentStatus
        {
            待付款 = 100,
            待確認 = 200,
            已付款 = 300
        }

        /// <summary>
        /// 發票格式.
        /// </summary>
        public enum InvoiceType
        {
            二聯式 = 100,
            三聯式 = 200
        }

        /// <summary>
        /// 訂單格式.
        /// </summary>
        public enum BillType
        {
            紙本 = 100,
            電子 = 200
        }

        /// <summary>
        /// 送貨方式.
        /// </summary>
        public enum ShippingMethod
        {
            到店自取及歸還 = 100,
            到府收送 = 200,
            龜山工廠自取及歸還 = 300,
            中和公司自取及歸還 = 400,
            配送至門市展示 = 9000,
            續租 = 9999
        }
    }
}
