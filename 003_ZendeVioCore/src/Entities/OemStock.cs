using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// One physical stock unit of a product, marked by PropertyNo and AblNo. OrderMainId and
/// OrderDetailId are nullable, so a unit can exist with no order reference.
/// </summary>
public class OemStock : IBaseEntity
{
    /// <summary>
    /// Status here allows 5 (not for sale), which the OemStockLog status list does not include.
    /// SeatWidthAttrId is nullable but starts at -1.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 產品ID，對應產品表中的Id </summary>
    public long ProductId { get; set; }
    /// <summary> 財產編號 </summary>
    public string PropertyNo { get; set; }
    /// <summary> 封面圖 </summary>
    public string CoverImage { get; set; }
    /// <summary> ABL編號 </summary>
    public string AblNo { get; set; }
    /// <summary> 狀態。1正常。2出租中。3維修中。4報廢。5非賣品 </summary>
    public short Status { get; set; }
    /// <summary> 出租單號，對應出租表中的Id </summary>
    public long? OrderMainId { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long? OrderDetailId { get; set; }
    /// <summary> 台車輪胎直徑屬性 </summary>
    public long? SeatWidthAttrId { get; set; } = -1;
    /// <summary> 備註。資料異常時可於此備註原因 </summary>
    public string Remark { get; set; }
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
