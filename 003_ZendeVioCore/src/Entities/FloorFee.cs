namespace ZendeVio.Core.Entities;

/// <summary>
/// 樓層費: the fee charged for carrying to a floor, the default for every market and store.
/// </summary>
public class FloorFee : IBaseEntity
{
    public long Id { get; set; }

    public int Floor { get; set; }

    public decimal Fee { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
