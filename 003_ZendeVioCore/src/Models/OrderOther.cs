/*
 * Holds one extra charge attached to an order, linked by id to the order, a detail line and an
 * address record. Its type, billing target, payment status, shipping method and verification codes
 * are kept as ints. Each has a string property that names the code on every read. A nested
 * Order.DeliveryObj carries the delivery details.
 */
using ZendeVio.Core.Enums;
using System;

namespace ZendeVio.Core.Models
{
    public class OrderOther
    {
        public class OtherItem
        {
            public long Id { get; set; }
            public long OrderId { get; set; }
            public long OrderDetailId { get; set; }
            public long OrderAddressId { get; set; }
            public int EN_Type { get; set; }
            /// <summary>
            /// Each String property parses its int with Enum.Parse, so an undefined code comes back
            /// as digits rather than throwing.
            /// </summary>
            public string TypeString { get { return ((Enums.OrderOther.Type)Enum.Parse(typeof(Enums.OrderOther.Type), this.EN_Type.ToString())).ToString(); } }
            public int EN_BillingTarget { get; set; }
            public string BillingTargetString { get { return ((Enums.OrderOther.BillingTarget)Enum.Parse(typeof(Enums.OrderOther.BillingTarget), this.EN_BillingTarget.ToString())).ToString(); } }
            public decimal Fee { get; set; }
            public decimal FloorFee { get; set; }
            public string Description { get; set; }
            public int EN_PaymentStatus { get; set; }
            public string PaymentStatusString { get { return ((Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), this.EN_PaymentStatus.ToString())).ToString(); } }
            public DateTime? PaymentDatetime { get; set; }
            public DateTime? RepaireDate { get; set; }
            public int EN_ShippingMethod { get; set; }
            public string ShippingMethodString { get { return ((Enums.OrderOther.ShippingMethod)Enum.Parse(typeof(Enums.OrderOther.ShippingMethod), this.EN_ShippingMethod.ToString())).ToString(); } }
            public int EN_Verified { get; set; }
            /// <summary>
            /// Unlike the other codes here, verification is named through Report.Verified, and
            /// payment status through the OrderMain enum rather than OrderOther.
            /// </summary>
            public string VerifiedString { get { return ((Report.Verified)Enum.Parse(typeof(Report.Verified), this.EN_Verified.ToString())).ToString(); } }
            public string Memo { get; set; }
            public DateTime CreateDatetime { get; set; }
            public Order.DeliveryObj Delivery { get; set; }
        }
    }
}
