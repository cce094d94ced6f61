/*
 * Stores a named charge with an int amount for one market and model number, classed by an int
 * EN_Type code.
 */
namespace ZendeVio.Core.Entities;

public class OemCharge : IBaseEntity
{
    public long Id { get; set; }

    public long MarketId { get; set; }

    public string ModelNo { get; set; }

    public string Name { get; set; }

    public int Charge { get; set; }

    public int EN_Type { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
