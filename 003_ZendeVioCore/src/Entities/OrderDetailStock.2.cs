/*
 * Joins an order line to one stock item: each row pairs an OrderDetailId with a StockId, so a line
 * tied to several stock items takes several rows.
 */
using System;

namespace ZendeVio.Core.Entities;

public class OrderDetailStock : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderDetailId { get; set; }
    public long StockId { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
