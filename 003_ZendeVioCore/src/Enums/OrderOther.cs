/*
 * Enums for extra order charges: the kind of shipping change, who is billed (客戶 or 門市), and the
 * charge Type.
 */
using System;

namespace ZendeVio.Core.Enums
{
    public class OrderOther
    {
        /// <summary>
        /// 送貨方式.
        /// </summary>
        public enum ShippingMethod
        {
            /// <summary>
            /// Numbering starts at 400. This enum is separate from OrderMain.ShippingMethod, where
            /// 400 is 中和公司自取及歸還.
            /// </summary>
            更換歸還門市 = 400,
            更換回收地址 = 500,
            到店改到府 = 600,
            到府改到店 = 700,
            配送到店 = 800,
            退租加收運費 = 900
        }

        /// <summary>
        /// 請款對象.
        /// </summary>
        public enum BillingTarget
        {
            客戶 = 100,
            門市 = 200
        }

        /// <summary>
        /// 類型.
        /// </summary>
        public enum Type
        {
            運費 = 100,
            維修費 = 200,
            耗材費 = 300
        }
    }
}
