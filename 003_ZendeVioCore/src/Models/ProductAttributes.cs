
/*
 * Holds one product attribute entry with stock counts and a derived available quantity.
 */
namespace ZendeVio.Core.Models
{
	public class ProductAttributes
	{
		public ProductAttributes() { }
		public class ListItem
		{
			public long Id { get; set; }
			public int Sort { get; set; }
			public string Name { get; set; }

			public List<StockService.Output.StatusItem>? ltStatus { get; set; }

			public int ReservedQty { get; set; }
			public int StockQty { get; set; }

			public int StoreStockQty { get; set; }

			/// <summary>
			/// Stock minus reserved, floored at zero. For example, 10 stocked and 3 reserved give
			/// 7, while 5 stocked and 7 reserved give 0. StoreStockQty plays no part in this.
			/// </summary>
			public int AvailableQty
			{
				get
				{
					int DebitQty = ReservedQty;
					int SumQty = StockQty;

					int Qty = 0;
					if (SumQty > DebitQty)
					{
						Qty = SumQty - DebitQty;
					}

					return Qty;
				}
			}
		}
	}
}
