using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Status history of one stock unit, with one row per change, using the same codes as Stock.Status.
/// </summary>
public class StockLog : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    public long StockId { get; set; }
    /// <summary>
    /// 狀態<br/>
    /// 0: 10.倉儲中<br/>
    /// 1: 15.調貨中<br/>
    /// 2: 18.待提取<br/>
    /// 3: 19.租賃中<br/>
    /// 4: 22.送修中<br/>
    /// 5: 23.維修完成<br/>
    /// 6: 26.銷售<br/>
    /// 7: 29.備品外出<br/>
    /// 8: 98.報廢<br/>
    /// 9: 99.遺失<br/>
    /// 10: 20.後補件<br/>
    /// 11: 60.歸還中<br/>
    /// 12: 30.備品未點收<br/>
    /// 13: 35.維修取件完成<br/>
    /// 14: 95.建立中<br/>
    /// 15: 97.刪除<br/>
    /// </summary>
    public short Status { get; set; }
    /// <summary>
    /// The order keys record which order caused the change, and stay null when no order did.
    /// </summary>
    public long? OrderMainId { get; set; }
    public long? OrderDetailId { get; set; }
    public string? Memo { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
