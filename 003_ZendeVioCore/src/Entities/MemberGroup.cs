/*
 * Places one member in one group by pairing MemberId with GroupId; a member in several groups
 * needs one row per group.
 */
namespace ZendeVio.Core.Entities;

public class MemberGroup : IBaseEntity
{
    public long Id { get; set; }

    public long MemberId { get; set; }

    public long GroupId { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
