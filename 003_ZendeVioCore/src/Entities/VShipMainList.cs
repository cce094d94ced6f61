/*
 * Flat row model for a shipping list view. Each row combines a packing and shipping record
 * (number, schedule, QC, shipping and receipt dates, status, OEM freight) with its order's tenant,
 * receiver and address columns, plus two stock totals. It implements IBaseEntity and has only
 * properties.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 業者出貨-出貨單列表 View
    /// </summary>
    public class VShipMainList : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        public int EN_PackingType { get; set; }
        public long OrderMainId { get; set; }
        public string PackingNum { get; set; }
        /// <summary>
        /// ScheduleDate is a non-nullable DateTime here, unlike the nullable one in the recycle
        /// list view, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime ScheduleDate { get; set; }
        public DateTime? QcDate { get; set; }
        public DateTime? ShippingDate { get; set; }
        public string Receipts { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int EN_Status { get; set; }
        public int Is_CarryBed { get; set; }
        public int EN_Verified { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// Cancel request and confirmation are separate nullable id and time pairs, so a request
        /// can exist without a confirmation.
        /// </summary>
        public long? CancelApplyMarketId { get; set; }
        public DateTime? CancelApplyDatetime { get; set; }
        public long? CancelConfirmMarketId { get; set; }
        public DateTime? CancelConfirmDatetime { get; set; }
        public long? OwnerStoreId { get; set; }
        /// <summary>
        /// OemMarketId is nullable, but the OEM freight type, area and amount are not, so rows
        /// without an OEM market still hold values there, 0 when unset.
        /// </summary>
        public long? OemMarketId { get; set; }
        public long OemFreightTypeId { get; set; }
        public long OemFreightAreaId { get; set; }
        public decimal OemFreightage { get; set; }
        public int EN_OrderMainType { get; set; }
        public string OrderNum { get; set; }
        public string TenantName { get; set; }
        public string TenantMobile { get; set; }
        public string Receiver { get; set; }
        public string Mobile { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TenantRelation { get; set; }
        public int EN_ShippingMethod { get; set; }
        public long? DeliveryStoreId { get; set; }
        public string ZipCode { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public int EN_PayMethod { get; set; }
        public int EN_RentedFor { get; set; }
        public int EN_Source { get; set; }
        public string Remark { get; set; }
        public long PackingStock { get; set; }
        public long RecycledStock { get; set; }
        public int EN_Elevator { get; set; }
        public int Floor { get; set; }
    }
}
