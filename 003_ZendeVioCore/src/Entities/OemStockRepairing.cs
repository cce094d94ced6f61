using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Repair record for a stock unit. EN_Status 0 untreated, 1 not repaired, 2 repaired, and both
/// EN_Status and EN_Verified start at 0.
/// </summary>
public class OemStockRepairing : IBaseEntity
{
    /// <summary>
    /// Cost is an int defaulting to 0, so a record with no cost entered reads as zero cost rather
    /// than unknown.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 庫存ID </summary>
    public long StockId { get; set; }
    /// <summary> 維修日期 </summary>
    public DateTime RepaireDate { get; set; }
    /// <summary> 維修項目 </summary>
    public string Items { get; set; }
    /// <summary> 維修人員 </summary>
    public string Staff { get; set; }
    /// <summary> 狀態。0未處理。1未修復。2已修復 </summary>
    public short EN_Status { get; set; }
    /// <summary> 維修費用 </summary>
    public int Cost { get; set; } = 0;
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
