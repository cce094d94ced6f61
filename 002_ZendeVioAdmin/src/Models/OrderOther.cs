/*
 * Defines the create, update and response bodies for extra charges on an order, each tied to an
 * order and one of its detail lines by OrderId and OrderDetailId. Create and Update carry the same
 * fields, and Update adds the Id of the record to change. Output.Item adds audit data, a
 * verification state and NotMapped text forms of each enum. Core.Enums.OrderOther and
 * Core.Enums.OrderMain are both imported statically and each has a ShippingMethod, so the
 * shipping, type and payment enums are written with their full prefix to say which one is meant.
 */
using static ZendeVio.Core.Enums.OrderOther;
using ZendeVio.Core.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using static ZendeVio.Core.Enums.Report;
using static ZendeVio.Core.Enums.OrderMain;

namespace ZendeVio.Admin.Models
{
    public class OrderOther
    {
        public OrderOther() { }
        public class Input
        {
            public Input() { }
            /// <summary>
            /// Fee is a decimal, so fractional amounts stay exact in base 10, unlike the int
            /// amounts in OrderPaymentRecord.
            /// </summary>
            public class Create
            {
                public long OrderId { get; set; }
                public long OrderDetailId { get; set; }
                public Core.Enums.OrderOther.Type EN_Type { get; set; }
                public BillingTarget EN_BillingTarget { get; set; }
                public decimal Fee { get; set; }
                public string? Description { get; set; }
                /// <summary>
                /// Payment status uses the order enum, so an extra charge takes the same status
                /// values as its order.
                /// </summary>
                public Core.Enums.OrderMain.PaymentStatus EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }
                /// <summary>
                /// Both dates are nullable, and a new instance leaves them null.
                /// </summary>
                public DateTime? RepaireDate { get; set; }
                public Core.Enums.OrderOther.ShippingMethod EN_ShippingMethod { get; set; }
                public string? Memo { get; set; }
                public Order.DeliveryObj? Delivery { get; set; }
            }
            /// <summary>
            /// Same fields as Create plus Id, so a caller can send back the whole record after
            /// editing it.
            /// </summary>
            public class Update
            {
                public long Id { get; set; }
                public long OrderId { get; set; }
                public long OrderDetailId { get; set; }
                public Core.Enums.OrderOther.Type EN_Type { get; set; }
                public BillingTarget EN_BillingTarget { get; set; }
                public decimal Fee { get; set; }
                public string? Description { get; set; }
                public Core.Enums.OrderMain.PaymentStatus EN_PaymentStatus { get; set; }
                public DateTime? PaymentDatetime { get; set; }
                public DateTime? RepaireDate { get; set; }
                public Core.Enums.OrderOther.ShippingMethod EN_ShippingMethod { get; set; }
                public string? Memo { get; set; }
                public Order.DeliveryObj? Delivery { get; set; }
            }
        }
        public class Output
        {
            public Output() { }
            public class Item
            {
                public long Id { get; set; }
                public long OrderId { get; set; }
                public long OrderDetailId { get; set; }
                public Core.Enums.OrderOther.Type EN_Type { get; set; }
                [NotMapped]
                public string TypeString
                {
                    get
                    {
                        // Round-trips EN_Type through Enum.Parse. The text is the same as
                        // EN_Type.ToString(): a member name, or digits for a value with no named
                        // member.
                        return ((Core.Enums.OrderOther.Type)Enum.Parse(typeof(Core.Enums.OrderOther.Type), EN_Type.ToString())).ToString();
                    }
                }
                public BillingTarget EN_BillingTarget { get; set; }
                [NotMapped]
                public string BillingTargetString
                {
                    get
                    {
                        return ((BillingTarget)Enum.Parse(typeof(BillingTarget), EN_BillingTarget.ToString())).ToString();
                    }
                }
                public decimal Fee { get; set; }
                public string? Description { get; set; }
                public Core.Enums.OrderMain.PaymentStatus EN_PaymentStatus { get; set; }
                [NotMapped]
                public string PaymentStatusString
                {
                    get
                    {
                        return ((Core.Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Core.Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString();
                    }
                }
                public DateTime? PaymentDatetime { get; set; }
                public DateTime? RepaireDate { get; set; }
                public Core.Enums.OrderOther.ShippingMethod EN_ShippingMethod { get; set; }
                [NotMapped]
                public string ShippingMethodString
                {
                    get
                    {
                        // Uses the OrderOther shipping enum, not the order one, so the text comes
                        // from that enum's member names.
                        return ((Core.Enums.OrderOther.ShippingMethod)Enum.Parse(typeof(Core.Enums.OrderOther.ShippingMethod), EN_ShippingMethod.ToString())).ToString();
                    }
                }
                /// <summary>
                /// Verified appears only on the response, and neither input body has a field for
                /// it.
                /// </summary>
                public Verified EN_Verified { get; set; }
                [NotMapped]
                public string VerifiedString
                {
                    get
                    {
                        return ((Verified)Enum.Parse(typeof(Verified), EN_Verified.ToString())).ToString();
                    }
                }
                public string? Memo { get; set; }
                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// ModifyDatetime and ModifierName are nullable, while CreateDatetime is not.
                /// </summary>
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
                public Order.DeliveryObj? Delivery { get; set; }
            }
        }
    }
}
