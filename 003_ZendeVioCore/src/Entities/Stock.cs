using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// One physical stock unit of a product, with its current status and, while it is out, the order it
/// belongs to.
/// </summary>
public class Stock : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// ProductMain PK
    /// </summary>
    public long ProductId { get; set; }
    /// <summary>
    /// 財產編號
    /// </summary>
    public string? PropertyNo { get; set; }
    /// <summary>
    /// 手把寬度屬性Id
    /// </summary>
    public long? SeatWidthAttrId { get; set; }
    /// <summary>
    /// 圖片Src
    /// </summary>
    public string CoverImage { get; set; } = null!;
    /// <summary>
    /// 出貨單號
    /// </summary>
    public string AblNo { get; set; } = null!;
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
    /// Store PK
    /// </summary>
    public long StoreId { get; set; }
    /// <summary>
    /// OrderMain PK
    /// </summary>
    public long? OrderMainId { get; set; }
    /// <summary>
    /// OrderDetail PK
    /// </summary>
    public long? OrderDetailId { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
    /// <summary>
    /// Remark is nullable; it may sit after the audit fields.
    /// </summary>
    public string? Remark { get; set; }
}
