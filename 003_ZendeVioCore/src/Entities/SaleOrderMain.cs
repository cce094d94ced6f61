using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Head record of a sale order; it has no customer or address fields, so those come from
/// SaleOrderAddress.
/// </summary>
public class SaleOrderMain : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// 預計出貨日期
    /// </summary>
    public DateTime ShippingDate { get; set; }
    /// <summary>
    /// 付款方式<br/>
    /// 1: 本金額度付款<br/>
    /// 2: 線上刷卡<br/>
    /// 3: ATM<br/>
    /// </summary>
    public int EN_PayMethod { get; set; }
    /// <summary>
    /// 付款狀態<br/>
    /// 0:待付款<br/>
    /// 1:已付款<br/>
    /// 2:額度不足<br/>
    /// 3:付款錯誤<br/>
    /// 4:退費中 ?<br/>
    /// 5:已退費 ?<br/>
    /// 6:取消付款 ?<br/>
    /// </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary>
    /// 付款日期
    /// </summary>
    public DateTime? PaymentDatetime { get; set; }
    /// <summary>
    /// 發票開立<br/>
    /// 1: 紙本發票<br/>
    /// 2: 電子發票
    /// </summary>
    public int EN_InvoiceType { get; set; }
    /// <summary>
    /// 統一編號
    /// </summary>
    public string? InvoiceTaxNo { get; set; }
    /// <summary>
    /// 發票抬頭
    /// </summary>
    public string? InvoiceTitle { get; set; }
    /// <summary>
    /// 發票類型<br/>
    /// 1: 二聯<br/>
    /// 2: 三聯
    /// </summary>
    public int EN_BillType { get; set; }
    /// <summary>
    /// 手機條碼
    /// </summary>
    public string? MobileBarcode { get; set; }
    /// <summary>
    /// 會計已確認<br/>
    /// 0:未確認<br/>
    /// 1:已確認
    /// </summary>
    public int EN_Verified { get; set; }
    /// <summary>
    /// EN_Verified above records accounting confirmation, but there is no month field here as there
    /// is on OrderDetail.
    /// </summary>
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
