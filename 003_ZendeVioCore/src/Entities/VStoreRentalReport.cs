/*
 * Flat row model for a store rental report view, with one row per rental order detail. Each row
 * repeats the order's tenant, payment and owner-store columns, pairs a delivery address block with
 * a takeback address block, and adds the detail's product, period, pricing, deposit, freight,
 * floor fee and verification fields. It implements IBaseEntity.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 業者出貨-租賃報表 View
    /// </summary>
    public class VStoreRentalReport : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public string OrderNum { get; set; }
        public long? OriginalMainId { get; set; }
        public int EN_Type { get; set; }
        public string TenantName { get; set; }
        public string TenantPhone { get; set; }
        public string TenantMobile { get; set; }
        public string Email { get; set; }
        public int EN_RentedFor { get; set; }
        public int EN_PayMethod { get; set; }
        public int EN_ShippingMethod { get; set; }
        /// <summary>
        /// The delivery and takeback blocks mirror each other field for field, so a change to one
        /// block's shape needs the same change in the other to keep them parallel.
        /// </summary>
        public string DeliveryReceiver { get; set; }
        public string DeliveryMobile { get; set; }
        public long DeliveryStoreId { get; set; }
        public string DeliveryZipCode { get; set; }
        public string DeliveryCounty { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryAddress { get; set; }
        /// <summary>
        /// Freight area ids are nullable while the store ids are not, so a leg with no freight area
        /// still has a store id, 0 when unset.
        /// </summary>
        public long? DeliveryFreightAreaId { get; set; }
        public string DeliveryFreightageAreaName { get; set; }
        public string DeliveryFreightageModelNo { get; set; }
        public string TakebackReceiver { get; set; }
        public string TakebackMobile { get; set; }
        public long TakebackStoreId { get; set; }
        public string TakebackZipCode { get; set; }
        public string TakebackCounty { get; set; }
        public string TakebackCity { get; set; }
        public string TakebackAddress { get; set; }
        public long? TakebackFreightAreaId { get; set; }
        public string TakebackFreightageAreaName { get; set; }
        public string TakebackFreightageModelNo { get; set; }
        public long OwnerStoreId { get; set; }
        public string OwnerStoreName { get; set; }
        public long OwnerMarketId { get; set; }
        public int EN_PaymentStatus { get; set; }
        public DateTime? PaymentDatetime { get; set; }
        public string Remark { get; set; }
        public string Memo { get; set; }
        public long DetailId { get; set; }
        public long OrderId { get; set; }
        /// <summary>
        /// OriginalMainId is nullable but OriginalDetailId is a plain long, so a missing original
        /// detail reads as 0 rather than null.
        /// </summary>
        public long OriginalDetailId { get; set; }
        public long ParentProductId { get; set; }
        public long ProductId { get; set; }
        public int EN_Recovery { get; set; }
        public string ModelNo { get; set; }
        public long? SeatWidthAttrId { get; set; }
        public string SeatWidthAttrName { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string CoverImage { get; set; }
        public long? FreightTypeId { get; set; }
        public int EN_PeriodType { get; set; }
        public int UnitPrice { get; set; }
        public int Qty { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Consumable fee, deposit and deposit refund are nullable int, so absent amounts stay null
        /// and must be defaulted before summing; in C#, null + 500 gives null.
        /// </summary>
        public int? ConsumableFee { get; set; }
        public int? Deposit { get; set; }
        public int? DepositRefund { get; set; }
        public int Cost { get; set; }
        /// <summary>
        /// Freightage and floor fees are decimal while prices and cost are int; int converts to
        /// decimal implicitly, so mixed totals come out as decimal.
        /// </summary>
        public decimal DeliveryFreightage { get; set; }
        public decimal TakebackFreightage { get; set; }
        public int? EN_ShipPlace { get; set; }
        public int EN_BuyType { get; set; }
        public int EN_Status { get; set; }
        public int? EN_RenewStatus { get; set; }
        /// <summary>
        /// Rent, freight and consumable fee each have their own verified flag and nullable month,
        /// so one row can be verified for one charge and not for another.
        /// </summary>
        public int EN_Verified { get; set; }
        public DateTime? VerifiedMonth { get; set; }
        public int EN_FreightVerified { get; set; }
        public DateTime? FreightVerifiedMonth { get; set; }
        public int EN_ConsumableFeeVerified { get; set; }
        public DateTime? ConsumableFeeVerifiedMonth { get; set; }
        public decimal DeliveryFloorFee { get; set; }
        public decimal TakebackFloorFee { get; set; }
    }
}
