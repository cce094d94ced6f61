namespace ZendeVio.Core.Entities;

/// <summary>
/// Contract-manufacturing product of a store.
/// </summary>
public class OemProductMain : IBaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// 代理廠商Id
    /// </summary>
    public long MarketId { get; set; }

    /// <summary>
    /// 產品類型Id
    /// </summary>
    public long CategoryId { get; set; }

    /// <summary>
    /// 排序
    /// </summary>
    public int Sort { get; set; }

    /// <summary>
    /// 商品名稱
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 商品編號 
    /// </summary>
    public string ProductCode { get; set; }

    /// <summary>
    /// 型號
    /// </summary>
    public string ModelNo { get; set; }

    /// <summary>
    /// 運送類型Id
    /// </summary>
    public long FreightTypeId { get; set; }

    /// <summary>
    /// 封面照 
    /// </summary>
    public string CoverImage { get; set; }

    /// <summary>
    /// 圖片（逗號分隔,最大9張）
    /// </summary>
    public string Pictures { get; set; }

    /// <summary>
    /// 0=不顯示（下架）, 1=顯示
    /// </summary>
    public short Status { get; set; }

    public long CreatorId { get; set; }

    public DateTime CreateDatetime { get; set; }

    public long? ModifierId { get; set; }

    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
