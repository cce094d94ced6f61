using System;

namespace ZendeVio.Core.Entities;

/// <summary>
/// Catalogue product, holding the sale, monthly and weekly prices alongside the matching costs.
/// </summary>
public class ProductMain : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    public int EN_ProductType { get; set; }
    /// <summary>
    /// 品項分類PK
    /// </summary>
    public long CategoryId { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// 名稱
    /// </summary>
    public string Name { get; set; } = null!;
    public string? ProductCode { get; set; }
    public string ModelNo { get; set; } = null!;
    /// <summary>
    /// 貨運類型PK
    /// </summary>
    public long FreightTypeId { get; set; }
    /// <summary>
    /// Each price has a cost partner, so margin is price minus cost; for example a MonthlyCharge of
    /// 1500 with a MonthlyCost of 900 gives 600.
    /// </summary>
    public int SalePrice { get; set; }
    /// <summary>
    /// 月租費
    /// </summary>
    public int MonthlyCharge { get; set; }
    public int WeeklyCharge { get; set; }
    public int SalePriceCost { get; set; }
    public int MonthlyCost { get; set; }
    public int WeeklyCost { get; set; }
    public int EN_Recovery { get; set; }
    public int EN_RequiredAddition { get; set; }
    /// <summary>
    /// 續租重新收取
    /// </summary>
    public int EN_RenewCharged { get; set; }
    /// <summary>
    /// 押金
    /// </summary>
    public int Deposit { get; set; }
    /// <summary>
    /// The deposit and consumable fee set here are copied onto each order line at ordering time, so
    /// later changes here leave existing orders as they are.
    /// </summary>
    public int ConsumableFee { get; set; }
    /// <summary>
    /// 主圖片Src
    /// </summary>
    public string? CoverImage { get; set; }
    /// <summary>
    /// 圖片Src [#,...,#]
    /// </summary>
    public string? Pictures { get; set; }
    /// <summary>
    /// 概要
    /// </summary>
    public string? Brief { get; set; }
    /// <summary>
    /// 內容
    /// </summary>
    public string? Content { get; set; }
    /// <summary>
    /// 狀態<br/>
    /// [0:停用][1:啟用]<br/>
    /// </summary>
    public short Status { get; set; }
    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
