using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// 契約書
/// </summary>
public class OrderContract : IBaseEntity
{
    /// <summary>
    /// Contract image for a rental order, kept as a link in ImgSrc. Nothing in this type limits an
    /// order to one contract row.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單 </summary>
    public long OrderId { get; set; }
    /// <summary> 圖片連結 </summary>
    public string ImgSrc { get; set; }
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
