namespace ZendeVio.Core.Entities;
/// <summary>
/// Holds one menu record with its type, name, link, target and sort order. It also carries a
/// ParentFolder id and an AuthId, plus the shared audit fields.
/// </summary>
public class SysMenu : IBaseEntity
{
    public long Id { get; set; }

    public string Type { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// ParentFolder is a non-nullable long, so every row has a parent value, 0 on a new instance.
    /// </summary>
    public long ParentFolder { get; set; }
    public string Link { get; set; }
    public int AuthId { get; set; }
    public string Target { get; set; }
    public int Sort { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
