/*
 * Records one product line of an OEM order: product id, optional seat-width attribute, the product
 * name, code and cover image stored on the line, plus freight type, quantity and freightage.
 */
namespace ZendeVio.Core.Entities;

public class OemOrderDetail : IBaseEntity
{
    public long Id { get; set; }

    public long OrderId { get; set; }

    public long ProductId { get; set; }

    public long? SeatWidthAttrId { get; set; }

    public string ProductName { get; set; }

    /// <summary>
    /// 商品編號
    /// </summary>
    public string ProductCode { get; set; }

    /// <summary>
    /// 封面照 
    /// </summary>
    public string CoverImage { get; set; }

    /// <summary>
    /// 運送類型Id
    /// </summary>
    public long FreightTypeId { get; set; }

    /// <summary>
    /// Qty and Freightage are separate fields; nothing here derives one from the other.
    /// </summary>
    public int Qty { get; set; }

    public decimal Freightage { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
