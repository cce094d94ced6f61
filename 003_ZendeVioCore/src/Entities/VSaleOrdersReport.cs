/*
 * Flat row model for a direct-customer sales report view, with one row per order detail. It
 * carries the detail's product and price data alongside its order's packing, payment and delivery
 * fields, and implements IBaseEntity.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 直客-銷售訂單報表 View
    /// </summary>
    public class VSaleOrdersReport : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public string PackingNum { get; set; }
        /// <summary>
        /// Shipping, schedule and payment times are nullable, so rows that lack those events map to
        /// null.
        /// </summary>
        public DateTime? ShippingDate { get; set; }
        public DateTime? ScheduleDate { get; set; }
        public int EN_PayMethod { get; set; }
        public int EN_PaymentStatus { get; set; }
        public DateTime? PaymentDatetime { get; set; }
        public int EN_Verified { get; set; }
        public string Memo { get; set; }
        public string DeliveryReceiver { get; set; }
        public string DeliveryMobile { get; set; }
        public string DeliveryZipCode { get; set; }
        public string DeliveryCounty { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryAddress { get; set; }
        public long OrderDetailId { get; set; }
        public long OrderMainId { get; set; }
        public long ProductId { get; set; }
        public long? SeatWidthAttrId { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string CoverImage { get; set; }
        public string SeatWidthAttrName { get; set; }
        /// <summary>
        /// Price and quantity are int and no total is stored, so callers compute it in int
        /// arithmetic, for example 1200 * 3 = 3600.
        /// </summary>
        public int UnitPrice { get; set; }
        public int Qty { get; set; }
    }
}
