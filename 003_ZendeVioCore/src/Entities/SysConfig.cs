namespace ZendeVio.Core.Entities;
/// <summary>
/// Holds one configuration entry as a string Key and Value, with a Modiable flag, an optional Memo
/// and the shared audit fields.
/// </summary>
public class SysConfig : IBaseEntity
{
    public long Id { get; set; }

    public string Key { get; set; }
    /// <summary>
    /// Value is always a string, so numbers or dates must be parsed by whoever reads it.
    /// </summary>
    public string Value { get; set; }
    public bool Modiable { get; set; }
    public string? Memo { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
