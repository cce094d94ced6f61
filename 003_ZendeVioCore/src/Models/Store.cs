/*
 * Holds the store shapes: a single store with its market and cash-on-delivery flags, and a paged
 * stock listing per store. In that listing each product splits its orders both directly and per
 * seat width. Each level derives Qty by summing the StockQty of its own orders, so the product
 * total and the width totals are computed independently. Each order can also list the stock units
 * it holds.
 */
namespace ZendeVio.Core.Models
{
	public class Store
	{
		public Store() { }

		public class Input
		{
			public Input() { }

			public class GetStockList
			{
				public long StoreId { get; set; }
				public int CurrentPage { get; set; }
				public int PageSize { get; set; }
			}
		}

		public class Output
		{
			public Output() { }

			public class GetOne
			{
				public long Id { get; set; }
				public long MarketId { get; set; }
				public string MarketName { get; set; }
				/// <summary>
				/// These flags are short values here, whereas User carries the matching flags as
				/// bool.
				/// </summary>
				public short Is_CodConsumableFee { get; set; }
				public short Is_CodFreight { get; set; }
				public string Name { get; set; }
				public string ShortName { get; set; }
				public string Phone { get; set; }
				public string County { get; set; }
				public string City { get; set; }

				public string ZipCode { get; set; }

				public string Address { get; set; }
			}

			public class StockListItem
			{
				public long ProductId { get; set; }
				public string ProductCode { get; set; }
				public string ProductName { get; set; }
				public string CoverImage { get; set; }
				public short Status { get; set; }

				public List<SeatWidthAttrsItem> ltSeatWidthAttrs { get; set; }

				public List<OrderMainItem>? ltOrders { get; set; }

				/// <summary>
				/// Counts only this product's own ltOrders and ignores ltSeatWidthAttrs. It returns
				/// 0 when the list is null or empty. For example, orders with StockQty 2 and 3 give
				/// 5.
				/// </summary>
				public int Qty
				{
					get
					{
						if(ltOrders is not null && ltOrders.Count > 0)
						{
							return ltOrders.Sum(o => o.StockQty);
						}
						else
						{
							return 0;
						}
					}
				}
			}

			public class OrderMainItem
			{
				public long OrderId { get; set; }
				public string OrderNum { get; set; }
				public string TenantName { get; set; }
				public string TenantMobile { get; set; }
				public int StockQty { get; set; }

				public List<Models.StockService.Output.StockItem>? ltStocks { get; set; }
			}

			public class SeatWidthAttrsItem
			{
				public long Id { get; set; }// 寬度 的 data id
				public int Sort { get; set; }
				public string Name { get; set; } // 寬度

				public List<OrderMainItem>? ltOrders { get; set; }

				/// <summary>
				/// The same summation, limited to the orders filed under this width. For example,
				/// one order with StockQty 4 gives 4, and no orders give 0.
				/// </summary>
				public int Qty
				{
					get
					{
						if (ltOrders is not null && ltOrders.Count > 0)
						{
							return ltOrders.Sum(o => o.StockQty);
						}
						else
						{
							return 0;
						}
					}
				}
			}

			public class StoreWithMarket
			{
				public long StoreId { get; set; }
				public string StoreName { get; set; }
				public string ShortName { get; set; }

				public long MarketId { get; set; }
				public string MarketName { get; set; }

				public short Is_CodConsumableFee { get; set; }
				public short Is_CodFreight { get; set; }
			}

			public class OrderDetailStock
			{
				public long OrderDetailId { get; set; }

				/// <summary>
				/// Nullable, so an order detail may have no stock unit attached.
				/// </summary>
				public Models.Stock.ListItem? stockObj { get; set; }
			}
		}
	}
}
