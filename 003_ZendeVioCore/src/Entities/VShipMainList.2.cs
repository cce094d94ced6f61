/*
 * Shipping package row that keeps package fields, order-level fields such as OrderNum, tenant and
 * delivery details, and two stock counts side by side in one flat object. It implements
 * IBaseEntity for the shared audit stamps and holds no logic: every member is a plain
 * auto-property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Entities
{
    // 運送包裹主表
	public class VShipMainList : IBaseEntity
    {
	    public long Id {get;set;}

        public long CreatorId {get;set;}
        public DateTime CreateDatetime {get;set;}
        public long? ModifierId {get;set;}
        public DateTime? ModifyDatetime {get;set;}
        public DateTime? DeleteDatetime {get;set;}

        /// <summary>
        /// EN_ fields are plain int, so enum values must be cast in and out, and an undefined
        /// number is still stored without error.
        /// </summary>
        public int EN_PackingType {get;set;}
        public long OrderMainId {get;set;}
        public string PackingNum {get;set;}
        public DateTime ScheduleDate {get;set;}
        public DateTime? QcDate {get;set;}
        public DateTime? ShippingDate {get;set;}
        public string Receipts {get;set;}
        public DateTime? ReceivedDate {get;set;}
        public int EN_Status {get;set;}
        /// <summary>
        /// Is_CarryBed is an int rather than a bool, so checks against it compare numbers.
        /// </summary>
        public int Is_CarryBed {get;set;}
        public int EN_Verified {get;set;}
        public string Memo {get;set;}
        /// <summary>
        /// The cancel apply and confirm pairs are nullable, so a row can leave all four empty.
        /// </summary>
        public long? CancelApplyMarketId {get;set;}
        public DateTime? CancelApplyDatetime {get;set;}
        public long? CancelConfirmMarketId {get;set;}
        public DateTime? CancelConfirmDatetime {get;set;}
        public long? OwnerStoreId {get;set;}
        public long? OemMarketId {get;set;}
        /// <summary>
        /// Unlike OemMarketId, the OEM freight type, area and amount are non-nullable, so they read
        /// as 0 when unset.
        /// </summary>
        public long OemFreightTypeId {get;set;}
        public long OemFreightAreaId {get;set;}
        public decimal OemFreightage {get;set;}
        public int EN_OrderMainType {get;set;}
        public string OrderNum {get;set;}
        public string TenantName {get;set;}
        public string TenantMobile {get;set;}
        public string Receiver {get;set;}
        public string Mobile {get;set;}
        public string Phone {get;set;}
        public string Email {get;set;}
        public string TenantRelation {get;set;}
        public int EN_ShippingMethod {get;set;}
        public long? DeliveryStoreId {get;set;}
        public string ZipCode {get;set;}
        public string County {get;set;}
        public string City {get;set;}
        public string Address {get;set;}
        public int EN_PayMethod {get;set;}
        public int EN_RentedFor {get;set;}
        public int EN_Source {get;set;}
        public string Remark {get;set;}
        public long PackingStock {get;set;}
        public long RecycledStock {get;set;}
    }
}
