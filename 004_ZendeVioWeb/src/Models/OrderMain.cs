/*
 * Order view models for three uses: a list row, a full order item and a list row grouped by type.
 * Each stores enum values as integers and turns them into typed enums or names on read through
 * Enum.Parse. Money figures are not stored but summed on each read from the attached order detail
 * lines. On the full item, cash-on-delivery flags move the consumable fee and freight out of the
 * order total and into a separate cash-on-delivery amount.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using EnumOrderMain = ZendeVio.Core.Enums.OrderMain;

namespace ZendeVio.Web.Models
{
	public class OrderMain
	{
		public OrderMain() { }
		public class ListItem
		{
			public long Id { get; set; }
			public int EN_Type { get; set; }
			public string OrderNum { get; set; }
			public string TenantName { get; set; }
			public string DeliveryReceiver { get; set; }
			public int EN_RentedFor { get; set; }
			/// <summary>
			/// The integer is parsed from its text form. A number with no named member still parses
			/// and comes back as that number, so the matching String property would then show
			/// digits instead of a name. The same holds for every EN_ conversion below.
			/// </summary>
			public EnumOrderMain.RentedFor RentedFor
			{
				get
				{
					return (EnumOrderMain.RentedFor)(Enum.Parse(typeof(EnumOrderMain.RentedFor), EN_RentedFor.ToString()));
				}
			}
			public string RentedForString
			{
				get
				{
					return RentedFor.ToString();
				}
			}
			public int EN_ShippingMethod { get; set; }

			public EnumOrderMain.ShippingMethod ShippingMethod
			{
				get
				{
					return (EnumOrderMain.ShippingMethod)(Enum.Parse(typeof(EnumOrderMain.ShippingMethod), EN_ShippingMethod.ToString()));
				}
			}
			public string ShippingMethodString
			{
				get
				{
					return ShippingMethod.ToString();
				}
			}
			public int EN_Status { get; set; }
			public EnumOrderMain.Status Status
			{
				get
				{
					return (EnumOrderMain.Status)(Enum.Parse(typeof(EnumOrderMain.Status), EN_Status.ToString()));
				}
			}
			public string StatusString
			{
				get
				{
					return Status.ToString();
				}
			}

			public int EN_PaymentStatus { get; set; }
			public int EN_PayMethod { get; set; }
			public DateTime CreateDatetime { get; set; }
			public DetailCharge Details { get; set; }
			public int Contracts { get; set; }
			/// <summary>
			/// Details must be set before this is read. The value comes from DetailCharge.Total,
			/// which counts freight and consumable fee in full.
			/// </summary>
			public decimal Total
			{
				get
				{
					return Details.Total;
				}
			}
		}

		/// <summary>
		/// Sums the charges of list-row detail lines. Each part returns 0 when List is null, so an
		/// order with no lines totals 0.
		/// </summary>
		public class DetailCharge
		{
			public List<OrderDetail.ListItem> List { get; set; }
			public decimal Freightage
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.Freightage);
					}
					return 0;
				}
			}
			/// <summary>
			/// SubTotal, SuppliesTotal and AdditionsTotal are summed as stored on each line and are
			/// not multiplied by Qty.
			/// </summary>
			public int SubTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.SubTotal);
					}
					return 0;
				}
			}
			/// <summary>
			/// The consumable fee is per unit, so it is scaled by quantity. For example, lines of
			/// 50 × 2 and 30 × 1 give 130. Deposit below is scaled the same way.
			/// </summary>
			public int ConsumableFee
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.ConsumableFee * o.Qty);
					}
					return 0;
				}
			}
			public int Deposit
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => (o.Deposit * o.Qty));
					}
					return 0;
				}
			}
			public int SuppliesTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.SuppliesTotal);
					}
					return 0;
				}
			}
			public int AdditionsTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.AdditionsTotal);
					}
					return 0;
				}
			}
			/// <summary>
			/// All six parts are added with no cash-on-delivery exclusion. For example, 1000
			/// subtotal + 100 consumable + 500 deposit + 200 freight + 0 + 0 gives 1800.
			/// </summary>
			public decimal Total
			{
				get
				{
					return SubTotal + ConsumableFee + Deposit + Freightage + SuppliesTotal + AdditionsTotal;
				}
			}
		}

		/// <summary>
		/// The full order view, with tenant contact details, delivery and invoice objects, and
		/// charges drawn from detailed lines.
		/// </summary>
		public class Item
		{
			public long Id { get; set; }
			public int EN_Type { get; set; }
			public string OrderNum { get; set; }
			public string TenantName { get; set; }
			public string Email { get; set; }
			public string TenantMobile { get; set; }
			public string TenantPhone { get; set; }
			public string TenantZipCode { get; set; }
			public string TenantCounty { get; set; }
			public string TenantCity { get; set; }
			public string TenantAddress { get; set; }
			public string TenantRelation { get; set; }
			public int EN_RentedFor { get; set; }
			public string RentedForString
			{
				get
				{
					// Unlike ListItem, this returns only the enum name and exposes no typed value.
					return (Enum.Parse(typeof(EnumOrderMain.RentedFor), EN_RentedFor.ToString())).ToString();
				}
			}
			public int StoreOtherFee { get; set; }
			public int EN_PayMethod { get; set; }
			public string PayMethodString
			{
				get
				{
					return (Enum.Parse(typeof(EnumOrderMain.PayMethod), EN_PayMethod.ToString())).ToString();
				}
			}
			public int EN_ShippingMethod { get; set; }

			public string ShippingMethodString
			{
				get
				{
					return (Enum.Parse(typeof(EnumOrderMain.ShippingMethod), EN_ShippingMethod.ToString())).ToString();
				}
			}
			public int EN_Status { get; set; }
			public string StatusString
			{
				get
				{
					return (Enum.Parse(typeof(EnumOrderMain.Status), EN_Status.ToString())).ToString();
				}
			}

			public int EN_PaymentStatus { get; set; }
			public string PaymentStatusString
			{
				get
				{
					return (Enum.Parse(typeof(EnumOrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString();
				}
			}
			public int EN_Source { get; set; }
			public DateTime CreateDatetime { get; set; }
			public string Remark { get; set; }
			public DetailItemCharge Details { get; set; }
			public Core.Models.Order.DeliveryObj Delivery { get; set; }
			public Core.Models.Order.InvoiceObj Invoice { get; set; }
			public int Contracts { get; set; }
			/// <summary>
			/// Details must be set. DetailItemCharge.Total leaves out the consumable fee or freight
			/// when its own cash-on-delivery flags are on.
			/// </summary>
			public decimal Total
			{
				get
				{
					return Details.Total;
				}
			}
			public int ConsumableFee
			{
				get
				{
					if (Details != null)
					{
						return Details.ConsumableFee;
					}
					return 0;
				}
			}
			public decimal Freightage
			{
				get
				{
					if (Details != null)
					{
						return Details.Freightage;
					}
					return 0;
				}
			}
			/// <summary>
			/// These flags drive CodInfo and CodFee here. DetailItemCharge has its own separate
			/// pair that drives Total, and the two pairs are assigned independently.
			/// </summary>
			public bool IsCodConsumableFee { get; set; }
			public bool IsCodFreight { get; set; }
			/// <summary>
			/// Builds a label for the cash-on-delivery parts, naming a part only if its flag is on
			/// and its amount is above zero. Both parts gives the combined label, one part gives
			/// that part's name, and neither gives an empty string.
			/// </summary>
			public string CodInfo
			{
				get
				{
					if (IsCodConsumableFee && ConsumableFee > 0 && IsCodFreight && Freightage > 0)
					{
						return "(耗材費 + 運費)";
					}
					else if (IsCodConsumableFee && ConsumableFee > 0)
					{
						return "(耗材費)";
					}
					else if (IsCodFreight && Freightage > 0)
					{
						return "(運費)";
					}
					return "";
				}
			}
			/// <summary>
			/// Unlike CodInfo, this adds a flagged part even when it is zero. For example, with
			/// both flags on, a consumable fee of 130 and freight of 200, the result is 330.
			/// </summary>
			public decimal CodFee
			{
				get
				{
					decimal r;
					r = 0;
					if (IsCodConsumableFee)
					{
						r += ConsumableFee;
					}
					if (IsCodFreight)
					{
						r += Freightage;
					}
					return r;
				}
			}
			public long BedFreightTypeId { get; set; }
			/// <summary>
			/// Details must be set. The result becomes false as soon as any detail line's
			/// FreightTypeId equals BedFreightTypeId. A null or empty list allows shipping to a
			/// store.
			/// </summary>
			public bool IsAllowShippingToStore
			{
				get
				{
					bool r = true;
					if (Details.List != null && Details.List.Count > 0 && Details.List.Where(o => o.FreightTypeId == BedFreightTypeId).Count() > 0)
					{
						r = false;
					}
					return r;
				}
			}
		}

		/// <summary>
		/// Sums charges over full detail items in the same way as DetailCharge, except that Total
		/// applies its cash-on-delivery flags.
		/// </summary>
		public class DetailItemCharge
		{
			public List<OrderDetail.Item> List { get; set; }
			public decimal Freightage
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.Freightage);
					}
					return 0;
				}
			}
			public int SubTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.SubTotal);
					}
					return 0;
				}
			}
			public int ConsumableFee
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.ConsumableFee * o.Qty);
					}
					return 0;
				}
			}
			public int Deposit
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => (o.Deposit * o.Qty));
					}
					return 0;
				}
			}
			public int SuppliesTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.SuppliesTotal);
					}
					return 0;
				}
			}
			public int AdditionsTotal
			{
				get
				{
					if (List != null)
					{
						return List.Sum(o => o.AdditionsTotal);
					}
					return 0;
				}
			}
			public bool IsCodConsumableFee { get; set; }
			public bool IsCodFreight { get; set; }
			/// <summary>
			/// The consumable fee and freight are added only when they are not collected on
			/// delivery. For example, subtotal 1000 + deposit 500, with consumable fee 130 and
			/// freight 200 where only IsCodFreight is on, gives 1630.
			/// </summary>
			public decimal Total
			{
				get
				{
					decimal r = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
					if (!IsCodConsumableFee)
					{
						r += ConsumableFee;
					}
					if (!IsCodFreight)
					{
						r += Freightage;
					}
					return r;
				}
			}
		}
		/// <summary>
		/// A list row carrying tenant, payment, shipping and delivery data, plus detail lines whose
		/// start dates set FirstStartDate.
		/// </summary>
		public class ListTypeItem
		{
			public long Id { get; set; }
			public string OrderNum { get; set; }
			public string DeliveryReceiver { get; set; }
			public string TenantName { get; set; }
			public string TenantMobile { get; set; }
			public string TenantRelation { get; set; }
			public int EN_RentedFor { get; set; }
			public EnumOrderMain.RentedFor RentedFor
			{
				get
				{
					return (EnumOrderMain.RentedFor)(Enum.Parse(typeof(EnumOrderMain.RentedFor), EN_RentedFor.ToString()));
				}
			}
			public string RentedForString
			{
				get
				{
					return RentedFor.ToString();
				}
			}
			public int EN_PayMethod { get; set; }
			public EnumOrderMain.PayMethod PayMethod
			{
				get
				{
					return (EnumOrderMain.PayMethod)(Enum.Parse(typeof(EnumOrderMain.PayMethod), EN_PayMethod.ToString()));
				}
			}
			public string PayMethodString
			{
				get
				{
					return PayMethod.ToString();
				}
			}
			public int EN_ShippingMethod { get; set; }
			public EnumOrderMain.ShippingMethod ShippingMethod
			{
				get
				{
					return (EnumOrderMain.ShippingMethod)(Enum.Parse(typeof(EnumOrderMain.ShippingMethod), EN_ShippingMethod.ToString()));
				}
			}
			public string ShippingMethodString
			{
				get
				{
					return ShippingMethod.ToString();
				}
			}
			public Core.Models.Order.DeliveryObj Delivery { get; set; }
			public List<OrderDetail.ListTypeItem> Details { get; set; }
			/// <summary>
			/// Returns the earliest StartDate among lines that have one. If Details is null or no
			/// line has a start date, it returns DateTime.MinValue.
			/// </summary>
			public DateTime FirstStartDate
			{
				get
				{
					if (Details != null && Details.Any(o => o.StartDate != null))
					{
						return Details.Where(o => o.StartDate != null).Min(o => o.StartDate.Value);
					}
					return DateTime.MinValue;
				}
			}
			public bool ShowRenewBtn { get; set; }
			public bool IsShow { get; set; }

		}
	}
}
