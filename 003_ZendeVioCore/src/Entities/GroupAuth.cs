/*
 * Links one group to one authority by pairing GroupId with an int AuthId, so each grant is its own
 * row.
 */
namespace ZendeVio.Core.Entities;

public class GroupAuth : IBaseEntity
{
    public long Id { get; set; }

    public long GroupId { get; set; }

    public int AuthId { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
