/*
 * Holds a stock unit as a list row with optional order links and attached-unit data, plus the
 * input that pairs one status with several per-unit entries.
 */
namespace ZendeVio.Core.Models
{
	public class Stock
	{
		public Stock() { }

		public class ListItem
		{
			public long Id { get; set; }
			public long ProductId { get; set; }
			public string? PropertyNo { get; set; }
			public long? SeatWidthAttrId { get; set; }
			public long? OrderMainId { get; set; }
			public long? OrderDetailId { get; set; }
			/// <summary>
			/// 附屬設備數量 by ProductId, and the ids of the stocks attached to this one
			/// </summary>
			public Dictionary<long, int> AttachedByProductId { get; set; }
			public List<long> AttachedStockIds { get; set; }
		}

		public class Input
		{
			public Input() { }

			public class ConfirmQC
			{
				public short Status { get; set; }
				public List<MaintainStock> List { get; set; }
			}

			public class MaintainStock
			{
				public long StockId { get; set; }
				public int EN_StockType { get; set; }
				public string? Memo { get; set; }
				public bool IsChecked { get; set; }
			}
		}
	}
}
