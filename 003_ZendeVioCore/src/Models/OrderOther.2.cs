/*
 * Describes one extra service charge on an order: it links to the order, a detail row and an
 * address by id, and holds its fee, who pays it, its payment and verification state, and an
 * optional Delivery record. OrderMain.OtherCharge groups these items and sums Fee by
 * EN_BillingTarget and EN_Type.
 */
using System;

namespace ZendeVio.Core.Models
{
    /// <summary>
    /// 訂單其它服務
    /// </summary>
    public class OrderOther
    {
        /// <summary>
        /// The outer class holds no fields; OtherItem is created directly as OrderOther.OtherItem.
        /// </summary>
        public OrderOther() { }

        /// <summary>
        /// 訂單其它服務項目
        /// </summary>
        public class OtherItem
        {
            /// <summary>
            /// 流水號
            /// </summary>
            public long Id { get; set; }

            /// <summary>
            /// 訂單的流水號
            /// </summary>
            public long OrderId { get; set; }

            /// <summary>
            /// 訂單租借寄送明細的流水號
            /// </summary>
            public long OrderDetailId { get; set; }

            /// <summary>
            /// 訂單地址的流水號
            /// </summary>
            public long OrderAddressId { get; set; }

            /// <summary>
            /// 服務類型
            /// </summary>
            public int EN_Type { get; set; }
            /// <summary>
            /// Enum.Parse gets the numeric text of EN_Type, so it returns the matching member's
            /// name, or the digits when none matches; OrderMain.OtherCharge compares EN_Type itself
            /// against the Freightage and Repair members.
            /// </summary>
            public string TypeString { get => ((Enums.OrderOther.Type)Enum.Parse(typeof(Enums.OrderOther.Type), EN_Type.ToString())).ToString(); }

            /// <summary>
            /// 費用歸屬類型
            /// </summary>
            public int EN_BillingTarget { get; set; }
            public string BillingTargetString { get => ((Enums.OrderOther.BillingTarget)Enum.Parse(typeof(Enums.OrderOther.BillingTarget), EN_BillingTarget.ToString())).ToString(); }

            /// <summary>
            /// 費用
            /// </summary>
            public decimal Fee { get; set; }

            /// <summary>
            /// 服務內容說明
            /// </summary>
            public string? Description { get; set; }

            /// <summary>
            /// 付款狀態
            /// </summary>
            public int EN_PaymentStatus { get; set; }
            /// <summary>
            /// Payment status uses the order-level PaymentStatus enum, so a service and its order
            /// print the same names.
            /// </summary>
            public string PaymentStatusString { get => ((Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString(); }

            /// <summary>
            /// 付款時間
            /// </summary>
            public DateTime? PaymentDatetime { get; set; }

            /// <summary>
            /// 維修包修日期
            /// </summary>
            public DateTime? RepaireDate { get; set; }

            /// <summary>
            /// 配送方式
            /// </summary>
            public int EN_ShippingMethod { get; set; }
            /// <summary>
            /// Uses the service's own ShippingMethod enum, not the one on OrderMain, so the same
            /// number may name a different method.
            /// </summary>
            public string ShippingMethodString { get => ((Enums.OrderOther.ShippingMethod)Enum.Parse(typeof(Enums.OrderOther.ShippingMethod), EN_ShippingMethod.ToString())).ToString(); }

            /// <summary>
            /// 核實狀態
            /// </summary>
            public int EN_Verified { get; set; }
            /// <summary>
            /// The verification state is read from the Report Verified enum.
            /// </summary>
            public string VerifiedString { get => ((Enums.Report.Verified)Enum.Parse(typeof(Enums.Report.Verified), EN_Verified.ToString())).ToString(); }

            /// <summary>
            /// 管理者備註(內部流通)
            /// </summary>
            public string Memo { get; set; }

            /// <summary>
            /// 建立時間
            /// </summary>
            public DateTime CreateDatetime { get; set; }

            /// <summary>
            /// 出貨
            /// </summary>
            public Order.DeliveryObj Delivery { get; set; }
        }
    }
}
