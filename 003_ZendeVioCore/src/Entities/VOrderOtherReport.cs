namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one extra charge attached to an order into a report row. It holds the order number,
/// type, source, tenant and receiver, and the charge's description, fee, payment state, type,
/// repair date and verification, along with the owner store and market.
/// </summary>
public class VOrderOtherReport : IBaseEntity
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
    /// <summary>
    /// Fee is decimal, so a fractional fee such as 150.5 is kept exactly.
    /// </summary>
    public decimal Fee { get; set; }
    public int EN_PaymentStatus { get; set; }
    public DateTime? PaymentDatetime { get; set; }
    public int EN_Type { get; set; }
    public DateTime? RepaireDate { get; set; }
    public int EN_Verified { get; set; }
    /// <summary>
    /// VerifiedMonth is nullable, so a row can carry an EN_Verified code with no month set.
    /// </summary>
    public DateTime? VerifiedMonth { get; set; }
    public string? Memo { get; set; }
    public long OwnerStoreId { get; set; }
    public string OwnerStoreName { get; set; }
    public string OwnerStoreShortName { get; set; }
    /// <summary>
    /// OwnerMarketId is nullable while OwnerStoreId is not, so a row always has a store id but may
    /// lack a market id.
    /// </summary>
    public long? OwnerMarketId { get; set; }
}
