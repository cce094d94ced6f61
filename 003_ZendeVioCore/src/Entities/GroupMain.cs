/*
 * Defines a named group that GroupAuth and MemberGroup reference through their GroupId fields.
 */
namespace ZendeVio.Core.Entities;

public class GroupMain : IBaseEntity
{
    public long Id { get; set; }

    public string Name { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
