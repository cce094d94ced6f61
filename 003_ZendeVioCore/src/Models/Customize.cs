/*
 * Custom pricing models, each scoped by optional MarketId and StoreId values, for product prices
 * and costs, freight per type and area, and per-floor fees.
 */
using MimeKit;

namespace ZendeVio.Core.Models;

public class Customize
{
    public class ProductPrice
    {
        /// <summary>
        /// Both scope ids are nullable, so a row can carry neither, either or both of them.
        /// </summary>
        public long? MarketId { get; set; }
        public long? StoreId { get; set; }
        public long ProductId { get; set; }

        /// <summary>
        /// Prices and costs are whole ints, while Freight and FloorFee amounts use decimal.
        /// </summary>
        public int SalePrice { get; set; }
        public int MonthlyCharge { get; set; }
        public int WeeklyCharge { get; set; }

        public int SalePriceCost { get; set; }
        public int MonthlyCost { get; set; }
        public int WeeklyCost { get; set; }
    }

    public class Freight
    {
        public long? MarketId { get; set; }
        public long? StoreId { get; set; }
        public long TypeId { get; set; }
        public long AreaId { get; set; }
        public decimal Freightage { get; set; }
    }

    /// <summary>
    /// Floor fee per floor; StoreId or MarketId is set when that scope's fee replaced the default.
    /// </summary>
    public class FloorFee
    {
        public long? MarketId { get; set; }
        public long? StoreId { get; set; }
        public int Floor { get; set; }
        public decimal Fee { get; set; }
    }
}
