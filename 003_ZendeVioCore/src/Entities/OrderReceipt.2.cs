/*
 * Attaches one receipt image to an order through OrderId, with audit stamps. ImgSrc is declared
 * non-nullable but holds null until set, so it must be assigned before use.
 */
using System;

namespace ZendeVio.Core.Entities;

public class OrderReceipt : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    /// <summary>
    /// 收據圖片Src
    /// </summary>
    public string ImgSrc { get; set; } = null!;
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
