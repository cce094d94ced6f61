namespace ZendeVio.Core.Entities;
/// <summary>
/// Holds a transfer header tied to one OrderMainId, with its TransferNum, TransferDate and optional
/// Memo, plus the shared audit fields.
/// </summary>
public class TransferMain : IBaseEntity
{
    public long Id { get; set; }

    public long OrderMainId { get; set; }
    public string TransferNum { get; set; }
    /// <summary>
    /// TransferDate is non-nullable, so an unset value reads as DateTime.MinValue.
    /// </summary>
    public DateTime TransferDate { get; set; }
    public string? Memo { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
