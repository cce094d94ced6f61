/*
 * Holds a member account tied to one market through MarketId: login name, profile fields, status,
 * memo, a salt and hash pair, and login tracking.
 */
namespace ZendeVio.Core.Entities;

public class Member : IBaseEntity
{
    public long Id { get; set; }

    public long MarketId { get; set; }

    public string Username { get; set; }

    public string Name { get; set; }

    public string Photo { get; set; }

    public string Email { get; set; }

    public short Status { get; set; }

    public string Memo { get; set; }

    public string Salt { get; set; }

    public string Hash { get; set; }

    public DateTime? LastLoginDate { get; set; }

    /// <summary>
    /// Non-nullable long, so a new instance starts at 0 while LastLoginDate starts null.
    /// </summary>
    public long LoginCount { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
