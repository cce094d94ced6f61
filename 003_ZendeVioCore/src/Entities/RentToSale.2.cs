using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Buyout of one rented stock unit, with its own payment and invoice details, apart from any sale
/// order.
/// </summary>
public class RentToSale : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long ProductId { get; set; }
    /// <summary>
    /// Stock PK
    /// </summary>
    public long StockId { get; set; }
    /// <summary>
    /// 付款方式<br/>
    /// 1: 簽單付款<br/>
    /// 2: 線上刷卡<br/>
    /// 3: ATM
    /// </summary>
    public int EN_PayMethod { get; set; }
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
    /// 金額
    /// </summary>
    public int Amount { get; set; }
    /// <summary>
    /// 發票類型<br/>
    /// 1: 二聯<br/>
    /// 2: 三聯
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
    /// 發票開立<br/>
    /// 1: 紙本發票<br/>
    /// 2: 電子發票
    /// </summary>
    public int EN_BillType { get; set; }
    /// <summary>
    /// 聯絡人
    /// </summary>
    public string Receiver { get; set; } = null!;
    /// <summary>
    /// 手機號碼
    /// </summary>
    public string Mobile { get; set; } = null!;
    /// <summary>
    /// 郵遞區號
    /// </summary>
    public string ZipCode { get; set; } = null!;
    /// <summary>
    /// 縣市
    /// </summary>
    public string County { get; set; } = null!;
    /// <summary>
    /// 市鄉鎮區
    /// </summary>
    public string City { get; set; } = null!;
    /// <summary>
    /// 配送地址
    /// </summary>
    public string Address { get; set; } = null!;
    /// <summary>
    /// 手機條碼
    /// </summary>
    public string? MobileBarcode { get; set; }
    /// <summary>
    /// The contact and address fields above are required and say where the unit is sent.
    /// </summary>
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
