using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Dated charge event for a stock unit. EN_Type here is the currency, not an event kind: 0 TWD, 1
/// USD, 2 JPY, 3 EUR, 4 CNY.
/// </summary>
public class OemStockEventLog : IBaseEntity
{
    /// <summary>
    /// Charge is an int, so it holds whole amounts only. EN_Verified starts at 0, which reads as
    /// pending review.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 庫存ID </summary>
    public long StockId { get; set; }
    /// <summary> 記錄日期 </summary>
    public DateTime EventDate { get; set; }
    /// <summary> 費用 </summary>
    public int Charge { get; set; }
    /// <summary> ISO_4217貨幣。0TWD台幣。1USD美元。2JPY日圓。3EUR歐元。4CNY人民幣 </summary>
    public int EN_Type { get; set; }
    /// <summary> 審核。0待審核。1審核通過 </summary>
    public int EN_Verified { get; set; }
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
