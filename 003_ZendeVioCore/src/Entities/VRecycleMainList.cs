/*
 * Flat row model for a recycle-order list view. Each row pairs the recycle record's own fields
 * (number, apply, schedule, QC, refund and receipt dates, status, freight) with the linked order's
 * number, tenant and address columns. It implements IBaseEntity so its audit fields match other
 * entities, and it has only get/set properties, no logic.
 */
using System;


namespace ZendeVio.Core.Entities
{
    /// <summary>
    /// 業者回收-回收單列表 View
    /// </summary>
    public class VRecycleMainList : IBaseEntity
    {
        public long Id { get; set; }
        public long CreatorId { get; set; }
        public DateTime CreateDatetime { get; set; }
        public long? ModifierId { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public DateTime? DeleteDatetime { get; set; }
        /// <summary>
        /// EN_ properties are plain int, so any integer can be assigned; nothing here limits them
        /// to defined enum members.
        /// </summary>
        public int EN_RecycleType { get; set; }
        public long OrderMainId { get; set; }
        public string RecycleNum { get; set; }
        public DateTime ApplyDate { get; set; }
        public DateTime? ScheduleDate { get; set; }
        public DateTime? QcDate { get; set; }
        /// <summary>
        /// Is_ flags are int rather than bool, so readers must compare the stored number instead of
        /// testing it as true or false.
        /// </summary>
        public int Is_Refund { get; set; }
        public DateTime? RefundDate { get; set; }
        public int EN_Status { get; set; }
        public int Is_CarryBed { get; set; }
        public string Receipts { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int Is_BeginClean { get; set; }
        public DateTime? BeginCleanDate { get; set; }
        public int EN_Verified { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// Cancellation is kept as two nullable id and time pairs, request then confirmation, so a
        /// row can hold a request that has no confirmation yet.
        /// </summary>
        public long? CancelApplyMarketId { get; set; }
        public DateTime? CancelApplyDatetime { get; set; }
        public long? CancelConfirmMarketId { get; set; }
        public DateTime? CancelConfirmDatetime { get; set; }
        public long? OwnerStoreId { get; set; }
        public long? OemMarketId { get; set; }
        public long FreightTypeId { get; set; }
        public long FreightAreaId { get; set; }
        public decimal Freightage { get; set; }
        /// <summary>
        /// OriginalId is nullable, so rows that do not point at another record leave it null.
        /// </summary>
        public long? OriginalId { get; set; }
        public string OrderNum { get; set; }
        public string TenantName { get; set; }
        public string TenantMobile { get; set; }
        public string Receiver { get; set; }
        public string Mobile { get; set; }
        public string Phone { get; set; }
        public string ZipCode { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
        public long? RecycleStoreId { get; set; }
        public int EN_ShippingMethod { get; set; }
        public decimal OtherFee { get; set; }
        public int EN_PayMethod { get; set; }
        public int EN_RentedFor { get; set; }
        public int EN_Source { get; set; }
        public string Remark { get; set; }
        public int EN_Elevator { get; set; }
        public int Floor { get; set; }
    }
}
