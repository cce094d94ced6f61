/*
 * Attaches one stored image, found by ImgSrc, to an order through OrderId, with audit stamps.
 * ImgSrc is declared non-nullable but holds null until assigned.
 */
using System;

namespace ZendeVio.Core.Entities;

public class OrderContract : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    public string ImgSrc { get; set; } = null!;
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
