using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Category tree for the main catalog. A null ParentId means no parent, and Sort orders the
/// categories.
/// </summary>
public class ProductCategory : IBaseEntity
{
    /// <summary>
    /// Unlike OemProductCategory, this type has an image link and no market id.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 類別父層id </summary>
    public long? ParentId { get; set; }
    /// <summary> 排序 </summary>
    public int Sort { get; set; }
    /// <summary> 類別名稱 </summary>
    public string Name { get; set; }
    /// <summary> 類別圖片 </summary>
    public string ImgSrc { get; set; }
    /// <summary> 1開啟。0關閉 </summary>
    public short Status { get; set; }
    /// <summary> 創建者ID </summary>
    public long CreatorId { get; set; }
    /// <summary> 創建時間 </summary>
    public DateTime CreateDatetime { get; set; }
    /// <summary> 修改者ID </summary>
    public long? ModifierId { get; set; }
    /// <summary> 修改時間 </summary>
    public DateTime? ModifyDatetime { get; set; }
    /// <summary> 刪除時間 </summary>
    public DateTime? DeleteDatetime { get; set; }

}
