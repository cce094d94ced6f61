/*
 * Describes one product category with a display order, a name, an optional image and an enabled
 * flag, linked upward through ParentId.
 */
using System;

namespace ZendeVio.Core.Entities;

public class ProductCategory : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Nullable, so a category can exist without a parent.
    /// </summary>
    public long? ParentId { get; set; }
    public int Sort { get; set; }
    public string Name { get; set; } = null!;
    public string? ImgSrc { get; set; }
    /// <summary>
    /// 狀態<br/>
    /// [0:停用][1:啟用]
    /// </summary>
    public short Status { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
