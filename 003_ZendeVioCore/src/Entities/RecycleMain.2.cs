using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Pickup or recycling run for one order; EN_Type 1 is a pickup and 9 a recycling.
/// </summary>
public class RecycleMain : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 回收單類型<br/>
    /// 1:提取<br/>
    /// 9:回收<br/>
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// 訂單PK
    /// </summary>
    public long OrderMainId { get; set; }
    public string RecycleNum { get; set; } = null!;
    /// <summary>
    /// 申請提取日期
    /// </summary>
    public DateTime ApplyDate { get; set; }
    /// <summary>
    /// 預計回收日期
    /// </summary>
    public DateTime? ScheduleDate { get; set; }
    /// <summary>
    /// 實際回收日期
    /// </summary>
    public DateTime? QcDate { get; set; }
    /// <summary>
    /// 是否退租<br/>
    /// 0:否<br/>
    /// 1:是<br/>
    /// </summary>
    public int Is_Refund { get; set; }
    /// <summary>
    /// 退租日
    /// </summary>
    public DateTime? RefundDate { get; set; }
    /// <summary>
    /// 狀態<br/>
    /// 1:待回收 VISIT HOME<br/>
    /// 7:運回中<br/>
    /// 9:申請退貨<br/>
    /// 循環:公海選單<br/>
    /// </summary>
    public int EN_Status { get; set; }
    /// <summary>
    /// 是否同車攜床<br/>
    /// 0:否<br/>
    /// 1:是<br/>
    /// </summary>
    public int Is_CarryBed { get; set; }
    /// <summary>
    /// 貨運類型PK
    /// </summary>
    public long FreightTypeId { get; set; }
    /// <summary>
    /// 貨運區域PK
    /// </summary>
    public long FreightAreaId { get; set; }
    /// <summary>
    /// 回收物流費用
    /// </summary>
    public decimal Freightage { get; set; }
    /// <summary>
    /// 揀貨單號 [#,...,#]
    /// </summary>
    public string? Receipts { get; set; }
    /// <summary>
    /// 實際配送/提取日期
    /// </summary>
    public DateTime? ReceivedDate { get; set; }
    /// <summary>
    /// 是否開始清潔<br/>
    /// 0:未開始<br/>
    /// 1:已開始
    /// </summary>
    public int Is_BeginClean { get; set; }
    /// <summary>
    /// 開始清潔日
    /// </summary>
    public DateTime? BeginCleanDate { get; set; }
    /// <summary>
    /// 廠商請款Flag<br/>
    /// 0:未請款<br/>
    /// 1:已請款
    /// </summary>
    public int EN_Verified { get; set; }
    public string? Memo { get; set; }
    /// <summary>
    /// 宅配單申請編號
    /// </summary>
    public long? CancelApplyMarketId { get; set; }
    /// <summary>
    /// 申請取消日
    /// </summary>
    public DateTime? CancelApplyDatetime { get; set; }
    /// <summary>
    /// 宅配單確認編號
    /// </summary>
    public long? CancelConfirmMarketId { get; set; }
    /// <summary>
    /// 確認取消日
    /// </summary>
    public DateTime? CancelConfirmDatetime { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
