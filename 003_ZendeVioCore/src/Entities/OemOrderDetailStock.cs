using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Links one stock unit to one partner-market order line through OrderDetailId and StockId.
/// </summary>
public class OemOrderDetailStock : IBaseEntity
{
    /// <summary>
    /// Only Id is marked as the key. The pair of ids carries no key attribute here.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long OrderDetailId { get; set; }
    /// <summary> 庫存ID </summary>
    public long StockId { get; set; }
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
