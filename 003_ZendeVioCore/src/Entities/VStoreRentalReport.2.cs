/*
 * Store-side rental summary row that puts order-level fields (order number, tenant, delivery and
 * take-back addresses, owner store, payment) and line-level fields (DetailId, product, price,
 * quantity, period, deposit, verification) into one flat object. It implements IBaseEntity for the
 * shared audit stamps and holds no logic, and its EN_ codes are raw ints.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Entities
{
    // 租賃總表:門市端 (出租/回收/待出租/待回收) + (正式單/暫存單)
	public class VStoreRentalReport : IBaseEntity
    {
	    public long Id {get;set;}

        public long CreatorId {get;set;}
        public DateTime CreateDatetime {get;set;}
        public long? ModifierId {get;set;}
        public DateTime? ModifyDatetime {get;set;}
        public DateTime? DeleteDatetime {get;set;}

        public string OrderNum {get;set;}
        /// <summary>
        /// OriginalMainId is nullable, but OriginalDetailId below is a non-nullable long, so a
        /// missing detail link can only show up as 0 or some other number.
        /// </summary>
        public long? OriginalMainId {get;set;}
        public int EN_Type {get;set;}
        public string TenantName {get;set;}
        public string TenantPhone {get;set;}
        public string TenantMobile {get;set;}
        public string Email {get;set;}
        public int EN_RentedFor {get;set;}
        public int EN_PayMethod {get;set;}
        public int EN_ShippingMethod {get;set;}
        /// <summary>
        /// Delivery and take-back each have their own receiver, store, address and freight-area
        /// block with the same shape; both store ids are non-nullable here, unlike
        /// VShipMainList.DeliveryStoreId.
        /// </summary>
        public string DeliveryReceiver {get;set;}
        public string DeliveryMobile {get;set;}
        public long DeliveryStoreId {get;set;}
        public string DeliveryZipCode {get;set;}
        public string DeliveryCounty {get;set;}
        public string DeliveryCity {get;set;}
        public string DeliveryAddress {get;set;}
        public long? DeliveryFreightAreaId {get;set;}
        public string DeliveryFreightageAreaName {get;set;}
        public string DeliveryFreightageModelNo {get;set;}
        public string TakebackReceiver {get;set;}
        public string TakebackMobile {get;set;}
        public long TakebackStoreId {get;set;}
        public string TakebackZipCode {get;set;}
        public string TakebackCounty {get;set;}
        public string TakebackCity {get;set;}
        public string TakebackAddress {get;set;}
        public long? TakebackFreightAreaId {get;set;}
        public string TakebackFreightageAreaName {get;set;}
        public string TakebackFreightageModelNo {get;set;}
        /// <summary>
        /// OwnerStoreId and OwnerMarketId are non-nullable long here, while VStoreRepairingReport
        /// keeps OwnerMarketId nullable.
        /// </summary>
        public long OwnerStoreId {get;set;}
        public string OwnerStoreName {get;set;}
        public long OwnerMarketId {get;set;}
        public int EN_PaymentStatus {get;set;}
        public DateTime? PaymentDatetime {get;set;}
        public string Remark {get;set;}
        public string Memo {get;set;}
        /// <summary>
        /// DetailId and OrderId sit next to Id, so joins must pick the right one of the three ids.
        /// </summary>
        public long DetailId {get;set;}
        public long OrderId {get;set;}
        public long OriginalDetailId {get;set;}
        public long ParentProductId {get;set;}
        public long ProductId {get;set;}
        public int EN_Recovery {get;set;}
        public string ModelNo {get;set;}
        public long? SeatWidthAttrId {get;set;}
        public string SeatWidthAttrName {get;set;}
        public string ProductName {get;set;}
        public string ProductCode {get;set;}
        public string CoverImage {get;set;}
        public long? FreightTypeId {get;set;}
        public int EN_PeriodType {get;set;}
        /// <summary>
        /// UnitPrice, Qty and Cost are int and the freightage amounts are decimal, so an int
        /// product is formed first and widened only when it is added. For example, 500 * 3 gives
        /// int 1500, which becomes decimal only when a freightage is added.
        /// </summary>
        public int UnitPrice {get;set;}
        public int Qty {get;set;}
        public DateTime? StartDate {get;set;}
        public DateTime? EndDate {get;set;}
        /// <summary>
        /// ConsumableFee, Deposit and DepositRefund are nullable, and lifted arithmetic yields null
        /// when any operand is null. Sums therefore need an explicit fallback such as ?? 0.
        /// </summary>
        public int? ConsumableFee {get;set;}
        public int? Deposit {get;set;}
        public int? DepositRefund {get;set;}
        public int Cost {get;set;}
        public decimal DeliveryFreightage {get;set;}
        public decimal TakebackFreightage {get;set;}
        public int? EN_ShipPlace {get;set;}
        public int EN_BuyType {get;set;}
        public int EN_Status {get;set;}
        public int? EN_RenewStatus {get;set;}
        public int EN_Verified {get;set;}
        /// <summary>
        /// Line, freight and consumable fee verification are tracked by three separate flag and
        /// month pairs.
        /// </summary>
        public DateTime? VerifiedMonth {get;set;}
        public int EN_FreightVerified {get;set;}
        public DateTime? FreightVerifiedMonth {get;set;}
        public int EN_ConsumableFeeVerified {get;set;}
        public DateTime? ConsumableFeeVerifiedMonth {get;set;}
    }
}
