using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Line of a partner-market order, tied to OemOrderMain by OrderId. ProductName, ProductCode and
/// CoverImage are held on the line itself, apart from the product row.
/// </summary>
public class OemOrderDetail : IBaseEntity
{
    /// <summary>
    /// SeatWidthAttrId is nullable yet defaults to -1. Code testing for "no attribute" has to
    /// accept both null and -1. Freightage starts at 0.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 訂單id </summary>
    public long OrderId { get; set; }
    /// <summary> 商品id </summary>
    public long ProductId { get; set; }
    /// <summary> 商品名稱 </summary>
    public string ProductName { get; set; }
    /// <summary> 商編 </summary>
    public string ProductCode { get; set; }
    /// <summary> 封面圖 </summary>
    public string CoverImage { get; set; }
    /// <summary> 運送方式 </summary>
    public long FreightTypeId { get; set; }
    /// <summary> 數量 </summary>
    public int Qty { get; set; }
    /// <summary> 物流費 </summary>
    public decimal Freightage { get; set; } = 0;
    /// <summary> 培林座寬度屬性 </summary>
    public long? SeatWidthAttrId { get; set; } = -1;
    /// <summary> 創建者ID </summary>
    public long CreatorId { get; set; }
    /// <summary> 創建時間 </summary>
    public DateTime CreateDatetime { get; set; }
    /// <summary> 修改者ID </summary>
    public long? ModifierId { get; set; }
    /// <summary> 修改時間 </summary>
    public DateTime? ModifyDatetime { get; set; }
    /// <summary> 刪除時間 </summary>
    public DateTime? DeleteDatetime { get; set; }
}
