namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens a stock event and its product data into one read record. The audit fields come first.
/// Then come the event's type and verification codes, date, charge and memo, and finally property
/// number, seat width, product, market, model and charge name.
/// </summary>
public class VOemStockEventReport : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public int EN_EventType { get; set; }
    public int EN_Verified { get; set; }
    public long StockId { get; set; }
    /// <summary>
    /// EventDate is non-nullable, so it reads as DateTime.MinValue when never set.
    /// </summary>
    public DateTime EventDate { get; set; }
    public int Charge { get; set; }
    public string? Memo { get; set; }

    public string PropertyNo { get; set; }
    /// <summary>
    /// SeatWidthAttrId is nullable, so a row may carry no seat width id.
    /// </summary>
    public long? SeatWidthAttrId { get; set; }
    public string SeatWidthAttrName { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public long MarketId { get; set; }
    public string ModelNo { get; set; }
    public string ChargeName { get; set; }
}
