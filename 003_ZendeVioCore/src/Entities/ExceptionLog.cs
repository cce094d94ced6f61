/*
 * Records one caught error: its source, any SQL command text and the message, all three as
 * nullable strings, unlike most text fields in these entities.
 */
namespace ZendeVio.Core.Entities;

public class ExceptionLog : IBaseEntity
{
    public long Id { get; set; }

    public string? Source { get; set; }

    public string? SqlCommand { get; set; }

    public string? ErrMsg { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
