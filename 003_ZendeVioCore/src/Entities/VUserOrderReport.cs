/*
 * Flat row model for a per-user order report view covering rental and sales orders. It carries the
 * order number and status, a renewal count, tenant contact data and the delivery address, and
 * implements IBaseEntity.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 用戶-租賃&銷售訂單報表 View
    /// </summary>
    public class VUserOrderReport : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public string OrderNum { get; set; }
        public long UserId { get; set; }
        public long RenewOrderCount { get; set; }
        public int EN_Status { get; set; }
        public string TenantName { get; set; }
        public string TenantPhone { get; set; }
        public string TenantMobile { get; set; }
        public string Email { get; set; }
        public int EN_ShippingMethod { get; set; }
        public string DeliveryReceiver { get; set; }
        public string DeliveryMobile { get; set; }
        /// <summary>
        /// DeliveryStoreId is nullable here, unlike the rental and transfer views, so rows without
        /// a delivery store map to null.
        /// </summary>
        public long? DeliveryStoreId { get; set; }
        public string DeliveryZipCode { get; set; }
        public string DeliveryCounty { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryAddress { get; set; }
    }
}
