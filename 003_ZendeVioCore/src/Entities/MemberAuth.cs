/*
 * Grants one authority to one member directly, pairing MemberId with an int AuthId in the same
 * shape GroupAuth uses for groups.
 */
namespace ZendeVio.Core.Entities;

public class MemberAuth : IBaseEntity
{
    public long Id { get; set; }

    public long MemberId { get; set; }

    public int AuthId { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
