using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Packing run for one order; EN_Type 1 is an outbound shipment and 9 a return.
/// </summary>
public class PackingMain : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 出貨單類型<br/>
    /// 1:出貨<br/>
    /// 9:回收<br/>
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// 訂單PK
    /// </summary>
    public long OrderMainId { get; set; }
    public string PackingNum { get; set; } = null!;
    /// <summary>
    /// 預計配送/提取日期
    /// </summary>
    public DateTime ScheduleDate { get; set; }
    /// <summary>
    /// 包裝/檢貨日
    /// </summary>
    public DateTime? QcDate { get; set; }
    /// <summary>
    /// 託運日
    /// </summary>
    public DateTime? ShippingDate { get; set; }
    /// <summary>
    /// 揀貨單號 [#,...,#]
    /// </summary>
    public string? Receipts { get; set; }
    /// <summary>
    /// 實際配送/提取日期
    /// </summary>
    public DateTime? ReceivedDate { get; set; }
    /// <summary>
    /// 狀態介於1~8之間<br/>
    /// 1:待託運PickupToWarehouse(待出貨,未送貨單)<br/>
    /// 2:待配送(已送貨單)<br/>
    /// 3:取消申請(無法配送)<br/>
    /// 4:取消出貨(短拋)<br/>
    /// 5:配送完成(已點收)<br/>
    /// 6:待回收(已調貨送回倉)<br/>
    /// 7:運回中<br/>
    /// 8:待提取
    /// </summary>
    public int EN_Status { get; set; }
    /// <summary>
    /// 是否同車攜床<br/>
    /// 0:否<br/>
    /// 1:是<br/>
    /// 9:報廢
    /// </summary>
    public int Is_CarryBed { get; set; }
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
