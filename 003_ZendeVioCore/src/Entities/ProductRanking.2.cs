/*
 * Places an entry in a ranked list by pairing a MainId with a Sort position, with audit stamps and
 * no other data.
 */
using System;

namespace ZendeVio.Core.Entities;

public class ProductRanking : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long MainId { get; set; }
    public int Sort { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
