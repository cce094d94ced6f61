namespace ZendeVio.Core.Entities;
public class StoreProductPrice : IBaseEntity
{
    public long Id { get; set; }

    public long StoreId { get; set; }
    public long ProductId { get; set; }
    /// <summary>
    /// All six amount fields are int, so only whole amounts fit; 99.5 cannot be stored.
    /// </summary>
    public int SalePrice { get; set; }
    public int MonthlyCharge { get; set; }
    public int WeeklyCharge { get; set; }
    public int SalePriceCost { get; set; }
    public int MonthlyCost { get; set; }
    public int WeeklyCost { get; set; }

    public long CreatorId { get; set; }
    public DateTime CreateDatetime { get; set; }
    public long? ModifierId { get; set; }
    public DateTime? ModifyDatetime { get; set; }
    public DateTime? DeleteDatetime { get; set; }
}
