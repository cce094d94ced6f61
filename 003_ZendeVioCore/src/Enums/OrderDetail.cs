using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// 2999-12-31 leaves room for date arithmetic; adding 30 days gives 3000-01-30 without error.
    /// </summary>
    public class OrderDetail
    {

        /// <summary>
        /// 結案日設為 DateTime.MaxValue 會有潛在溢位錯誤，所以改用這個
        /// </summary>
        public static readonly DateTime PermanentEndDate = new DateTime(2999, 12, 31);

        /// <summary>
        /// 購買類型.
        /// </summary>
        public enum BuyType
        {
            [Display(Name = "租借")]
            租借_主產品 = 100,
            [Display(Name = "租借(組合品)")]
            租借_組合品 = 150,
            [Display(Name = "耗材")]
            贈送_耗材 = 200,
            [Display(Name = "加租(配件&耗材)")]
            加租_配件耗材 = 300,
            [Display(Name = "加購")]
            加購 = 500,
        }

        /// <summary>
        /// 計費方式.
        /// </summary>
        public enum PeriodType
        {
            週租 = 100,
            月租 = 200
        }

        /// <summary>
        /// 商品狀態.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Uses the same 300-700 numbers as OrderMain.Status for the same stages. However, 100,
            /// 200, 800 and 900 mean different things in the two lists, so don't compare them by
            /// number.
            /// </summary>
            待確認 = 100,
            已確認 = 200,
            待出貨 = 300,
            出貨準備中 = 400,
            訂單中止 = 500,
            /// <summary>
            /// 強制終止 and 未成立 end a line like 訂單中止 (see OrderHelper.IsOrderDetailTerminal).
            /// </summary>
            強制終止 = 510,
            未成立 = 520,
            已出貨 = 600,
            使用中 = 700,
            轉續租 = 800,
            轉退租 = 900,
            已結案 = 9999,
        }


        /// <summary>
        /// 續租狀態.
        /// </summary>
        public enum RenewStatus
        {
            /// <summary>
            /// 0 means the customer has not yet chosen to renew or return.
            /// </summary>
            未確認 = 0,

            /// <summary>
            /// 續租.
            /// </summary>
            續租 = 100,

            /// <summary>
            /// 歸還.
            /// </summary>
            歸還 = 200
        }

        /// <summary>
        /// 出貨點.
        /// </summary>
        public enum ShipPlace
        {
            renrabex = 100,
            門市 = 200
        }
    }

}
