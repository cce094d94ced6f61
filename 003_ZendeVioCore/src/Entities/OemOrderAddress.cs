using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Delivery or pickup address for a partner-market order. EN_Type 0 is delivery and 1 is pickup. A
/// null DeleteDatetime means no deletion time has been recorded for the row.
/// </summary>
public class OemOrderAddress : IBaseEntity
{
    /// <summary>
    /// FreightAreaId is nullable here but not on OemOrderMain, so an address may carry no freight
    /// area.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 訂單id </summary>
    public long OrderId { get; set; }
    /// <summary>0：送貨、1取貨</summary>
    public int EN_Type { get; set; }
    /// <summary> 收件人 </summary>
    public string Receiver { get; set; }
    /// <summary> 行動電話 </summary>
    public string Mobile { get; set; }
    /// <summary> 聯絡電話 </summary>
    public string Phone { get; set; }
    /// <summary> 郵遞區號 </summary>
    public string ZipCode { get; set; }
    /// <summary> 縣市 </summary>
    public string County { get; set; }
    /// <summary> 區域 </summary>
    public string City { get; set; }
    /// <summary> 地址 </summary>
    public string Address { get; set; }
    /// <summary> 物運地區id </summary>
    public long? FreightAreaId { get; set; }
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
