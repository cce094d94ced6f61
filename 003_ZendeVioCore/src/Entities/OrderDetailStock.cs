using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Stock unit assigned to a rental order line. SetNo and RefOrderMainId are nullable, so a link may
/// carry neither.
/// </summary>
public class OrderDetailStock : IBaseEntity
{
    /// <summary>
    /// RefOrderMainId names a main order separately from the one reached through OrderDetailId.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long OrderDetailId { get; set; }
    /// <summary> 庫存ID </summary>
    public long StockId { get; set; }
    /// <summary> 配套編號 </summary>
    public int? SetNo { get; set; }
    /// <summary> 參照的主訂單id </summary>
    public long? RefOrderMainId { get; set; }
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
