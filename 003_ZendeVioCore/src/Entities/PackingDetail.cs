using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Product line in a packing run, tied to PackingMain by PackingId and to the rental order line by
/// OrderDetailId.
/// </summary>
public class PackingDetail : IBaseEntity
{
    /// <summary>
    /// ParentProductId and ParentOrderDetailId start at -1, the same no-parent value used on
    /// OrderDetail.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z行程表 </summary>
    public long PackingId { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long OrderDetailId { get; set; }
    /// <summary> 產品id </summary>
    public long ProductId { get; set; }
    /// <summary> 父層_產品id </summary>
    public long ParentProductId { get; set; } = -1;
    /// <summary> 父層_租賃單明細 </summary>
    public long ParentOrderDetailId { get; set; } = -1;
    /// <summary> 數量 </summary>
    public int Qty { get; set; }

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
