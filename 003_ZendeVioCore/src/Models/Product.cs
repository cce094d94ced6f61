
/*
 * Holds the product shapes used for paged queries, list rows, seat-width attribute groups and a
 * full single-product view. Stock units appear at several levels as StockItem lists: on the query,
 * on each list row and under each width attribute, which lets available units be grouped by width.
 * The detail view instead carries ProductAttributes.ListItem entries, which compute their own
 * available quantity.
 */
namespace ZendeVio.Core.Models
{
	public class Product
	{
		public Product() { }
		public class Query
		{
			public int CurrentPage { get; set; }
			public int PageSize { get; set; }
			public long? ParentId { get; set; }
			public long? CategoryId { get; set; }
			public string? Keyword { get; set; }
			/// <summary>
			/// Starts as an empty list, so a query that names no width filters still has a non-null
			/// collection to iterate.
			/// </summary>
			public List<long> SeatWidthAttrs { get; set; } = new List<long>();
			public List<StockItem>? Stocks { get; set; }
		}
		public class ListItem
		{
			public long Id { get; set; }
			public long CategoryId { get; set; }
			public int Sort { get; set; }
			public string Name { get; set; }
			public string ProductCode { get; set; }
			public string? ModelNo { get; set; }
			public long FreightTypeId { get; set; }
			public string CoverImage { get; set; }
			public short Status { get; set; }

			public int SalePrice { get; set; }
			public int AvailableQty { get; set; }
			public List<StockItem>? Stocks { get; set; }

			/// <summary>
			/// Per-width breakdown of the row. Each entry has its own AvailableQty and stock list,
			/// separate from the row-level AvailableQty and Stocks.
			/// </summary>
			public List<AttributesItem>? SeatWidthAttrs { get; set; }
		}

		public class AttributesItem
		{
			public long Id { get; set; } // 寬度 的 data id
			public string Name { get; set; } // 寬度
			public int AvailableQty { get; set; }
			public List<StockItem>? Stocks { get; set; }
		}
		public class StockItem
		{
			public long StockId { get; set; }
			public long ProductId { get; set; }
			public string PropertyNo { get; set; }
			public long? SeatWidthAttrId { get; set; }
			public long OrderDetailId { get; set; }
		}

		public class Item
		{
			public long Id { get; set; }
			public long ParentCategoryId { get; set; }
			public long CategoryId { get; set; }
			public int Sort { get; set; }
			public string Name { get; set; }
			public string ProductCode { get; set; }
			public string? ModelNo { get; set; }
			public long FreightTypeId { get; set; }
			public string CoverImage { get; set; }
			public List<string>? Pictures { get; set; }
			public short Status { get; set; }
			public DateTime CreateDatetime { get; set; }
			public DateTime? ModifyDatetime { get; set; }
			public string CreatorName { get; set; }
			public string ModifierName { get; set; }

			/// <summary>
			/// Each element derives AvailableQty from its StockQty and ReservedQty, so the detail
			/// view gets per-width availability without a separate total.
			/// </summary>
			public List<Models.ProductAttributes.ListItem>? ltSeatWidthAttrs { get; set; }
		}
	}
}
