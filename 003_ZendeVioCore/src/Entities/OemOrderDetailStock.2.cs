/*
 * Joins an OEM order line to a stock unit by pairing OrderDetailId with StockId, so each assigned
 * unit takes its own row.
 */
namespace ZendeVio.Core.Entities;

/// <summary>
/// 訂單代工編號關聯表
/// </summary>
public class OemOrderDetailStock : IBaseEntity
{
    public long Id { get; set; }

    public long OrderDetailId { get; set; }

    public long StockId { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
