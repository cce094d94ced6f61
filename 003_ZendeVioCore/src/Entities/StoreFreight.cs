/*
 * Holds one freight charge for a store, keyed by StoreId, TypeId and AreaId, plus the shared
 * creator, create, modify and delete audit fields.
 */
namespace ZendeVio.Core.Entities;
public class StoreFreight : IBaseEntity
{
    public long Id { get; set; }

    public long StoreId { get; set; }
    public long TypeId { get; set; }
    public long AreaId { get; set; }
    /// <summary>
    /// Freightage is decimal, so a fractional charge such as 12.5 is held exactly.
    /// </summary>
    public decimal Freightage { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
