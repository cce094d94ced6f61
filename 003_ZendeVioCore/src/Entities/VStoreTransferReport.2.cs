/*
 * Store-side transfer summary row, implementing IBaseEntity, with the same order-plus-line layout
 * as VStoreRentalReport, plus a UserId and invoice fields. Unlike that row it has a nullable
 * ParentProductId and no freight or consumable fee verification pairs, so code shared between the
 * two must not assume those members. It holds data only, and its EN_ codes are raw ints.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Entities
{
    // 轉讓總表:門市端 (已完成出租/已完成回收) + (正式單/暫存單)
	public class VStoreTransferReport : IBaseEntity
    {
	    public long Id {get;set;}

        public long CreatorId {get;set;}
        public DateTime CreateDatetime {get;set;}
        public long? ModifierId {get;set;}
        public DateTime? ModifyDatetime {get;set;}
        public DateTime? DeleteDatetime {get;set;}

        public string OrderNum {get;set;}
        public long? OriginalMainId {get;set;}
        public int EN_Type {get;set;}
        /// <summary>
        /// UserId is non-nullable, so an unset value reads as 0.
        /// </summary>
        public long UserId {get;set;}
        public string TenantName {get;set;}
        public string TenantPhone {get;set;}
        public string TenantMobile {get;set;}
        public string Email {get;set;}
        public int EN_RentedFor {get;set;}
        public int EN_PayMethod {get;set;}
        public int EN_ShippingMethod {get;set;}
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
        public long OwnerStoreId {get;set;}
        public string OwnerStoreName {get;set;}
        public long OwnerMarketId {get;set;}
        /// <summary>
        /// Invoice data sits on the row itself: bill and invoice type codes plus the MobileBarcode,
        /// InvoiceTaxNo and InvoiceTitle strings, any of which can hold null.
        /// </summary>
        public int EN_BillType {get;set;}
        public int EN_InvoiceType {get;set;}
        public string MobileBarcode {get;set;}
        public string InvoiceTaxNo {get;set;}
        public string InvoiceTitle {get;set;}
        public int EN_PaymentStatus {get;set;}
        public DateTime? PaymentDatetime {get;set;}
        public string Remark {get;set;}
        public string Memo {get;set;}
        public long DetailId {get;set;}
        public long OrderId {get;set;}
        public long OriginalDetailId {get;set;}
        /// <summary>
        /// ParentProductId is long? here but long in VStoreRentalReport, so mapping code shared
        /// with that class needs a null check or a ?? fallback.
        /// </summary>
        public long? ParentProductId {get;set;}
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
        /// As in the rental row, price, quantity, cost and deposits are int and freightage is
        /// decimal. For example, UnitPrice 800 * Qty 2 is computed as int 1600 before any decimal
        /// is added.
        /// </summary>
        public int UnitPrice {get;set;}
        public int Qty {get;set;}
        public DateTime? StartDate {get;set;}
        public DateTime? EndDate {get;set;}
        /// <summary>
        /// Nullable fee fields carry null through arithmetic, so 100 + Deposit gives null when
        /// Deposit is null.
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
        /// <summary>
        /// Only one verification flag and month pair exists here, unlike the three pairs on the
        /// rental row.
        /// </summary>
        public int EN_Verified {get;set;}
        public DateTime? VerifiedMonth {get;set;}
    }
}
