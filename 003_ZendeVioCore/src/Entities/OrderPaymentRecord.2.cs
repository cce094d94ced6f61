/*
 * Records one payment against an order together with the invoice issued for it. The payment amount
 * and date are required, while the invoice date, number and image are nullable and InvoiceAmount
 * defaults to 0, so a payment can be stored before any invoice.
 */
using System;

namespace ZendeVio.Core.Entities;

public class OrderPaymentRecord : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }
    public int PaymentAmount { get; set; }
    public DateTime PaymentDate { get; set; }
    public int InvoiceAmount { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public string? InvoiceNum { get; set; }
    /// <summary>
    /// 發票圖片Src
    /// </summary>
    public string? ImgSrc { get; set; }
    /// <summary>
    /// 付款資料-顯示用
    /// </summary>
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
