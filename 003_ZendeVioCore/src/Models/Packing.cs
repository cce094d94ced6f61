/*
 * Defines the read-only shapes for a packing record and the order it ships. PackingItem keeps
 * numeric codes and turns them into enum names on demand, and links up to three order views: a
 * rental order, an OEM order and a sale order. Rental amounts are read through the nested Details
 * object, and the cash-on-delivery label and amount are worked out from those values and two
 * flags. The sale view totals its own detail lines, and the OEM and sale views carry their lines
 * down to the individual stock units.
 */
namespace ZendeVio.Core.Models
{
	public class Packing
	{
		public Packing() { }
		public class Output
		{
			public Output() { }
			public class PackingItem
			{
				public long Id { get; set; }
				public int EN_PackingType { get; set; }
				public long OrderMainId { get; set; }
				public string? PackingNum { get; set; }
				public System.DateTime ScheduleDate { get; set; }
				public System.DateTime? ShippingDate { get; set; }
				public int EN_Status { get; set; }
				/// <summary>
				/// Computed on every read, nothing is stored. Enum.Parse with a numeric string
				/// succeeds even when the number is not a defined member, so an unknown code such
				/// as 99 comes back as the text "99" rather than throwing.
				/// </summary>
				public string StatusString { get { return ((Enums.Packing.Status)System.Enum.Parse(typeof(Enums.Packing.Status), EN_Status.ToString())).ToString(); } }
				public string? Memo { get; set; }

				/// <summary>
				/// None of the three order views is initialised, so each stays null until it is
				/// assigned. Callers must null-check whichever view they read.
				/// </summary>
				public Packing.Output.OrderMainItem OrderObj { get; set; }
				public Packing.Output.OemMainItem OemOrderObj { get; set; }
				public Packing.Output.SaleMainItem SaleOrderObj { get; set; }
			}
			public class OrderMainItem
			{
				public int EN_Type { get; set; }
				/// <summary>
				/// All the *String properties below use the same parse-then-ToString pattern as
				/// StatusString, each against its own enum, and turn an undefined code into its
				/// digits.
				/// </summary>
				public string TypeString { get { return ((Enums.OrderMain.Type)System.Enum.Parse(typeof(Enums.OrderMain.Type), EN_Type.ToString())).ToString(); } }
				public string OrderNum { get; set; }
				public string TenantName { get; set; }
				public string? Email { get; set; }
				public string? TenantMobile { get; set; }
				public string? TenantZipCode { get; set; }
				public string? TenantCounty { get; set; }
				public string? TenantCity { get; set; }
				public string? TenantAddress { get; set; }
				public string? TenantRelation { get; set; }
				public int EN_ShippingMethod { get; set; }
				public string ShippingMethodString { get { return ((Enums.OrderMain.ShippingMethod)System.Enum.Parse(typeof(Enums.OrderMain.ShippingMethod), EN_ShippingMethod.ToString())).ToString(); } }
				public int EN_PayMethod { get; set; }
				public string PayMethodString { get { return ((Enums.OrderMain.PayMethod)System.Enum.Parse(typeof(Enums.OrderMain.PayMethod), EN_PayMethod.ToString())).ToString(); } }
				public int EN_PaymentStatus { get; set; }
				public string PaymentStatusString { get { return ((Enums.OrderMain.PaymentStatus)System.Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString(); } }
				public int EN_RentedFor { get; set; }
				public string RentedForString { get { return ((Enums.OrderMain.RentedFor)System.Enum.Parse(typeof(Enums.OrderMain.RentedFor), EN_RentedFor.ToString())).ToString(); } }
				public int StoreOtherFee { get; set; }
				public int EN_Source { get; set; }
				public string SourceString { get { return ((Enums.OrderMain.Source)System.Enum.Parse(typeof(Enums.OrderMain.Source), EN_Source.ToString())).ToString(); } }

				public long OwnerStoreId { get; set; }
				public string? OwnerStoreName { get; set; }
				public string? OwnerStoreShortName { get; set; }

				/// <summary>
				/// Nullable, unlike the Delivery on SaleMainItem, so a rental order may come
				/// without delivery data.
				/// </summary>
				public Models.Order.DeliveryObj? Delivery { get; set; }
				public bool IsCodConsumableFee { get; set; }
				public bool IsCodFreight { get; set; }

				/// <summary>
				/// Total, ConsumableFee and Freightage read through this object and fall back to 0
				/// when it is null, so a missing detail yields zero amounts instead of an
				/// exception.
				/// </summary>
				public OrderMain.DetailCharge Details { get; set; }

				public decimal Total { get { return Details is not null ? Details.Total : 0; } }

				public int ConsumableFee { get { return Details is not null ? Details.ConsumableFee : 0; } }

				public decimal Freightage { get { return Details is not null ? Details.Freightage : 0; } }

				/// <summary>
				/// A label is added only when a fee is both flagged as cash on delivery and above
				/// zero. For example, IsCodConsumableFee true with ConsumableFee 50, and
				/// IsCodFreight true with Freightage 0, gives "(耗材費)" alone. With no qualifying fee
				/// the result is the empty string.
				/// </summary>
				public string CodInfo { get {
						if(IsCodConsumableFee && ConsumableFee > 0 && IsCodFreight && Freightage > 0)
						{
							return "(耗材費 + 運費)";
						}
						else if(IsCodConsumableFee && ConsumableFee > 0)
						{
							return "(耗材費)";
						}
						else if (IsCodFreight && Freightage > 0)
						{
							return "(運費)";
						}
						else
						{
							return "";
						}
				} }

				/// <summary>
				/// Adds each flagged fee with no greater-than-zero test, so a zero fee adds
				/// nothing. For example, ConsumableFee 50 and Freightage 120 with both flags set
				/// give 170m, and with only IsCodFreight set they give 120m. The int consumable fee
				/// is widened to decimal when it is added.
				/// </summary>
				public decimal CodFee
				{
					get
					{
						decimal CodFee = 0m;
						if (IsCodConsumableFee)
						{
							CodFee += ConsumableFee;
						}
						if (IsCodFreight)
						{
							CodFee += Freightage;
						}

						return CodFee;
					}
				}

				public string? Remark { get; set; }
			}
			public class OemMainItem
			{
				public long OemMarketId { get; set; }

				public string Receiver { get; set; }

				public string Phone { get; set; }

				public string? Mobile { get; set; }

				public Models.Oem.DeliveryObj Delivery { get; set; }

				/// <summary>
				/// Nullable list of OEM lines. Each line may carry the stock units assigned to it.
				/// </summary>
				public List<Packing.Output.OemDetailItem>? List { get; set; }
			}
			public class OemDetailItem
			{
				public long Id { get; set; }
				public long? SeatWidthAttrId { get; set; }
				public string? SeatWidthAttrName { get; set; }
				public string ProductName { get; set; }
				public string ProductCode { get; set; }
				public string CoverImage { get; set; }
				public int Qty { get; set; }

				public List<Packing.Output.OemDetailStock>? Stocks { get; set; }
			}
			public class OemDetailStock
			{
				public long StockId { get; set; }
				public string? PropertyNo { get; set; }
			}
			public class SaleMainItem
			{
				public int EN_PayMethod { get; set; }
				public string PayMethodString { get { return ((Enums.OrderMain.PayMethod)System.Enum.Parse(typeof(Enums.OrderMain.PayMethod), EN_PayMethod.ToString())).ToString(); } }
				public int EN_PaymentStatus { get; set; }
				public string PaymentStatusString { get { return ((Enums.OrderMain.PaymentStatus)System.Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString(); } }

				public System.DateTime? PaymentDatetime { get; set; }

				public Models.Order.DeliveryObj Delivery { get; set; }

				public List<Packing.Output.SaleDetailItem>? List { get; set; }

				/// <summary>
				/// Sums UnitPrice times Qty over the lines in integer arithmetic. For example,
				/// lines of 300×2 and 150×1 give 750. A null or empty list returns 0.
				/// </summary>
				public int TotalPrice
				{
					get
					{
						if (List is not null && List.Count > 0)
						{
							return List.Sum(o => o.UnitPrice * o.Qty);
						}
						else{
							return 0;
						}
					}
				}
			}
			public class SaleDetailItem
			{
				public long Id { get; set; }
				public long? SeatWidthAttrId { get; set; }
				public string? SeatWidthAttrName { get; set; }
				public string ProductName { get; set; }
				public string ProductCode { get; set; }
				public string CoverImage { get; set; }
				public int UnitPrice { get; set; }
				public int Qty { get; set; }

				public List<Packing.Output.SaleDetailStock>? Stocks { get; set; }
			}
			public class SaleDetailStock
			{
				public long StockId { get; set; }
				public string? PropertyNo { get; set; }
			}
		}
	}
}
