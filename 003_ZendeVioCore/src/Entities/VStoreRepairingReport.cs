/*
 * Flat row model for a store repair and maintenance report view. Each row pairs a repair record's
 * description, fee, payment, repair date and verification fields with its order number, type,
 * tenant and owner store. It implements IBaseEntity.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 業者出貨-維修維護報表 View
    /// </summary>
    public class VStoreRepairingReport : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public string OrderNum { get; set; }
        public int EN_OrderType { get; set; }
        public int EN_Source { get; set; }
        public string TenantName { get; set; }
        public string DeliveryReceiver { get; set; }
        public long OtherId { get; set; }
        public long OrderId { get; set; }
        public string Description { get; set; }
        public decimal Fee { get; set; }
        public int EN_PaymentStatus { get; set; }
        public DateTime? PaymentDatetime { get; set; }
        public int EN_Type { get; set; }
        public DateTime? RepaireDate { get; set; }
        public int EN_Verified { get; set; }
        public DateTime? VerifiedMonth { get; set; }
        public string Memo { get; set; }
        public long OwnerStoreId { get; set; }
        public string OwnerStoreName { get; set; }
        /// <summary>
        /// OwnerMarketId is nullable here but a plain long in the rental and transfer views, so
        /// code shared across those views must handle null.
        /// </summary>
        public long? OwnerMarketId { get; set; }
    }
}
