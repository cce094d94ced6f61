using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Links a main product to another product. EN_RelationType 0 is a pairing and 1 a bundle.
/// </summary>
public class ProductRelation : IBaseEntity
{
    /// <summary>
    /// BundleQty is how many of ProductId go in one bundle. It has no default, so it reads 0 unless
    /// set.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 主商品ID </summary>
    public long MainProductId { get; set; }
    /// <summary> 商品ID </summary>
    public long ProductId { get; set; }
    /// <summary> 關聯類型。0搭配、1組合 </summary>
    public int EN_RelationType { get; set; }
    ///<summary>
    /// 組合的數量
    ///</summary>
    public int BundleQty { get; set; }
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
