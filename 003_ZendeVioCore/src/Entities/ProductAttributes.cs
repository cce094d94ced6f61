using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Attribute option: EN_Type 0 spec, 1 best-selling spec. EN_Status is a short, 0 closed and 1
/// open, and Sort orders options.
/// </summary>
public class ProductAttributes : IBaseEntity
{
    [Key]
    public long Id { get; set; }
    /// <summary> 屬性類型。0規格、1熱銷規格 </summary>
    public int EN_Type { get; set; }
    /// <summary> 排序 </summary>
    public int Sort { get; set; }
    /// <summary> 培林座寬度 </summary>
    public string Name { get; set; }
    /// <summary> 狀態。0關閉、1開啟 </summary>
    public short EN_Status { get; set; }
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
