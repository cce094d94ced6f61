namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one rental order line into a report row. It combines order header data with detail
/// data: tenant, receiver, source, payment and shipping codes, and the owner store and market, then
/// product, period, price, quantity, cost, freight, status, verification and revenue fields.
/// </summary>
public class VOperatingRentalReport : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public string OrderNum { get; set; }
    public int EN_Type { get; set; }
    public string TenantName { get; set; }
    public string DeliveryReceiver { get; set; }
    public int EN_Source { get; set; }
    public int EN_PayMethod { get; set; }
    public int EN_ShippingMethod { get; set; }
    public long OwnerStoreId { get; set; }
    public string OwnerStoreName { get; set; }
    public string OwnerStoreShortName { get; set; }
    public long OwnerMarketId { get; set; }
    public int EN_PaymentStatus { get; set; }
    public DateTime? PaymentDatetime { get; set; }
    public string Remark { get; set; }
    public string Memo { get; set; }
    public long DetailId { get; set; }
    public long OrderId { get; set; }
    public long ProductId { get; set; }
    public string ModelNo { get; set; }
    public string SeatWidthAttrName { get; set; }
    public string ProductCode { get; set; }
    /// <summary>
    /// EN_PeriodType, like the other EN_ fields, is a plain int with no range checked here.
    /// </summary>
    public int EN_PeriodType { get; set; }
    /// <summary>
    /// UnitPrice, Qty and Cost are int while the two freightage fields are decimal, so a sum needs
    /// decimal arithmetic; for example, UnitPrice 500 plus DeliveryFreightage 80.5 gives 580.5.
    /// </summary>
    public int UnitPrice { get; set; }
    public int Qty { get; set; }
    /// <summary>
    /// StartDate and EndDate are nullable, so a row may have no period dates.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Cost { get; set; }
    public decimal DeliveryFreightage { get; set; }
    public decimal TakebackFreightage { get; set; }
    public int EN_BuyType { get; set; }
    public int EN_Status { get; set; }
    public int EN_Verified { get; set; }
    /// <summary>
    /// EN_FreightVerified and FreightVerifiedMonth are held apart from EN_Verified, so freight
    /// verification can differ from line verification.
    /// </summary>
    public int EN_FreightVerified { get; set; }
    public DateTime? FreightVerifiedMonth { get; set; }
    /// <summary>
    /// RevenueMonth is a string while RevenueDate is a nullable DateTime, and this class does not
    /// derive one from the other.
    /// </summary>
    public string RevenueMonth { get; set; }
    public DateTime? RevenueDate { get; set; }
}
