namespace ZendeVio.Core.Entities;

/// <summary>
/// 市場產品價格表
/// </summary>
public class MarketProductPrice : IBaseEntity
{
    /// <summary>
    /// PK
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 代理商Id
    /// </summary>
    public long MarketId { get; set; }

    /// <summary>
    /// 產品Id
    /// </summary>
    public long ProductId { get; set; }

    /// <summary>
    /// 售價
    /// </summary>
    public int SalePrice { get; set; }
    /// <summary>
    /// 月租價格
    /// </summary>
    public int MonthlyCharge { get; set; }

    /// <summary>
    /// 週租價格
    /// </summary>
    public int WeeklyCharge { get; set; }

    /// <summary>
    /// 售價CostPrice
    /// </summary>
    public int SalePriceCost { get; set; }

    /// <summary>
    /// 月租成本
    /// </summary>
    public int MonthlyCost { get; set; }

    /// <summary>
    /// 週租成本
    /// </summary>
    public int WeeklyCost { get; set; }

    /// <summary>
    /// 新增人
    /// </summary>
    public long CreatorId { get; set; }
    /// <summary>
    /// 新增日期
    /// </summary>
    public DateTime CreateDatetime { get; set; }
    /// <summary>
    /// 修改人
    /// </summary>
    public long? ModifierId { get; set; }

    /// <summary>
    /// 修改日期
    /// </summary>
    public DateTime? ModifyDatetime { get; set; }

    public DateTime? DeleteDatetime { get; set; }
}
