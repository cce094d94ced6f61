/*
 * Gives the freightage for one OEM shipping type and area pair; unlike MarketFreight it carries no
 * MarketId, so the amount is not split per market.
 */
namespace ZendeVio.Core.Entities;

public class OemFreight : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 運送類型
    /// </summary>
    public long TypeId { get; set; }

    /// <summary>
    /// 運送地區
    /// </summary>
    public long AreaId { get; set; }

    /// <summary>
    /// 運費 
    /// </summary>
    public decimal Freightage { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
