using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// 付款記錄
/// </summary>
public class OrderPaymentRecord : IBaseEntity
{
    /// <summary>
    /// Payment against an order. PaymentAmount and InvoiceAmount are separate ints, so the two can
    /// differ. InvoiceDate is nullable while PaymentDate is not, so a payment can be stored before
    /// any invoice date.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> z租賃訂單 </summary>
    public long OrderId { get; set; }
    /// <summary> 付款金額 </summary>
    public int PaymentAmount { get; set; }
    /// <summary> 付款日期 </summary>
    public DateTime PaymentDate { get; set; }
    /// <summary> 發票金額 </summary>
    public int InvoiceAmount { get; set; }
    /// <summary> 開票日期 </summary>
    public DateTime? InvoiceDate { get; set; }
    /// <summary> 發票號碼 </summary>
    public string InvoiceNum { get; set; }
    /// <summary> 擷取卡刷明細連接 </summary>
    public string ImgSrc { get; set; }
    /// <summary> 備註 </summary>
    public string Memo { get; set; }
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
