using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Links a sale order line to each individual stock unit sold under it.
/// </summary>
public class SaleOrderDetailStock : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 銷售訂單項目 PK
    /// </summary>
    public long OrderDetailId { get; set; }
    /// <summary>
    /// 庫存編號 PK
    /// </summary>
    public long StockId { get; set; }
    /// <summary>
    /// 此筆銷售訂單的建立者PK
    /// </summary>
    public long CreatorId { get; set; }
    /// <summary>
    /// The remaining audit fields follow the same pattern as the other entities.
    /// </summary>
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
