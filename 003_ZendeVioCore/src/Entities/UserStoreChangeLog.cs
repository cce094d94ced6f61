namespace ZendeVio.Core.Entities;
/// <summary>
/// Logs a user's store change as the UserId, a LastStoreId and a FinalStoreId, with an EN_Type code
/// and optional Memo.
/// </summary>
public class UserStoreChangeLog : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// EN_Type is a plain int, and this class checks no range on it.
    /// </summary>
    public int EN_Type { get; set; }
    public long UserId { get; set; }
    public long LastStoreId { get; set; }
    public long FinalStoreId { get; set; }
    public string? Memo { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
