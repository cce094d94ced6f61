/*
 * Logs one repair of a stock item, keyed by StockId, with the date, parts list, staff, repair
 * status and cost. It matches OemStockRepairing except that it has no EN_Verified billing flag.
 */
using System;

namespace ZendeVio.Core.Entities;

public class StockRepairing : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Stock PK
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
    /// Cost is an int with no range checked here, and Items is free text.
    /// </summary>
    public int Cost { get; set; }
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
