using System;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Product listed in one partner market. CategoryId and FreightTypeId are bare ids, since this type
/// declares no navigation properties or foreign-key attributes.
/// </summary>
public class OemProductMain : IBaseEntity
{
    /// <summary>
    /// Pictures is a single string kept next to CoverImage. Status is a short: 1 open, 0 closed.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary>
    /// 一般租賃客戶市場id
    /// </summary>
    public long MarketId { get; set; }

    /// <summary> 商品類別id </summary>
    public long CategoryId { get; set; }
    /// <summary> 排序 </summary>
    public int Sort { get; set; }
    /// <summary> 商品名稱 </summary>
    public string Name { get; set; }
    /// <summary> 商編 </summary>
    public string ProductCode { get; set; }
    /// <summary> 型號 </summary>
    public string ModelNo { get; set; }
    /// <summary> 運送方式id </summary>
    public long FreightTypeId { get; set; }
    /// <summary> 封面圖 </summary>
    public string CoverImage { get; set; }
    /// <summary> 產品圖片 </summary>
    public string Pictures { get; set; }

    /// <summary> 狀態 1開啟。0關閉 </summary>
    public short Status { get; set; }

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
