namespace ZendeVio.Core.Entities;
/// <summary>
/// Flattens one rental order detail with its full order header into a single wide record. The
/// header part covers tenant contact, delivery and takeback addresses with optional stores, owner
/// market and store, and billing and invoice data. The detail part covers product, category, seat
/// width, period, price, fees, freight, status, ship place and two verification pairs.
/// </summary>
public class VOrderRentalReport : IBaseEntity
{
    public long Id { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }

    public long OrderMainId { get; set; }
    public long OrderDetailId { get; set; }
    /// <summary>
    /// OrderDetailOriginalId is a separate non-nullable long held next to OrderDetailId.
    /// </summary>
    public long OrderDetailOriginalId { get; set; }
    public string OrderNum { get; set; }
    public int EN_Type { get; set; }
    public string TenantName { get; set; }
    public string TenantPhone { get; set; }
    public string TenantMobile { get; set; }
    public string Email { get; set; }
    public int EN_RentedFor { get; set; }
    public int EN_PayMethod { get; set; }
    public int EN_ShippingMethod { get; set; }
    public int EN_Source { get; set; }
    public string Remark { get; set; }
    public string DeliveryReceiver { get; set; }
    public string DeliveryMobile { get; set; }
    public string DeliveryZipCode { get; set; }
    public string DeliveryCounty { get; set; }
    public string DeliveryCity { get; set; }
    public string DeliveryAddress { get; set; }
    /// <summary>
    /// DeliveryStoreId is nullable, so a delivery address block may come with no store id.
    /// </summary>
    public long? DeliveryStoreId { get; set; }
    public string? DeliveryStoreName { get; set; }
    public string TakebackReceiver { get; set; }
    public string TakebackMobile { get; set; }
    public string TakebackZipCode { get; set; }
    public string TakebackCounty { get; set; }
    public string TakebackCity { get; set; }
    public string TakebackAddress { get; set; }
    /// <summary>
    /// TakebackStoreId is nullable in the same way, so takeback data may also lack a store.
    /// </summary>
    public long? TakebackStoreId { get; set; }
    public string TakebackStoreName { get; set; }
    public long OwnerMarketId { get; set; }
    public string OwnerMarketName { get; set; }
    public long OwnerStoreId { get; set; }
    public string OwnerStoreName { get; set; }
    public string OwnerShortName { get; set; }
    /// <summary>
    /// EN_BillType, EN_InvoiceType and EN_PaymentStatus are plain int codes, and this class checks
    /// no range on them.
    /// </summary>
    public int EN_BillType { get; set; }
    public int EN_InvoiceType { get; set; }
    public string MobileBarcode { get; set; }
    public string InvoiceTaxNo { get; set; }
    public string InvoiceTitle { get; set; }
    public int EN_PaymentStatus { get; set; }
    public string InvoiceReceiver { get; set; }
    public string InvoiceMobile { get; set; }
    public string InvoiceZipCode { get; set; }
    public string InvoiceCounty { get; set; }
    public string InvoiceCity { get; set; }
    public string InvoiceAddress { get; set; }

    public int EN_BuyType { get; set; }
    public long ProductId { get; set; }
    /// <summary>
    /// ParentCategoryId, CategoryId and SeatWidthAttrId are non-nullable here, so each always reads
    /// as a number, 0 when unset.
    /// </summary>
    public long ParentCategoryId { get; set; }
    public string ParentCategoryName { get; set; }
    public long CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string ProductCode { get; set; }
    public long SeatWidthAttrId { get; set; }
    public string SeatWidthAttrName { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int EN_PeriodType { get; set; }
    /// <summary>
    /// UnitPrice, Qty, ConsumableFee and Deposit are int, while the freight fields below are
    /// decimal, so totals mixing them need decimal arithmetic; for example, 1000 plus 120.5 gives
    /// 1120.5.
    /// </summary>
    public int UnitPrice { get; set; }
    public int Qty { get; set; }
    public int ConsumableFee { get; set; }
    public int Deposit { get; set; }
    public decimal DeliveryFreightage { get; set; }
    public decimal TakebackFreightage { get; set; }
    /// <summary>
    /// Freightage is stored next to DeliveryFreightage and TakebackFreightage, and nothing in this
    /// class computes it from them, so each figure is read as stored.
    /// </summary>
    public decimal Freightage { get; set; }
    public int EN_DetailStatus { get; set; }
    public int EN_ShipPlace { get; set; }
    /// <summary>
    /// EN_Verified with VerifiedMonth and EN_FreightVerified with FreightVerifiedMonth are
    /// independent pairs, so the two can hold different months.
    /// </summary>
    public int EN_Verified { get; set; }
    public DateTime? VerifiedMonth { get; set; }
    public int EN_FreightVerified { get; set; }
    public DateTime? FreightVerifiedMonth { get; set; }
}
