/*
 * Lists one product and quantity packed under a packing record, tying PackingId to the order line
 * it fulfils.
 */
using System;

namespace ZendeVio.Core.Entities;

public class PackingDetail : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// PackingMain PK
    /// </summary>
    public long PackingId { get; set; }
    /// <summary>
    /// OrderDetail PK
    /// </summary>
    public long OrderDetailId { get; set; }
    /// <summary>
    /// 父品號
    /// </summary>
    public long ParentProductId { get; set; }
    /// <summary>
    /// ProductId names the item actually packed, while ParentProductId keeps its parent product.
    /// Qty is a plain int with no bound checked here.
    /// </summary>
    public long ProductId { get; set; }
    public int Qty { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
