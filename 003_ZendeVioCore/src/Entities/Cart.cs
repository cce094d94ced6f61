/*
 * Holds one cart line for a user: a product, quantity, rental period with start and end dates, an
 * optional seat-width attribute, an air-mattress flag and a parent cart link, plus the audit
 * fields the other entities share.
 */
namespace ZendeVio.Core.Entities;

public class Cart : IBaseEntity
{
    public long Id { get; set; }

    public long ParentCartId { get; set; }

    public int EN_BuyType { get; set; }

    public long ProductId { get; set; }

    public long? SeatWidthAttrId { get; set; }

    public int Qty { get; set; }

    public int EN_PeriodType { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public bool IsAddedAirMattress { get; set; }

    public long UserId { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
