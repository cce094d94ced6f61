using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Extra charge on a rental order, such as freight or repair, shown either to the customer or only
/// to internal staff.
/// </summary>
public class OrderOther : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    /// <summary>
    /// 項目明細PK<br/>
    /// 0:表示整筆物流無關訂單單位
    /// </summary>
    public long OrderDetailId { get; set; }
    /// <summary>
    /// 地址PK<br/>
    /// 0:表示整筆物流無關訂單單位
    /// </summary>
    public long OrderAddressId { get; set; }
    /// <summary>
    /// 類型介於1-2之間<br/>
    /// 1:出貨(配送)<br/>
    /// 2:回收(提取)<br/>
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// 款項顯示對象<br/>
    /// 1:使用者<br/>
    /// 2:內部檢視
    /// </summary>
    public int EN_BillingTarget { get; set; }
    /// <summary>
    /// Decimal, unlike the int prices on the order lines.
    /// </summary>
    public decimal Fee { get; set; }
    public string Description { get; set; } = null!;
    /// <summary>
    /// 付款狀態<br/>
    /// 0:待付款<br/>
    /// 1:已付款<br/>
    /// 2:額度不足<br/>
    /// 3:付款錯誤<br/>
    /// </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary>
    /// 付款日期
    /// </summary>
    public DateTime? PaymentDatetime { get; set; }
    /// <summary>
    /// 維修日期
    /// </summary>
    public DateTime? RepaireDate { get; set; }
    public int EN_ShippingMethod { get; set; }
    /// <summary>
    /// 會計已確認<br/>
    /// 0:未確認<br/>
    /// 1:已確認
    /// </summary>
    public int EN_Verified { get; set; }
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
    /// <summary>
    /// 營業確認請款月份
    /// </summary>
    public DateTime? VerifiedMonth { get; set; }
}
