namespace ZendeVio.Core.Entities;
/// <summary>
/// Pairs an order detail with its product and, optionally, one stock item, holding product name,
/// code, seat width and property number alongside.
/// </summary>
public class VOrderDetailWithStock : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public long OrderDetailId { get; set; }
    public long ProductId { get; set; }
    public long? SeatWidthAttrId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductCode { get; set; }
    /// <summary>
    /// StockId and PropertyNo are nullable, so a row can exist for an order detail that carries no
    /// stock data.
    /// </summary>
    public long? StockId { get; set; }
    public string? PropertyNo { get; set; }
}
