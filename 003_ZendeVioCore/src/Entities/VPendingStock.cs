namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one stock item with its product, seat width and market into a single record, together
/// with its latest event and latest recycle data.
/// </summary>
public class VPendingStock : IBaseEntity
{
    public long Id { get; set; }

    public DateTime CreateDatetime { get; set; }
    public long CreatorId { get; set; }
    public DateTime? DeleteDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }

    public int EN_StockType { get; set; }
    public long StockId { get; set; }
    public string PropertyNo { get; set; }
    public short EN_StockStatus { get; set; }
    /// <summary>
    /// EN_LastEventType, LastEventDatetime, LastRecycleId and LastRecycleReceivedDate are nullable,
    /// so an item with no event or recycle history still appears, with those fields null.
    /// </summary>
    public int? EN_LastEventType { get; set; }
    public string EventLogMemo { get; set; }
    public DateTime? LastEventDatetime { get; set; }

    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public string CoverImage { get; set; }
    public long MarketId { get; set; }
    /// <summary>
    /// SeatWidthAttrId is nullable, so an item may carry no seat width id.
    /// </summary>
    public long? SeatWidthAttrId { get; set; }
    public string SeatWidthAttrName { get; set; }

    public long? LastRecycleId { get; set; }
    public DateTime? LastRecycleReceivedDate { get; set; }
}
