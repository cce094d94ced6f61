/*
 * Lists one product and quantity collected under a recycle record, tying RecycleId to the order
 * line it came from. It has the same shape as PackingDetail, but for the return direction.
 */
using System;

namespace ZendeVio.Core.Entities;

public class RecycleDetail : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// RecycleMain PK
    /// </summary>
    public long RecycleId { get; set; }
    /// <summary>
    /// OrderDetail PK
    /// </summary>
    public long OrderDetailId { get; set; }
    /// <summary>
    /// 父品號
    /// </summary>
    public long ParentProductId { get; set; }
    /// <summary>
    /// Qty is the number collected for this product. The individual stock items collected are
    /// tracked separately through RecycleDetailStock rows.
    /// </summary>
    public long ProductId { get; set; }
    public int Qty { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
