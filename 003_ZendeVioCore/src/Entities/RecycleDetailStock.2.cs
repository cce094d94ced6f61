/*
 * Joins a recycle line to one stock item by pairing RecycleDetailId with StockId. It is the
 * return-side counterpart of OrderDetailStock.
 */
using System;

namespace ZendeVio.Core.Entities;

public class RecycleDetailStock : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long RecycleDetailId { get; set; }
    public long StockId { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
