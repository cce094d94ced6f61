/*
 * Names one OEM shipping type owned by a market; it matches FreightType except for the added
 * MarketId, so each market keeps its own list of types.
 */
namespace ZendeVio.Core.Entities;

/// <summary>
/// 運送類型
/// </summary>
public class OemFreightType : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 名稱
    /// </summary>
    public string Name { get; set; }

    public long MarketId { get; set; }

    /// <summary>
    /// 1=正常（預設值）
    /// 0=刪除
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
