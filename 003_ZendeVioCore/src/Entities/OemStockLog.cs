using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// History row of a stock unit's status and the order it was tied to. Status values listed here run
/// 1 to 4.
/// </summary>
public class OemStockLog : IBaseEntity
{
    /// <summary>
    /// EN_Verified defaults to 0, pending review. Both order ids are nullable for entries with no
    /// order.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 庫存ID </summary>
    public long StockId { get; set; }
    /// <summary> 狀態。1正常。2出租中。3維修中。4報廢 </summary>
    public short Status { get; set; }
    /// <summary> 出租單號，對應出租表中的Id </summary>
    public long? OrderMainId { get; set; }
    /// <summary> z租賃訂單明細 </summary>
    public long? OrderDetailId { get; set; }
    /// <summary> 審核。0待審核。1審核通過 </summary>
    public int EN_Verified { get; set; }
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
