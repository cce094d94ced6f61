namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one recycle request and its order data into a single record. It carries the recycle
/// type, number, schedule, QC, refund, receive and clean dates, status and verification codes,
/// cancel apply and confirm markers, store and market ids, and freight. These are followed by the
/// order number, tenant and receiver contact, address, shipping, payment and source codes.
/// </summary>
public class VRecycleMainList : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public int EN_RecycleType { get; set; }
    public long OrderMainId { get; set; }
    public string RecycleNum { get; set; }
    public DateTime ApplyDate { get; set; }
    /// <summary>
    /// ScheduleDate, QcDate, RefundDate, ReceivedDate and BeginCleanDate are nullable, while
    /// ApplyDate is not, so each of those stages may be unset.
    /// </summary>
    public DateTime? ScheduleDate { get; set; }
    public DateTime? QcDate { get; set; }
    /// <summary>
    /// Is_Refund, Is_CarryBed and Is_BeginClean are int rather than bool, so values other than 0
    /// and 1 are not prevented here.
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
    public string? Memo { get; set; }
    /// <summary>
    /// The cancel apply and cancel confirm pairs each hold a nullable market id and time, set
    /// independently of each other.
    /// </summary>
    public long? CancelApplyMarketId { get; set; }
    public DateTime? CancelApplyDatetime { get; set; }
    public long? CancelConfirmMarketId { get; set; }
    public DateTime? CancelConfirmDatetime { get; set; }
    public long? OwnerStoreId { get; set; }
    public long? OemMarketId { get; set; }
    /// <summary>
    /// FreightTypeId and FreightAreaId are non-nullable long and Freightage is decimal, the same
    /// types StoreFreight uses for TypeId, AreaId and Freightage.
    /// </summary>
    public long FreightTypeId { get; set; }
    public long FreightAreaId { get; set; }
    public decimal Freightage { get; set; }
    /// <summary>
    /// OriginalId is nullable, so a row may carry no original id.
    /// </summary>
    public long? OriginalId { get; set; }

    public string OrderNum { get; set; }
    public string TenantName { get; set; }
    public string TenantMobile { get; set; }
    public string Receiver { get; set; }
    public string Mobile { get; set; }
    public string? Phone { get; set; }
    public string ZipCode { get; set; }
    public string County { get; set; }
    public string City { get; set; }
    public string Address { get; set; }
    public string? Email { get; set; }
    public long? RecycleStoreId { get; set; }
    public int EN_ShippingMethod { get; set; }
    /// <summary>
    /// OtherFee is decimal, like Freightage, so fractional amounts are kept exactly.
    /// </summary>
    public decimal OtherFee { get; set; }
    public int EN_PayMethod { get; set; }
    public int EN_RentedFor { get; set; }
    public int EN_Source { get; set; }
    public string? Remark { get; set; }
}
