using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Header of a partner-market order. Receiver and phone fields sit here as well as on each
/// OemOrderAddress row, which holds its own receiver and phones.
/// </summary>
public class OemOrderMain : IBaseEntity
{
    /// <summary>
    /// FreightAreaId is a non-nullable long here, unlike on OemOrderAddress, so an unset header
    /// reads 0. Freightage is decimal and defaults to 0.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary>
    /// 一般租賃客戶市場id
    /// </summary>
    public long OemMarketId { get; set; }
    /// <summary> 出貨日期 </summary>
    public DateTime ShippingDate { get; set; }
    /// <summary> 收件人 </summary>
    public string Receiver { get; set; }
    /// <summary> 聯絡電話 </summary>
    public string Phone { get; set; }
    /// <summary> 行動電話 </summary>
    public string Mobile { get; set; }
    /// <summary> 運送方式id </summary>
    public long FreightTypeId { get; set; }
    /// <summary> 物運地區id </summary>
    public long FreightAreaId { get; set; }
    /// <summary> 物流費 </summary>
    public decimal Freightage { get; set; } = 0;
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
