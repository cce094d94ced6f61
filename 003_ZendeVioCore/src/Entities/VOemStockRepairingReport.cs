namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one repair entry for a stock item into a single record, together with that item's
/// product, seat width, cover image, property number and stock status. The repair fields come
/// first, then the stock fields, then product code, name and market.
/// </summary>
public class VOemStockRepairingReport : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public long StockId { get; set; }
    public DateTime RepaireDate { get; set; }
    public string? Items { get; set; }
    public string? Staff { get; set; }
    /// <summary>
    /// EN_RepairingStatus and EN_StockStatus are short, while EN_Verified is int, so the codes do
    /// not share one range.
    /// </summary>
    public short EN_RepairingStatus { get; set; }
    /// <summary>
    /// Cost is an int, so only whole amounts are held.
    /// </summary>
    public int Cost { get; set; }
    public int EN_Verified { get; set; }
    public string? Memo { get; set; }

    public long ProductId { get; set; }
    public long? SeatWidthAttrId { get; set; }
    public string? SeatWidthAttrName { get; set; }
    public string? CoverImage { get; set; }
    public string? PropertyNo { get; set; }

    public short EN_StockStatus { get; set; }
    public DateTime StockInDatetime { get; set; }

    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public long MarketId { get; set; }
}
