/*
 * Shapes product prices per market. Create sends a market id with a list of long ids in one
 * request. Update sets sale, monthly and weekly prices and their matching costs for one row.
 * ListItem adds product details and turns a stored integer type into the ProductType enum and its
 * name.
 */
using static ZendeVio.Core.Enums.Product;

namespace ZendeVio.Admin.Models
{
    public class MarketProductPrice
    {
        public MarketProductPrice()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Create
            {
                public long MarketId { get; set; }
                /// <summary>
                /// One MarketId applies to every value in List, so a single request covers many
                /// entries.
                /// </summary>
                public List<long> List { get; set; }
            }

            public class Update
            {

                public long Id { get; set; }
                public long MarketId { get; set; }

                public long ProductId { get; set; }

                /// <summary>
                /// Amounts are int, so they hold whole units only, unlike the decimal freight
                /// amounts.
                /// </summary>
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }

                /// <summary>
                /// Each cost field pairs with the charge of the same period above it.
                /// </summary>
                public int SalePriceCost { get; set; }
                public int MonthlyCost { get; set; }
                public int WeeklyCost { get; set; }




            }

            #region ctor

            #endregion
        }

        public class Output
        {
            public Output()
            {

            }
            public class ListItem
            {

                public long Id { get; set; }
                public long MarketId { get; set; }

                public long ProductId { get; set; }

                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }


                public long CategoryId { get; set; }
                public int Sort { get; set; }

                public string ProductCode { get; set; } 
                public string Name { get; set; }       
                public string CoverImage { get; set; }
                


                /// <summary>
                /// Returned alongside the matching charges so a list can show a price and its cost
                /// side by side.
                /// </summary>
                public int SalePriceCost { get; set; }
                public int MonthlyCost { get; set; }
                public int WeeklyCost { get; set; }

                



                /// <summary>
                /// Raw integer as stored; the two properties below derive from it on every read and
                /// are not stored.
                /// </summary>
                public int EN_ProductType { get; set; }
                /// <summary>
                /// Enum.Parse reads the number as a string, so 2 becomes "2" and then the enum
                /// value 2; a number with no named member still parses, it does not throw.
                /// </summary>
                public ProductType ProductType { get => (ProductType)Enum.Parse(typeof(ProductType), EN_ProductType.ToString()); }
                /// <summary>
                /// Gives the member name, for example the name of value 2, or the digits themselves
                /// if no member has that value.
                /// </summary>
                public string ProductTypeString { get => ProductType.ToString(); }

                
            }



        }

    }
}
