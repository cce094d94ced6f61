/*
 * Holds the request and response shapes for stock-unit data. Input carries a single status-entry
 * create, a paged and filtered query, and a list-type selector. Output nests products, then
 * per-width attributes and status groups, then individual units with their attached units. Further
 * rows cover history, maintenance or QC items and available units. Display strings are derived
 * from numeric codes on each read and are never stored.
 */
using static ZendeVio.Core.Enums.User;

namespace ZendeVio.Core.Models
{
	public class StockService
	{
		public StockService() { }

		public class Input
		{
			public Input() { }

			public class Create
			{
				public long StockId { get; set; }
				public short Status { get; set; }
				public string? Memo { get; set; }
				public long? OrderMainId { get; set; }
				public long? OrderDetailId { get; set; }
				public long StoreId { get; set; }
			}

			public class Query
			{
				public int CurrentPage { get; set; }
				public int PageSize { get; set; }
				public long? ParentId { get; set; }
				public long? CategoryId { get; set; }
				public string? Keyword { get; set; }
				public string? PropertyNo { get; set; }
				/// <summary>
				/// Starts as an empty list so the filter is never null by default. Status, by
				/// contrast, is nullable and may be absent.
				/// </summary>
				public List<long> SeatWidthAttrs { get; set; } = new List<long>();
				public List<int>? Status { get; set; }
			}

			
			public class MaintainQcQuery
			{
				public short ListType { get; set; }
			}
		}

		public class Output
		{
			public Output() { }
			public class ListItem
			{
				public long Id { get; set; }
				public int Sort { get; set; }
				public string Name { get; set; }
				public string CoverImage { get; set; }
				public string? ProductCode { get; set; }
				public bool IsWheelchair { get; set; }
				/// <summary>
				/// Reuses ProductAttributes.ListItem, so each width entry computes its own
				/// available quantity from stock and reserved counts.
				/// </summary>
				public List<ProductAttributes.ListItem>? ltSeatWidthAttrs { get; set; }

				public List<StatusItem>? ltStatus { get; set; }


				public int ReservedQty { get; set; }
			}

			public class StatusItem
			{
				public int Status { get; set; }
				public string StatusName { get; set; }
				public int Count { get; set; }

				/// <summary>
				/// Count is a separate settable number. It is not derived from the length of this
				/// list.
				/// </summary>
				public List<StockItem>? Stock { get; set; }
			}

			public class StockItem
			{
				public long Id { get; set; }
				public string PropertyNo { get; set; }
				public long StoreId { get; set; }
				public long? SeatWidthAttrId { get; set; }

				public int RepairingCount { get; set; }
				public int RepairingCost { get; set; }
				public DateTime? ModifyDatetime { get; set; }

				/// <summary>
				/// 同組附屬設備 (set children shipped with this main stock)
				/// </summary>
				public List<AttachedStockItem> AttachedStocks { get; set; }
			}

			public class AttachedStockItem
			{
				public long Id { get; set; }
				public string PropertyNo { get; set; }
				public long ProductId { get; set; }
				public string ProductName { get; set; }
			}

			public class HistoryItem
			{
				public long Id { get; set; }
				public long StockId { get; set; }
				public short Status { get; set; }
				/// <summary>
				/// Casts the stored short straight to Enums.Stock.Status and lets EnumHelper
				/// produce the display text. No parse step is involved.
				/// </summary>
				public string StatusString { get { return Helpers.EnumHelper<Enums.Stock.Status>.GetDisplayValue((Enums.Stock.Status)this.Status); } }
				public long? OrderMainId { get; set; }
				public long? OrderDetailId { get; set; }
				public string? Memo { get; set; }

				public DateTime CreateDatetime { get; set; }

				public string OrderNum { get; set; }
				public string TenantName { get; set; }
				public string TenantMobile { get; set; }

				public long OwnerStoreId { get; set; }
				public string StoreName { get; set; }

				public int EN_RentedFor { get; set; }

				public DateTime? OrderDeleteDatetime { get; set; }
			}

			public class MaintainQcItem
			{
				public int EN_StockType { get; set; }
				/// <summary>
				/// Each string is read against a different enum: stock type, then stock status,
				/// then the event type under Enums.Oem.Stock.
				/// </summary>
				public string StockTypeString { get { return ((Enums.Stock.Type)System.Enum.Parse(typeof(Enums.Stock.Type), EN_StockType.ToString())).ToString(); } }
				public long StockId { get; set; }
				public string PropertyNo { get; set; }
				public short EN_StockStatus { get; set; }
				public string StockStatusString { get { return ((Enums.Stock.Status)System.Enum.Parse(typeof(Enums.Stock.Status), EN_StockStatus.ToString())).ToString(); } }
				public int? EN_LastEventType { get; set; }
				/// <summary>
				/// Returns the empty string when no last event is set. Otherwise the nullable's
				/// ToString yields the number, which is parsed into the event enum.
				/// </summary>
				public string LastEventTypeString { get { return (this.EN_LastEventType.HasValue) ? ((Enums.Oem.Stock.EventType)System.Enum.Parse(typeof(Enums.Oem.Stock.EventType), this.EN_LastEventType.ToString())).ToString() : ""; } }
				public long ProductId { get; set; }
				public string ProductName { get; set; }
				public string? ProductCode { get; set; }
				public string CoverImage { get; set; }
				public long MarketId { get; set; }
				public long? SeatWidthAttrId { get; set; }
				public string? SeatWidthAttrName { get; set; }
				public string? Memo { get; set; }
				public bool IsChecked { get; set; }
			}

			public class AvailableItem
			{
				public long StockId { get; set; }
				public long ProductId { get; set; }
				public string PropertyNo { get; set; }
				public long? SeatWidthAttrId { get; set; }
				public DateTime? ModifyDatetime { get; set; }
			}
		}
	}
}
