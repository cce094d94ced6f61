using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;
/// <summary>
/// 由租轉售
/// </summary>
public class RentToSale : IBaseEntity
{
    /// <summary>
    /// Turns a rented stock unit into a sale, keyed by StockId and ProductId. Amount is an int.
    /// EN_PaymentStatus is 0 unpaid or 1 paid, and PaymentDatetime stays null until set.
    /// EN_InvoiceType uses the same values as OrderMain: 0 two-part, 1 three-part, 2 donation, 3
    /// cloud.
    /// </summary>
    [Key]
    public long Id { get; set; }
    ///<summary>產品ID，對應產品表中的Id</summary>
    public long ProductId { get; set; }
    /// <summary>庫存ID</summary>
    public long StockId { get; set; }
    /// <summary>付款方式。0臨櫃刷卡、1ATM轉帳 </summary>
    public int EN_PayMethod { get; set; }
    /// <summary> 付款狀態。0未付款、1已付款 </summary>
    public int EN_PaymentStatus { get; set; }
    /// <summary> 付款時間 </summary>
    public DateTime? PaymentDatetime { get; set; } = null;
    /// <summary> 金額 </summary>
    public int Amount { get; set; }
    /// <summary> 發票類型。0二聯式、1三聯式、2捐贈、3雲端 </summary>
    public int EN_InvoiceType { get; set; }
    /// <summary> 統編 </summary>
    public string InvoiceTaxNo { get; set; }
    /// <summary> 發票抬頭 </summary>
    public string InvoiceTitle { get; set; }
    /// <summary> 付款類型。0月租。1週租。2日租 </summary>
    public int EN_BillType { get; set; }
    /// <summary> 收件人 </summary>
    public string Receiver { get; set; }
    /// <summary> 行動電話 </summary>
    public string Mobile { get; set; }
    /// <summary> 郵遞區號 </summary>
    public string ZipCode { get; set; }
    /// <summary> 縣市 </summary>
    public string County { get; set; }
    /// <summary> 區域 </summary>
    public string City { get; set; }
    /// <summary> 地址 </summary>
    public string Address { get; set; }
    /// <summary>手機條碼</summary>
    public string MobileBarcode { get; set; }
    /// <summary> 備註。資料異常時可於此備註原因 </summary>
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
