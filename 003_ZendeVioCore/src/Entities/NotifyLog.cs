/*
 * Logs one notification: when it happened, its method and type as int codes, the receiver, content
 * and a memo.
 */
namespace ZendeVio.Core.Entities;

public class NotifyLog : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// Kept apart from CreateDatetime, so event time and row time can differ.
    /// </summary>
    public DateTime EventDate { get; set; }

    public int EN_Method { get; set; }

    public int EN_Type { get; set; }

    public string Receiver { get; set; }

    public string Content { get; set; }

    public string Memo { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
