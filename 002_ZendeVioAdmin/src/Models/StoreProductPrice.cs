/*
 * Models the per-store product price list. Create takes a store and a list of ids, and Update
 * edits one price row. The output row joins the prices with the product's code, name, category,
 * sort and type. Prices and costs are whole integers in separate sale, monthly and weekly pairs.
 */
using static ZendeVio.Core.Enums.Product;

namespace ZendeVio.Admin.Models
{
    public class StoreProductPrice
    {
        public class Input
        {
            public class Create
            {
                public long StoreId { get; set; }
                /// <summary>
                /// List has no default, so it stays null when not set, while an empty list carries
                /// no ids.
                /// </summary>
                public List<long> List { get; set; }
            }

            public class Update
            {
                public long Id { get; set; }
                public long StoreId { get; set; }
                public long ProductId { get; set; }
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }
                public int SalePriceCost { get; set; }
                public int MonthlyCost { get; set; }
                public int WeeklyCost { get; set; }
            }
        }

        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public long StoreId { get; set; }
                public long ProductId { get; set; }
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }
                public int SalePriceCost { get; set; }
                public int MonthlyCost { get; set; }
                public int WeeklyCost { get; set; }
                public long CategoryId { get; set; }
                public int Sort { get; set; }
                public string ProductCode { get; set; }
                public string Name { get; set; }
                public string? CoverImage { get; set; }
                public int EN_ProductType { get; set; }
                /// <summary>
                /// ProductType is parsed from the integer's text on each read, so an undefined code
                /// still converts and ProductTypeString then shows the number.
                /// </summary>
                public ProductType ProductType => (ProductType)Enum.Parse(typeof(ProductType), EN_ProductType.ToString());
                public string? ProductTypeString => ProductType.ToString();
            }
        }
    }
}
