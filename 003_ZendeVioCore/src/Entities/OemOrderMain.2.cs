namespace ZendeVio.Core.Entities;

/// <summary>
/// Contract-manufacturing order head; the freight type and area pick the rate.
/// </summary>
public class OemOrderMain : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 代理商Id
    /// </summary>
    public long OemMarketId { get; set; }

    /// <summary>
    /// 預計出貨日 
    /// </summary>
    public DateTime ShippingDate { get; set; }

    /// <summary>
    /// 收件人
    /// </summary>
    public string Receiver { get; set; }

    /// <summary>
    /// 電話
    /// </summary>
    public string Phone { get; set; }

    /// <summary>
    /// 手機
    /// </summary>
    public string Mobile { get; set; }

    /// <summary>
    /// 運送類型
    /// </summary>
    public long FreightTypeId { get; set; }

    /// <summary>
    /// 運送地區
    /// </summary>
    public long FreightAreaId { get; set; }

    /// <summary>
    /// The freight stored on the order head, apart from the per-line Freightage.
    /// </summary>
    public decimal Freightage { get; set; }

    public string Memo { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
