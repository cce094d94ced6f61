/*
 * Holds plain data shapes, grouped under Oem by feature, that move orders, detail lines and
 * per-unit stock rows, packing and recycle records, pending stock, billing reports, invoices and
 * past delivery addresses between callers and the admin code. Nesting follows ownership: an order
 * main carries detail lines, each detail line carries stock rows, and a detail's Qty is just the
 * count of its stock rows. Input, CreateObj, UpdateObj and Query classes are what callers send;
 * Output, Item and ResultItem classes are what comes back. Only read-only properties hold logic:
 * they turn stored integer codes into enum names or display text, and the invoice classes derive
 * tax-exclusive prices, 5% tax and rounded totals from received amounts.
 */
namespace ZendeVio.Admin.Models
{
	using ZendeVio.Core.Enums;
	using ZendeVio.Core.Helpers;
	using ZendeVio.Core.Models;
	using Newtonsoft.Json;
	using System.Collections.Generic;
	using Enums = ZendeVio.Core.Enums;
	using Helpers = ZendeVio.Core.Helpers;
	using Models = ZendeVio.Core.Models;

	/// <summary>
	/// Oem only groups the nested classes; it has no members of its own, and each nested class is
	/// created and used on its own.
	/// </summary>
	public class Oem
	{
		public Oem() { }

		/// <summary>
		/// Lookup tree for a market: each Market lists its categories and freight types, and
		/// Category and FreightType point back to it through MarketId.
		/// </summary>
		public class MarketAndCategory
        {
			public MarketAndCategory() { }

			public class Market
            {
				public long Id { get; set; }
				public string Name { get; set; }
				public List<Category> ltCategory { get; set; }
				public List<FreightType> ltFreightType { get; set; }
			}

			public class Category
            {
				public long Id { get; set; }
				/// <summary>
				/// ParentId is nullable so a category can have no parent, and ltChild holds nested
				/// categories, so the category list can form a tree of any depth.
				/// </summary>
				public long? ParentId { get; set; }
				public string Name { get; set; }
				public long MarketId { get; set; }
				public List<Category> ltChild { get; set; }
			}

			public class FreightType
            {
				public long Id { get; set; }
				public string Name { get; set; }
				public long MarketId { get; set; }
			}
        }

		/// <summary>
		/// 運費項目
		/// </summary>
		public class FreightItem
		{
			/// <summary>
			/// One row ties a freight type to an area with its charge; FreightObj below has the
			/// same fields plus ModelNo.
			/// </summary>
			public long TypeId { get; set; }
			public string TypeName { get; set; }
			public decimal Freightage { get; set; }
			public long AreaId { get; set; }
			public string AreaName { get; set; }
			public string Zip { get; set; }
		}

		/// <summary>
		/// 訂單(primary)
		/// </summary>
		public class OrderMain
        {
			public OrderMain() { }

			public class Input
            {
				public Input() { }
				
				/// <summary>
				/// Create
				/// </summary>
				public class CreateObj
                {
					/// <summary>
					/// The create shape has no Id; UpdateObj repeats the same fields and adds Id to
					/// name the order being changed.
					/// </summary>
					public long OemMarketId { get; set; }
					public DateTime ShippingDate { get; set; }
					public string Receiver { get; set; }
					public string Mobile { get; set; }
					/// <summary>
					/// Memo is the only optional text; Receiver and Mobile are non-nullable
					/// strings.
					/// </summary>
					public string? Memo { get; set; }
					public Models.Oem.DeliveryObj Delivery { get; set; }

					/// <summary>
					/// Each detail line names a product, an optional seat width attribute and the
					/// stock units chosen for it.
					/// </summary>
					public List<OrderDetail.Input.CreateObj> Details { get; set; }
                }

				/// <summary>
				/// Update
				/// </summary>
				public class UpdateObj
				{
					public long Id { get; set; }
					public long OemMarketId { get; set; }
					public DateTime ShippingDate { get; set; }
					public string Receiver { get; set; }
					public string Mobile { get; set; }
					public string? Memo { get; set; }
					public Models.Oem.DeliveryObj Delivery { get; set; }

					/// <summary>
					/// Update reuses the create shape for detail lines, so lines are given by
					/// product and stock only, with no detail Id of their own.
					/// </summary>
					public List<OrderDetail.Input.CreateObj> Details { get; set; }
				}

				public class Query
				{
					/// <summary>
					/// CurrentPage and PageSize page the result; the other fields filter it.
					/// </summary>
					public int CurrentPage { get; set; }
					public int PageSize { get; set; }
					public long MarketId { get; set; }
					public long? ParentId { get; set; }
					public long? CategoryId { get; set; }
					public string? Keyword { get; set; }
					public List<Models.Product.StockItem> Stocks { get; set; }

					/// <summary>
					/// Starts as an empty list, so the filter can be read without a null check when
					/// a caller leaves it out.
					/// </summary>
					public List<long> SeatWidthAttrs { get; set; } = new List<long>();
				}

				public class AddProductObj
                {
					public long OrderId { get; set; }

					/// <summary>
					/// Products come in the product list item shape and are added to the order
					/// named by OrderId.
					/// </summary>
					public List<OemProductMain.Output.ListItem> Products { get; set; }
				}

				/// <summary>
				/// Bundles an order header in MainObj form with its detail items, each of which
				/// carries its own FreightTypeId and Freightage.
				/// </summary>
				public class HandleFreight
                {
					public MainObj MainObj { get; set; }
					public List<OrderDetail.Output.Item> ltDetails { get; set; }
				}

				public class MainObj
				{
					public long Id { get; set; }
					public long OemMarketId { get; set; }
					/// <summary>
					/// ShippingDate is text here, while the create, update and output shapes use
					/// DateTime.
					/// </summary>
					public string ShippingDate { get; set; }
					public string Receiver { get; set; }
					public string Mobile { get; set; }
					/// <summary>
					/// Freightage sits on the header here, next to the per-line Freightage on each
					/// detail item.
					/// </summary>
					public decimal Freightage { get; set; }
					public string Memo { get; set; }
					public Models.Oem.DeliveryObj Delivery { get; set; }
				}
			}

			public class Output
            {
				public Output() { }

				public class Item
                {
					public long Id { get; set; }
					public long OemMarketId { get; set; }
					public DateTime ShippingDate { get; set; }
					public string Receiver { get; set; }
					public string Mobile { get; set; }
					public decimal Freightage { get; set; }
					public string Memo { get; set; }
					/// <summary>
					/// Create fields are non-nullable and Modify fields nullable, so an order with
					/// no recorded change has null ModifyDatetime and ModifierName.
					/// </summary>
					public DateTime CreateDatetime { get; set; }
					public DateTime? ModifyDatetime { get; set; }
					public string CreatorName { get; set; }
					public string? ModifierName { get; set; }
					public Models.Oem.DeliveryObj Delivery { get; set; }

					public List<OrderDetail.Output.Item> Details { get; set; }
                }
			}
		}

		/// <summary>
		/// 訂單品項
		/// </summary>
		public class OrderDetail
        {
			public OrderDetail() { }

			public class Input
            {
				public Input() { }

				/// <summary>
				/// Create
				/// </summary>
				public class CreateObj
				{
					public long ProductId { get; set; }

					/// <summary>
					/// Nullable, so a line can name a product without a seat width attribute.
					/// </summary>
					public long? SeatWidthAttrId { get; set; }

					/// <summary>
					/// One entry per physical unit, each named by StockId and PropertyNo.
					/// </summary>
					public List<OrderDetailStock.Input.CreateObj> Stocks { get; set; }
				}
            }

			public class Output
            {
				public Output() { }

				public class Item
                {
					public long Id { get; set; }
					public long OrderId { get; set; }
					public long ProductId { get; set; }
					public long? SeatWidthAttrId { get; set; }
					public string? SeatWidthAttrName { get; set; }
					public string ProductName { get; set; }
					public string ProductCode { get; set; }
					public string CoverImage { get; set; }
					public long FreightTypeId { get; set; }
					public decimal Freightage { get; set; }

					public List<OrderDetailStock.Output.Item> Stocks { get; set; }

					/// <summary>
					/// Qty is not stored; it counts Stocks, so a line with three stock rows reports
					/// 3, and reading it needs Stocks to be set.
					/// </summary>
					public int Qty { get => Stocks.Count; }
                }
            }
		}

		/// <summary>
		/// 訂單品項庫存數
		/// </summary>
		public class OrderDetailStock
        {
			public OrderDetailStock() { }

			public class Input
            {
				public Input() { }

				/// <summary>
				/// Create
				/// </summary>
				public class CreateObj
				{
					/// <summary>
					/// Names one stock unit both by its StockId and by its PropertyNo text.
					/// </summary>
					public long StockId { get; set; }
					public string PropertyNo { get; set; }
				}
			}

			public class Output
            {
				public Output() { }

				public class Item
                {
					public long Id { get; set; }
					public long OrderDetailId { get; set; }
					public long StockId { get; set; }
					public string PropertyNo { get; set; }
					public long ProductId { get; set; }
					public long? SeatWidthAttrId { get; set; }
					/// <summary>
					/// Status is a raw short; nothing in this class maps it to an enum.
					/// </summary>
					public short Status { get; set; }
					public bool ckd { get; set; }
				}
            }
		}

		public class FreightObj
        {
			public long TypeId { get; set; }
			public string TypeName { get; set; }
			
			/** formate: number **/
			public decimal Freightage { get; set; }
			
			public long AreaId { get; set; }
			public string AreaName { get; set; }
			public string ModelNo { get; set; }
			public string Zip { get; set; }
		}

		public class Packing
        {
			public Packing() { }


			public class MainObj
            {
				public long Id { get; set; }
				public int EN_Type { get; set; }
				/// <summary>
				/// Parses the text of EN_Type on every read; Enum.Parse accepts a numeric string
				/// even when no member has that value, and ToString then gives back the digits
				/// instead of a name.
				/// </summary>
				public Enums.Packing.Type Type { get => (Enums.Packing.Type)Enum.Parse(typeof(Enums.Packing.Type), EN_Type.ToString()); }
				/// <summary>
				/// Depends on Type, so it changes whenever EN_Type changes.
				/// </summary>
				public string TypeString { get => Type.ToString(); }
				public long OrderMainId { get; set; }
				public string PackingNum { get; set; }
				public DateTime ScheduleDate { get; set; }
				public DateTime? QcDate { get; set; }
				public DateTime? ShippingDate { get; set; }
				public string? Receipts { get; set; }
				public DateTime? ReceivedDate { get; set; }
				public int EN_Status { get; set; }
				/// <summary>
				/// Same conversion as Type, applied to EN_Status.
				/// </summary>
				public Enums.Packing.Status Status { get => (Enums.Packing.Status)Enum.Parse(typeof(Enums.Packing.Status), EN_Status.ToString()); }
				public string? StatusString { get => Status.ToString(); }
				/// <summary>
				/// Is_CarryBed is an int, not a bool, so callers compare it with a number.
				/// </summary>
				public int Is_CarryBed { get; set; }
				public string Memo { get; set; }
				public DateTime CreateDatetime { get; set; }
				public DateTime? ModifyDatetime { get; set; }
				public string CreatorName { get; set; }
				public string? ModifierName { get; set; }
			}
        }

		public class Recycle
        {
			public Recycle() { }

			/// <summary>
			/// A recycle request: the detail lines and their stock rows to take back, with the
			/// apply date.
			/// </summary>
			public class CreateObj
            {
				public long Id { get; set; }
				public DateTime ApplyDate { get; set; }

				public List<OrderDetailItem> Details { get; set; }
            }
			
			public class OrderDetailItem
            {
				public long Id { get; set; }
				public long ProductId { get; set; }
				public long? SeatWidthAttrId { get; set; }

				public List<StockItem> Stocks { get; set; }
			}

			public class StockItem
            {
				public long Id { get; set; }
				public long StockId { get; set; }
				public string PropertyNo { get; set; }
				public bool ckd { get; set; }
			}

			/// <summary>
			/// Update adds Memo and Delivery and uses RecycleDetailItem, which carries both its own
			/// Id and the OrderDetailId it came from.
			/// </summary>
			public class UpdateObj
            {
				public long Id { get; set; }
				public DateTime ApplyDate { get; set; }
				public string? Memo { get; set; }
				public Models.Oem.DeliveryObj Delivery { get; set; }

				public List<RecycleDetailItem> Details { get; set; }
            }

			public class RecycleDetailItem
            {
				public long Id { get; set; }
				public long OrderDetailId { get; set; }
				public long ProductId { get; set; }
				public long? SeatWidthAttrId { get; set; }

				public List<StockItem> Stocks { get; set; }
            }

			/// <summary>
			/// Inputs for a recycle freight lookup: market, zip code and the products involved.
			/// </summary>
			public class RecycleFreightage
            {
				public long MarketId { get; set; }
				public string ZipCode { get; set; }
				public List<long> ProductIds { get; set; }
			}

			public class RecycleItem
            {
				public long Id { get; set; }
				public int EN_RecycleType { get; set; }
				public long OrderMainId { get; set; }
				public string RecycleNum { get; set; }
				public DateTime ApplyDate { get; set; }
				public DateTime? ScheduleDate { get; set; }
				public int EN_Status { get; set; }
				/// <summary>
				/// Parses EN_Status into the recycle status enum and returns its name; an undefined
				/// number comes back as digits.
				/// </summary>
				public string StatusString { get => ((Enums.Recycle.Status)Enum.Parse(typeof(Enums.Recycle.Status), EN_Status.ToString())).ToString(); }
				public decimal Freightage { get; set; }
				public string? Memo { get; set; }
				public DateTime CreateDatetime { get; set; }
				public DateTime? ModifyDatetime { get; set; }
				public string CreatorName { get; set; }
				public string? ModifierName { get; set; }
				public Models.Oem.DeliveryObj Delivery { get; set; }
				public long OemMarketId { get; set; }

				public List<ZendeVio.Admin.Models.Recycle.Output.OemDetailItem> Details { get; set; }
				/// <summary>
				/// Null Details gives false; otherwise true only when no stock in any detail has
				/// EN_Status other than 400. Example: stocks with statuses 400 and 400 give true,
				/// 400 and 200 give false, and an empty Details list gives true.
				/// </summary>
				public bool IsAllowModify { get => Details == null ? false : Details.Any(o => o.Stocks.Any(o => o.EN_Status != 400)) == false ? true : false; }
            }
        }
		
		/// <summary>
		/// 待處理輔具庫存
		/// </summary>
		public class PendingStock
        {
			public PendingStock() { }

			/// <summary>
			/// Filters pending stock by market and pages the result.
			/// </summary>
			public class Query
            {
				public long MarketId { get; set; }

				public int CurrentPage { get; set; }
				public int PageSize { get; set; }
			}

			public class ResultItem
            {
				public long StockId { get; set; }
				public string PropertyNo { get; set; }
				public short EN_StockStatus { get; set; }
				/// <summary>
				/// Casts the short code to the stock status enum and asks the shared enum helper
				/// for its display value, not the bare member name.
				/// </summary>
				public string StockStatusString { get => Helpers.EnumHelper<Enums.Stock.Status>.GetDisplayValue((Enums.Stock.Status)EN_StockStatus); }
				public int? EN_LastEventType { get; set; }
				/// <summary>
				/// A null EN_LastEventType gives an empty string instead of being parsed.
				/// </summary>
				public string LastEventTypeString { get => (EN_LastEventType != null) ? ((Enums.Oem.Stock.EventType)Enum.Parse(typeof(Enums.Oem.Stock.EventType), EN_LastEventType.ToString())).ToString() : ""; }
				public string EventLogMemo { get; set; }
				public long ProductId { get; set; }
				public string ProductName { get; set; }
				public string? ProductCode { get; set; }
				public string? CoverImage { get; set; }
				public long MarketId { get; set; }
				public long? SeatWidthAttrId { get; set; }
				public string? SeatWidthAttrName { get; set; }
				/// <summary>
				/// The last-recycle and last-event fields are nullable, for stock with no such
				/// record.
				/// </summary>
				public long? LastRecycleId { get; set; }
				public DateTime? LastRecycleReceivedDate { get; set; }
				public DateTime? LastEventDatetime { get; set; }

			}
		}

		/// <summary>
		/// Report
		/// </summary>
		public class Report
        {
			public Report() { }

			/// <summary>
			/// 帳務明細
			/// </summary>
			public class OemBill
            {
				public OemBill() { }

				/// <summary>
				/// Bill query by market, date range and a Verified filter.
				/// </summary>
				public class Query
                {
					public long MarketId { get; set; }

					public DateTime StartDate { get; set; }
					public DateTime EndDate { get; set; }
					public int Verified { get; set; }
                }

				public class ResultItem
                {
					/// <summary>
					/// 花費類型(租、送、收、費)
					/// </summary>
					public Enums.Oem.ChargeType ChargeType { get; set; }
					/// <summary>
					/// The enum member name of ChargeType, read fresh on each access.
					/// </summary>
					public string? ChargeTypeString { get => ChargeType.ToString(); }
					public bool IsCancel { get; set; }
					/// <summary>
					/// ChargeTypeId and ChargeTypeNum name the source record of the given charge
					/// type.
					/// </summary>
					public long ChargeTypeId { get; set; }
					public string ChargeTypeNum { get; set; }
					public long OrderMainId { get; set; }
					public long MarketId { get; set; }
					/// <summary>
					/// 預計出貨日期
					/// </summary>
					public DateTime ScheduleDate { get; set; }
					/// <summary>
					/// 事件日期
					/// </summary>
					public DateTime EventDate { get; set; }
					public string Receiver { get; set; }
					public string? ZipCode { get; set; }
					/// <summary>
					/// 租借，送貨到府，到府收貨，發生費用
					/// </summary>
					public long FreightTypeId { get; set; }
					public string FreightTypeName { get; set; }
					
					/// <summary>
					/// 送貨區域ＩＤ，到府取貨區域ＩＤ
					/// </summary>
					public long FreightAreaId { get; set; }
					public string FreightAreaName { get; set; }
					
					public string? FreightModelNo { get; set; }

					public string? ModelNo { get; set; }
					public string ChargeName { get; set; }
					public decimal Charge { get; set; }
					public int Qty { get; set; }
					/// <summary>
					/// Derived, not stored: Charge 350 with Qty 2 gives SubTotal 700.
					/// </summary>
					public decimal SubTotal { get => Charge * Qty; }
					/// <summary>
					/// (未請款0、待請款100、已請款200、重複請款300)
					/// </summary>
					public int EN_Verified { get; set; }
					public string? Memo { get; set; }

					/// <summary>
					/// Nullable; filled for rows that have stock units attached.
					/// </summary>
					public List<StockItem>? Stocks { get; set; }

					/// <summary>
					/// for collection's fields
					/// </summary>
					public string? PropertyNo { get; set; }
					/// <summary>
					/// for collection's fields
					/// </summary>
					public string? ProductName { get; set; }
					/// <summary>
					/// for collection's fields
					/// </summary>
					public string? ProductCode { get; set; }
					/// <summary>
					/// 請款前檢查
					/// </summary>
					public bool IsChecked { get; set; }
				}

				/// <summary>
				/// One stock unit tied to a bill row, keyed by the event log entry that produced it
				/// and by its order detail.
				/// </summary>
				public class StockItem
                {
					public long EventLogId { get; set; }
					public long StockId { get; set; }
					public long ProductId { get; set; }
					public string? PropertyNo { get; set; }
					public long? SeatWidthAttrId { get; set; }
					public long OrderDetailId { get; set; }
				}

				public class RepairItem
                {
					public long Id { get; set; }
					public long StockId { get; set; }
					public DateTime RepaireDate { get; set; }
					public string Items { get; set; }
					public string Staff { get; set; }
					public short EN_RepairingStatus { get; set; }
					/// <summary>
					/// Parses EN_RepairingStatus into the repairing status enum and returns its
					/// name.
					/// </summary>
					public string RepairingStatusString { get => ((Enums.Stock.RepairingStatus)Enum.Parse(typeof(Enums.Stock.RepairingStatus), EN_RepairingStatus.ToString())).ToString(); }
					/// <summary>
					/// Cost is an int, while bill amounts in ResultItem are decimal.
					/// </summary>
					public int Cost { get; set; }
					
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public int EN_Verified { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string Memo { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public long ProductId { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public long? SeatWidthAttrId { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string SeatWidthAttrName { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string CoverImage { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string PropertyNo { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public short EN_StockStatus { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string StockStatusString { get => Helpers.EnumHelper<Enums.Stock.Status>.GetDisplayValue((Enums.Stock.Status)EN_StockStatus); }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public DateTime StockInDatetime { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string ProductCode { get; set; }
					/// <summary>
					/// for CollectionItem's fields
					/// </summary>
					public string ProductName { get; set; }
				}

				/// <summary>
				/// Update請款狀態
				/// </summary>
				public class UpdateVerified
                {
					/// <summary>
					/// Charge type code as a short plus ChargeTypeId, the same pair of values a
					/// ResultItem carries.
					/// </summary>
					public short ChargeType { get; set; }
					public long ChargeTypeId { get; set; }
				}
			}

			/// <summary>
			/// An invoice whose totals are all computed from its items.
			/// </summary>
			public class InvoiceObj
            {
				public string ApplyDate { get; set; }
				public Export.InvoiceBuyer Buyer { get; set; }
				public List<InvoiceItem> List { get; set; }

				/// <summary>
				/// A null or empty List gives 0; otherwise each item's Subtotal, already a whole
				/// number, is summed and rounded to a whole number.
				/// </summary>
				public decimal Subtotal { get => (List != null && List.Count > 0) ? Math.Round(List.Sum(o => o.Subtotal)) : 0; }
				public decimal TotalTax { get => (List != null && List.Count > 0) ? Math.Round(List.Sum(o => o.TotalTax)) : 0; }
				/// <summary>
				/// TotalAmt is the two rounded totals added, so it always equals their sum.
				/// </summary>
				public decimal TotalAmt { get => Subtotal + TotalTax; }
            }

			public class InvoiceItem
            {
				public Enums.Oem.ChargeType ChargeType { get; set; }
				public string ChargeTypeString { get => ChargeType.ToString(); }
				public string ProductCode { get; set; }
				public string ModelNo { get; set; }
				public string ChargeName { get; set; }
				/// <summary>
				/// Defaults to ProductCode; 清消 uses ChargeName, 出貨 and 收回 wrap ProductCode in a
				/// freight label, and 維修 builds a label from the enum name, giving 輔具維修費. Any other
				/// charge type keeps ProductCode.
				/// </summary>
				public string ProductName
				{
					get
					{
						var r = ProductCode;

						switch (ChargeType)
						{
							case Enums.Oem.ChargeType.清消:
								r = ChargeName.ToString();
								break;

							case Enums.Oem.ChargeType.出貨:
								r = "送貨到府運費(" + ProductCode + ")";
								break;

							case Enums.Oem.ChargeType.收回:
								r = "到府收貨運費(" + ProductCode + ")";
								break;

							case Enums.Oem.ChargeType.維修:
								r = "輔具" + ChargeTypeString + "費";
								break;
						}

						return r;
					}
				}
				public int Qty { get; set; }
				/// <summary>
				/// ReceivedAmt includes tax; UnitPrice and Tax split it at a 5% rate, each rounded
				/// to 4 decimals with midpoint away from zero.
				/// </summary>
				public decimal ReceivedAmt { get; set; }
				/// <summary>
				/// 銷售單價 = 實收金額 / 1.05
				/// </summary>
				public decimal UnitPrice { get => Math.Round(ReceivedAmt / 1.05M, 4, MidpointRounding.AwayFromZero); }
				/// <summary>
				/// 營業稅金 = 銷售金額 / 1.05 * 5%
				/// </summary>
				public decimal Tax { get => Math.Round((ReceivedAmt / 1.05M) * 0.05M, 4, MidpointRounding.AwayFromZero); }
				/// <summary>
				/// 銷售金額= 銷售單價 * 數量
				/// </summary> 
				public decimal Subtotal { get => Math.Round(UnitPrice * Qty, MidpointRounding.AwayFromZero); }
				/// <summary>
				/// Example: ReceivedAmt 100, Qty 1 gives UnitPrice 95.2381 and Tax 4.7619, so
				/// Subtotal rounds to 95 and TotalTax to 5, adding back to 100.
				/// </summary>
				public decimal TotalTax { get => Math.Round(Tax * Qty, MidpointRounding.AwayFromZero); }
			}

			public class StockEvent
            {
				public StockEvent() { }

				/// <summary>
				/// All filters but MarketId and paging are nullable; EventType takes several raw
				/// event type codes at once.
				/// </summary>
				public class Query
                {
					public long MarketId { get; set; }
					public DateTime? StartDate { get; set; }
					public DateTime? EndDate { get; set; }
					public string? PropertyNo { get; set; }
					public List<int>? EventType { get; set; }
					public int CurrentPage { get; set; }
					public int PageSize { get; set; }
                }

				public class ResultItem
				{
					public long StockId { get; set; }
					public DateTime EventDate { get; set; }
					public int EN_Type { get; set; }
					/// <summary>
					/// Parses EN_Type into the stock event type enum and returns its name.
					/// </summary>
					public string TypeString { get => ((Enums.Oem.Stock.EventType)Enum.Parse(typeof(Enums.Oem.Stock.EventType), EN_Type.ToString())).ToString(); }
					public string? LogMemo { get; set; }
					public long ProductId { get; set; }
					public string ProductName { get; set; }
					public string? ProductCode { get; set; }
					public string? CoverImage { get; set; }
					public long MarketId { get; set; }
					public string? PropertyNo { get; set; }
					public long? SeatWidthAttrId { get; set; }
					public string? SeatWidthAttrName { get; set; }
				}
			}
        }

		public class OrderAddress
        {
			public OrderAddress() { }

			/// <summary>
			/// Searches past delivery addresses of one market by an optional keyword, paged.
			/// </summary>
			public class Query
            {
				public long OemMarketId { get; set; }
				public string? Keyword { get; set; }
				public int CurrentPage { get; set; }
				public int PageSize { get; set; }
			}

			public class ResultItem
            {
				public string Receiver { get; set; }
				public string Mobile { get; set; }
				public string ZipCode { get; set; }
				public string County { get; set; }
				public string City { get; set; }
				public string Address { get; set; }
				/// <summary>
				/// CreateDatetime records when the address was used on an order.
				/// </summary>
				public DateTime CreateDatetime { get; set; }
			}
        }
	}
}
