using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Catalog product. Price and cost fields pair up as SalePrice/SalePriceCost,
/// MonthlyCharge/MonthlyCost and WeeklyCharge/WeeklyCost, all ints.
/// </summary>
public class ProductMain : IBaseEntity
{
    /// <summary>
    /// EN_ProductType 0 plain, 1 rental, 2 sale, 3 accessory, 4 consumable. EN_RenewCharged sets
    /// the unit counted on renewal: 0 day, 1 week, 2 month. Deposit and ConsumableFee here are per
    /// product, and OrderDetail keeps its own fields of the same names.
    /// </summary>
    [Key]
    public long Id { get; set; }
    /// <summary> 商品類型。0純商品、1租賃商品、2銷售商品、3周邊商品、4耗材 </summary>
    public int EN_ProductType { get; set; }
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
    /// <summary> 銷售價格 </summary>
    public int SalePrice { get; set; }
    /// <summary> 月租價格 </summary>
    public int MonthlyCharge { get; set; }
    /// <summary> 週租價格 </summary>
    public int WeeklyCharge { get; set; }
    /// <summary> 銷售價格成本 </summary>
    public int SalePriceCost { get; set; }
    /// <summary> 月租價格成本 </summary>
    public int MonthlyCost { get; set; }
    /// <summary> 週租價格成本 </summary>
    public int WeeklyCost { get; set; }
    /// <summary> 回收方式。0磨機。1清潔 </summary>
    public int EN_Recovery { get; set; }
    /// <summary> 需加購。0否、1是 </summary>
    public int EN_RequiredAddition { get; set; }
    /// <summary> 續租計次規格。0天規格、1週規格、2月規格 </summary>
    public int EN_RenewCharged { get; set; }
    /// <summary>押金</summary>
    public int Deposit { get; set; }
    /// <summary>耗材費</summary>
    public int ConsumableFee { get; set; }
    /// <summary> 封面圖 </summary>
    public string CoverImage { get; set; }
    /// <summary> 產品圖片 </summary>
    public string Pictures { get; set; }
    /// <summary> 產品摘要 </summary>
    public string Brief { get; set; }
    /// <summary> 產品介紹 </summary>
    public string Content { get; set; }
    /// <summary> 狀態。1開啟。0關閉 </summary>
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
