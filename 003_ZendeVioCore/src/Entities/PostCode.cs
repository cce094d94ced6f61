using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Postal code entry. Sort orders entries and defaults to 0.
/// </summary>
public class PostCode : IBaseEntity
{
    [Key]
    public long Id { get; set; }
    public int Sort { get; set; } = 0;
    /// <summary>
    /// Zip is a string, so leading zeros are kept.
    /// </summary>
    public string Zip { get; set; }
    public string Name { get; set; }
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
