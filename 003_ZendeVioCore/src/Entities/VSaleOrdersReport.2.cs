namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one sale order line into a report row. It joins packing, shipping, schedule, payment
/// and verification data and the delivery contact and address with the line's product, seat width,
/// cover image, unit price and quantity.
/// </summary>
public class VSaleOrdersReport : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public string PackingNum { get; set; }
    /// <summary>
    /// ShippingDate, ScheduleDate and PaymentDatetime are nullable, so each may be unset on a row.
    /// </summary>
    public DateTime? ShippingDate { get; set; }
    public DateTime? ScheduleDate { get; set; }
    public int EN_PayMethod { get; set; }
    public int EN_PaymentStatus { get; set; }
    public DateTime? PaymentDatetime { get; set; }
    public int EN_Verified { get; set; }
    public string Memo { get; set; }
    public string DeliveryReceiver { get; set; }
    public string DeliveryMobile { get; set; }
    public string DeliveryZipCode { get; set; }
    public string DeliveryCounty { get; set; }
    public string DeliveryCity { get; set; }
    public string DeliveryAddress { get; set; }

    public long OrderDetailId { get; set; }
    public long OrderMainId { get; set; }
    public long ProductId { get; set; }
    /// <summary>
    /// SeatWidthAttrId is nullable, so a line may carry no seat width id.
    /// </summary>
    public long? SeatWidthAttrId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public string CoverImage { get; set; }
    public string SeatWidthAttrName { get; set; }
    /// <summary>
    /// UnitPrice and Qty are int, and no line total is stored; a caller computes it, for example
    /// 1200 × 3 = 3600, and large products can exceed int range.
    /// </summary>
    public int UnitPrice { get; set; }
    public int Qty { get; set; }
}
