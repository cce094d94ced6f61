using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Charge event for one partner-held stock unit; EN_Type picks the kind of repair fee and
/// EN_Verified records whether the partner has been billed for it.
/// </summary>
public class OemStockEventLog : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// OemStock PK
    /// </summary>
    public long StockId { get; set; }

    public DateTime EventDate { get; set; }
    /// <summary>
    /// Whole-number amount; it stays an int like the other money fields on the stock records.
    /// </summary>
    public int Charge { get; set; }
    /// <summary>
    /// 款項類型介於1-2之間<br/>
    /// 1:送修維修費<br/>
    /// 2:提取點維修費
    /// </summary>
    public int EN_Type { get; set; }
    /// <summary>
    /// 廠商請款Flag<br/>
    /// 0:未請款<br/>
    /// 1:已請款<br/>
    /// </summary>
    public int EN_Verified { get; set; }
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    /// <summary>
    /// A set DeleteDatetime marks a soft-deleted row; the row itself is kept.
    /// </summary>
    public DateTime? DeleteDatetime { get; set; }
}
