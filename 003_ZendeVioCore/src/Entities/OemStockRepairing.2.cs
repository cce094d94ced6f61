using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Repair record for a partner-held unit, like StockRepairing but with an EN_Verified flag because
/// these repair costs are billed to the partner.
/// </summary>
public class OemStockRepairing : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// OemStock PK
    /// </summary>
    public long StockId { get; set; }

    public DateTime RepaireDate { get; set; }
    /// <summary>
    /// 零件清冊
    /// </summary>
    public string? Items { get; set; }
    public string? Staff { get; set; }
    /// <summary>
    /// 狀態介於1-3<br/>
    /// 1:維修中<br/>
    /// 2:維修完成<br/>
    /// 3:不在檢修範圍
    /// </summary>
    public short EN_Status { get; set; }
    /// <summary>
    /// Repair cost as a whole-number amount, kept apart from the event charges.
    /// </summary>
    public int Cost { get; set; }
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
    public DateTime? DeleteDatetime { get; set; }
}
