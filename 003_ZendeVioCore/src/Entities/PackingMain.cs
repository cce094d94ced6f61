using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Packing run for an order: EN_Type 0 rental, 1 recycle. Receipts holds several image links in one
/// string, separated by commas, so readers split it on commas.
/// </summary>
public class PackingMain : IBaseEntity
{
    /// <summary>
    /// ScheduleDate is required, while QcDate, ShippingDate and ReceivedDate are nullable. Deletion
    /// has an apply step and a confirm step, each with its own market id and time, and all four
    /// fields are nullable.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 類型。0租賃。1回收 </summary>
    public int EN_Type { get; set; }
    /// <summary> 訂單id </summary>
    public long OrderMainId { get; set; }
    /// <summary> 序號 </summary>
    public string PackingNum { get; set; }
    /// <summary> 排定日期 </summary>
    public DateTime ScheduleDate { get; set; }
    /// <summary> 質檢日期 </summary>
    public DateTime? QcDate { get; set; }
    /// <summary> 出貨日期 </summary>
    public DateTime? ShippingDate { get; set; }
    /// <summary> 出貨單影像連結，多個影像請用逗號做分隔 </summary>
    public string Receipts { get; set; }
    /// <summary> 已收貨日期，為驗收款項用途 </summary>
    public DateTime? ReceivedDate { get; set; } = null;
    /// <summary> 出貨狀態。0待裝箱。1已裝箱。2已拍單。3已完成。4刪除中。4貨態對應_已派送 </summary>
    public int EN_Status { get; set; }
    /// <summary> 是否須搬床。0否，1是 </summary>
    public int Is_CarryBed { get; set; }
    /// <summary> 審核。0待審核、1已審核 </summary>
    public int EN_Verified { get; set; }
    /// <summary> 備註 </summary>
    public string Memo { get; set; }
    /// <summary>申請刪除的市場ID</summary>
    public long? CancelApplyMarketId { get; set; }
    /// <summary>申請刪除的日期</summary>
    public DateTime? CancelApplyDatetime { get; set; }
    /// <summary>確認刪除的市場ID</summary>
    public long? CancelConfirmMarketId { get; set; }
    /// <summary>確認刪除的日期</summary>
    public DateTime? CancelConfirmDatetime { get; set; }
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
