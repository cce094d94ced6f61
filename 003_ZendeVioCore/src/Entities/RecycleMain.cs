using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Recycle run for an order: EN_Type 0 rental, 1 recycle, 2 forced recycle. ApplyDate is required
/// while ScheduleDate is nullable, so a run can exist before it has a schedule date.
/// </summary>
public class RecycleMain : IBaseEntity
{
    /// <summary>
    /// Is_Refund and Is_BeginClean are ints used as 0/1 flags, not bool. FreightTypeId,
    /// FreightAreaId and Freightage are reserved fields per their comments. Deletion has apply and
    /// confirm pairs of market id and time, all nullable.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 類型。0租賃。1回收。2強制回收 </summary>
    public int EN_Type { get; set; }
    /// <summary> 訂單id </summary>
    public long OrderMainId { get; set; }
    /// <summary> 序號 </summary>
    public string RecycleNum { get; set; }
    /// <summary> 用客戶申請回收日期 </summary>
    public DateTime ApplyDate { get; set; }
    /// <summary> 排定日期 </summary>
    public DateTime? ScheduleDate { get; set; }
    /// <summary> 質檢日期 </summary>
    public DateTime? QcDate { get; set; }
    /// <summary> 是否為退款辨識品 </summary>
    public int Is_Refund { get; set; } = 0;
    /// <summary> 退換貨辨識品日期 </summary>
    public DateTime? RefundDate { get; set; } = null;
    /// <summary> 狀態。0待完成。1待裝箱。2已裝箱。3已完成。4刪除中。5貨態對應_已派送 </summary>
    public int EN_Status { get; set; }
    /// <summary> 是否須搬床。0否，1是 </summary>
    public int Is_CarryBed { get; set; }
    /// <summary> 運送方式id。保留欄位 </summary>
    public long FreightTypeId { get; set; }
    /// <summary> 物運地區id。保留欄位 </summary>
    public long FreightAreaId { get; set; }
    /// <summary> 物流費。保留欄位 </summary>
    public decimal Freightage { get; set; } = 0;
    /// <summary>回收時的出貨單</summary>
    public string Receipts { get; set; }

    /// <summary> 已收貨日期，為驗收款項用途 </summary>
    public DateTime? ReceivedDate { get; set; }

    /// <summary>開始清潔消毒SOP 0:否；1:是</summary>
    public int Is_BeginClean { get; set; }
    /// <summary> 開始清潔消毒SOP 日期 </summary>
    public DateTime? BeginCleanDate { get; set; }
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
