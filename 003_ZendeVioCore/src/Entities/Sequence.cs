/*
 * Keeps a named counter: each row pairs a SeqKey with a Count, and EN_Type marks whether the
 * counter feeds order numbers. Count is an int, so it is bounded by int.MaxValue.
 */
using System;

namespace ZendeVio.Core.Entities;

public class Sequence : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 單號類型<br/>
    /// 0:其他<br/>
    /// 1:OrderNum
    /// </summary>
    public int EN_Type { get; set; }
    public string SeqKey { get; set; } = null!;
    public int Count { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
