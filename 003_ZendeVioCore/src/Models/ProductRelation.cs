/*
 * Describes a product linked to a main product, carrying both price and cost figures for sale,
 * weekly rent and monthly rent. UnitPrice and Cost choose one of these figures from the buy type
 * and period type. PeriodQty asks OrderHelper for a period count from the dates. SubTotal then
 * multiplies these according to the buy type. Every derived value is computed on each read from
 * the settable fields, so changing EN_BuyType, EN_PeriodType or the dates changes all of them at
 * once.
 */
using ZendeVio.Core.Helpers;

namespace ZendeVio.Core.Models
{
	public class ProductRelation
	{
		public ProductRelation() { }
		public class ListItem
		{
			public long Id { get; set; }
			public long MainProductId { get; set; }
			public long ProductId { get; set; }
			public int EN_RelationType { get; set; }
			public int BundleQty { get; set; }
			public int Sort { get; set; }

			public string ProductCode { get; set; }
			public string ProductName { get; set; }
			public string CoverImage { get; set; }
			public int SalePrice { get; set; }
			public int MonthlyCharge { get; set; }
			public int WeeklyCharge { get; set; }
			public int SalePriceCost { get; set; }
			public int MonthlyCost { get; set; }
			public int WeeklyCost { get; set; }
			public int EN_Recovery { get; set; }
			public int EN_RenewCharged { get; set; }
			public int EN_ProductType { get; set; }
			public long CategoryId { get; set; }
			public long? SeatWidthAttrId { get; set; }
			/// <summary>
			/// 購物車中對應的子項 (0 when the cart has none)
			/// </summary>
			public long CartId { get; set; }
			public int BuyQty { get; set; }
			public int AvailableQty { get; set; }

			public int StoreStockQty { get; set; }

			/// <summary>
			/// 庫存類型
			/// </summary>
			public int EN_BuyType { get; set; }

            /// <summary>
            /// 期間類型
            /// </summary>
            public int EN_PeriodType { get; set; }

			/// <summary>
			/// 單位價格
			/// enums.OrderDetail.BuyType.租借_主產品.Value，enums.OrderDetail.BuyType.加租_配件耗材.Value 月租金 或 週租金
			/// enums.OrderDetail.BuyType.加購.Value 購買金額
			/// enums.OrderDetail.BuyType.贈送_耗材.Value，enums.OrderDetail.BuyType.租借_組合品.Value 0
			/// 其他 -1
			/// </summary>
			public int UnitPrice
			{
				get
				{
					// The int code is parsed as text into BuyType. A number not defined in the
					// enum still parses, matches no case and falls through to -1. The two rental
					// types read the weekly or monthly charge depending on EN_PeriodType, the
					// purchase type reads SalePrice, and the gift and bundle types give 0.
					switch((Enums.OrderDetail.BuyType)System.Enum.Parse(typeof(Enums.OrderDetail.BuyType), EN_BuyType.ToString()))
					{
						case Enums.OrderDetail.BuyType.租借_主產品:
						case Enums.OrderDetail.BuyType.加租_配件耗材:
							if(EN_PeriodType == (int)Enums.OrderDetail.PeriodType.週租)
                            {
								return this.WeeklyCharge;
                            }
							else if (EN_PeriodType == (int)Enums.OrderDetail.PeriodType.月租)
							{
								return this.MonthlyCharge;
							}
							else
							{
								// Reached when a rental type has a period type other than weekly
								// or monthly. The break leaves the switch, so the getter returns
								// -1 rather than a price.
								break;
							}
						case Enums.OrderDetail.BuyType.加購:
							return this.SalePrice;
						case Enums.OrderDetail.BuyType.贈送_耗材:
						case Enums.OrderDetail.BuyType.租借_組合品:
							return 0;
					}
					return -1;
				}
			}

			/// <summary>
			/// 單位成本
			/// enums.OrderDetail.BuyType.租借_主產品.Value，enums.OrderDetail.BuyType.加租_配件耗材.Value 月成本 或 週成本
			/// enums.OrderDetail.BuyType.加購.Value 購買成本
			/// enums.OrderDetail.BuyType.贈送_耗材.Value，enums.OrderDetail.BuyType.租借_組合品.Value 0
			/// 其他 -1
			/// </summary>
			public int Cost
			{
				get
				{
					// Mirrors UnitPrice case for case but reads the cost fields: WeeklyCost,
					// MonthlyCost or SalePriceCost. It gives 0 and -1 in exactly the same
					// situations.
					switch ((Enums.OrderDetail.BuyType)System.Enum.Parse(typeof(Enums.OrderDetail.BuyType), EN_BuyType.ToString()))
					{
						case Enums.OrderDetail.BuyType.租借_主產品:
						case Enums.OrderDetail.BuyType.加租_配件耗材:
							if (EN_PeriodType == (int)Enums.OrderDetail.PeriodType.週租)
							{
								return this.WeeklyCost;
							}
							else if (EN_PeriodType == (int)Enums.OrderDetail.PeriodType.月租)
							{
								return this.MonthlyCost;
							}
							else
							{
								break;
							}
						case Enums.OrderDetail.BuyType.加購:
							return this.SalePriceCost;
						case Enums.OrderDetail.BuyType.贈送_耗材:
						case Enums.OrderDetail.BuyType.租借_組合品:
							return 0;
					}
					return -1;
				}
			}
			/// <summary>
			/// 開始時間
			/// </summary>
			public DateTime? StartDate { get; set; }

			/// <summary>
			/// 結束時間
			/// </summary>
			public DateTime? EndDate { get; set; }

			/// <summary>
			/// 期數
			/// 依 EN_PeriodType、StartDate、EndDate 計算
			/// </summary>
			public int PeriodQty
			{
				get
				{
					// The period count comes entirely from OrderHelper.PeriodQty, using the period
					// type and the two nullable dates as they stand.
					return Helpers.OrderHelper.PeriodQty(this.EN_PeriodType, this.StartDate, this.EndDate);
				}
			}

			/// <summary>
			/// 小計金額
			/// enums.OrderDetail.BuyType.加購.Value，enums.OrderDetail.BuyType.租借_主產品.Value = 單位價格 * 期數 * 數量
			/// enums.OrderDetail.BuyType.租借_組合品.Value = 單位價格 * 數量
			/// 其他 0
			/// </summary>
			public int SubTotal
			{
				get
				{
					// For example, a main rental at a monthly charge of 800 with PeriodQty 3 and
					// BuyQty 2 gives 4800. A bundle line is UnitPrice times BuyQty, which is 0
					// because its unit price is 0. The add-on rental type 加租_配件耗材 has a unit
					// price, but it lands in the final branch and contributes 0 here.
					if (this.EN_BuyType == (int)Enums.OrderDetail.BuyType.加購 || this.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_主產品)
					{
						return UnitPrice * PeriodQty * BuyQty;
					}
					else if (this.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_組合品)
					{
						return UnitPrice * BuyQty;
					}
					else
					{
						return 0;
					}
				}
			}

			public List<Models.Stock.ListItem>? Stocks { get; set; }
		}
	}
}
