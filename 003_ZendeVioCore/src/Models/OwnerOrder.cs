/*
 * Builds the fee breakdown shown for an owner's orders: ListItem combines a DetailCharge of rental
 * lines with an OtherCharge of extra fees into one total. Every amount is a read-only property
 * recomputed on each access from the item lists, with no cached state, so callers fill the lists
 * and flags before reading. DetailItem prices one rental line plus its renewals. DetailCharge sums
 * those lines and, depending on its IsCod flags, leaves consumables or freight out of Total.
 * ListItem.CodFee sums the amounts its own IsCod flags select.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Models
{
    public class OwnerOrder
    {
        public class ListItem
        {
            public long Id { get; set; }
            public string OrderNum { get; set; }
            public string TenantName { get; set; }
            public string TenantMobile { get; set; }
            public int EN_ShippingMethod { get; set; }
            /// <summary>
            /// Each enum property re-parses its EN_ int on every read with Enum.Parse. A code with
            /// no named member parses to that number, and its String twin then prints digits.
            /// </summary>
            public Enums.OrderMain.ShippingMethod ShippingMethod { get { return (Enums.OrderMain.ShippingMethod)Enum.Parse(typeof(Enums.OrderMain.ShippingMethod), EN_ShippingMethod.ToString()); } }
            public string ShippingMethodString { get { return ShippingMethod.ToString(); } }
            public long OwnerStoreId { get; set; }
            public string OwnerStoreName { get; set; }
            public int EN_Status { get; set; }
            public Enums.OrderMain.Status Status { get { return (Enums.OrderMain.Status)Enum.Parse(typeof(Enums.OrderMain.Status), EN_Status.ToString()); } }
            public string StatusString { get { return Status.ToString(); } }
            public int EN_RentedFor { get; set; }
            public Enums.OrderMain.RentedFor RentedFor { get { return (Enums.OrderMain.RentedFor)Enum.Parse(typeof(Enums.OrderMain.RentedFor), EN_RentedFor.ToString()); } }
            public string RentedForString { get { return RentedFor.ToString(); } }
            public int EN_PayMethod { get; set; }
            public Enums.OrderMain.PayMethod PayMethod { get { return (Enums.OrderMain.PayMethod)Enum.Parse(typeof(Enums.OrderMain.PayMethod), EN_PayMethod.ToString()); } }
            public string PayMethodString { get { return PayMethod.ToString(); } }
            public int EN_PaymentStatus { get; set; }
            public Enums.OrderMain.PaymentStatus PaymentStatus { get { return (Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString()); } }
            public string PaymentStatusString { get { return PaymentStatus.ToString(); } }
            public DateTime CreateDatetime { get; set; }
            public int RenewOrderCount { get; set; }
            public bool IsCodConsumableFee { get; set; }
            public bool IsCodFreight { get; set; }

            public Order.DeliveryObj Delivery { get; set; }
            public DetailCharge Details { get; set; }  // 租賃費用
            public OtherCharge Others { get; set; }  // 其他費用
            /// <summary>
            /// Unlike ConsumableFee and Freightage below, Total reads Details and Others without a
            /// null check, so both must be assigned before it is read. An OtherCharge whose List is
            /// null still contributes 0.
            /// </summary>
            public decimal Total { get { return Details.Total + Others.Total; } }  // 總訂單費用
            /// <summary>
            /// Returns DetailCharge's per-line fee times Qty summed over its lines, or 0 when
            /// Details is unset.
            /// </summary>
            public int ConsumableFee
            {
                get
                {
                    if (Details != null)
                        return Details.ConsumableFee;
                    else
                        return 0;
                }
            }  // 耗材費
            public decimal Freightage
            {
                get
                {
                    if (Details != null)
                        return Details.Freightage;
                    else
                        return 0;
                }
            }  // 運費
            /// <summary>
            /// Adds up the amounts the two IsCod flags select; for example, ConsumableFee 100 and
            /// Freightage 600 with only IsCodFreight set give 600. This equals what Details.Total
            /// leaves out only if these flags match the separate flags on Details.
            /// </summary>
            public decimal CodFee
            {
                get
                {
                    decimal freight = 0;
                    if (IsCodConsumableFee)
                        freight += ConsumableFee;
                    if (IsCodFreight)
                        freight += Freightage;

                    return freight;
                }
            }

            public List<Stock.ListItem> ltStocks { get; set; }
            /// <summary>
            /// Joins each stock's PropertyNo with commas in list order. An empty list yields an
            /// empty string, and ltStocks must be non-null.
            /// </summary>
            public string StockPropertyNos { get { return string.Join(",", ltStocks.Select(o => o.PropertyNo).ToList()); } }
        }

        /// <summary>
        /// Sums a list of DetailItem lines, with each aggregate returning 0 when List is null.
        /// Freightage, FloorFee, SubTotal, SuppliesTotal and AdditionsTotal include renewals
        /// through the item properties. ConsumableFee and Deposit use only each line's own fee
        /// times its Qty.
        /// </summary>
        public class DetailCharge  // 租賃費用
        {
            public List<DetailItem> List { get; set; }
            public decimal Freightage
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.Freightage);  // 運費
                    else
                        return 0;
                }
            }
            /// <summary>
            /// FloorFee is already part of Freightage, so adding both would count floor fees twice.
            /// </summary>
            public decimal FloorFee
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.FloorFee);
                    else
                        return 0;
                }
            }  // 上下樓梯人力費
            public int SubTotal
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.SubTotal);  // 租金總額
                    else
                        return 0;
                }
            }
            public int ConsumableFee
            {
                get
                {
                    // Example: two lines with fee 50 × Qty 2 and 30 × Qty 1 give 130.
                    if (List != null)
                        return List.Sum(o => o.ConsumableFee * o.Qty);  // 耗材費
                    else
                        return 0;
                }
            }
            public int Deposit
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.Deposit * o.Qty);  // 押金
                    else
                        return 0;
                }
            }
            public int SuppliesTotal
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.SuppliesTotal);  // 備配品租金總額
                    else
                        return 0;
                }
            }
            public int AdditionsTotal
            {
                get
                {
                    if (List != null)
                        return List.Sum(o => o.AdditionsTotal);  // 加購商品總額
                    else
                        return 0;
                }
            }
            public bool IsCodConsumableFee { get; set; }
            public bool IsCodFreight { get; set; }
            public decimal Total
            {
                get
                {
                    // Example: SubTotal 4000, Deposit 1000, SuppliesTotal 300 and AdditionsTotal
                    // 200 give 5500. With IsCodFreight set and IsCodConsumableFee clear, a
                    // ConsumableFee of 100 is added and a Freightage of 600 is left out, so Total
                    // is 5600.
                    decimal totalAmount = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
                    if (!IsCodConsumableFee)
                        totalAmount += ConsumableFee;
                    if (!IsCodFreight)
                        totalAmount += Freightage;

                    return totalAmount;
                }
            }  // 流程考量，耗材與運費以現金收取（不包含在訂單總金額）
        }
        /// <summary>
        /// One rental line, whose renewals are further DetailItem objects in ltRenews. The totals
        /// here walk exactly one level of them, so a renewal's own ltRenews is never read.
        /// </summary>
        public class DetailItem
        {
            public string ProductCode { get; set; }
            public string CoverImage { get; set; }
            public int EN_PeriodType { get; set; }
            public int UnitPrice { get; set; }
            public int Qty { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public DateTime? FinalEndDate { get; set; }
            public string RentalPeriod
            {
                get
                {
                    // The start shows as MM/dd when it falls in the current calendar year and as
                    // yy/MM/dd otherwise. A null StartDate leaves just " ~ ".
                    string s = StartDate?.ToString("MM/dd") + " ~ ";
                    if (StartDate?.Year != DateTime.Now.Year) s = StartDate?.ToString("yy/MM/dd") + " ~ ";

                    // On a match with Enums.OrderDetail.PermanentEndDate, the end shows as 未定
                    // instead of a date.
                    if (FinalEndDate == Enums.OrderDetail.PermanentEndDate) return s + "未定";

                    // The end gets a two-digit year only when its year differs from the start's. A
                    // null FinalEndDate appends nothing.
                    if (FinalEndDate?.Year != StartDate?.Year)
                        return s + FinalEndDate?.ToString("yy/MM/dd");
                    else
                        return s + FinalEndDate?.ToString("MM/dd");
                }
            }
            /// <summary>
            /// Counts the period from StartDate to EndDate via OrderHelper.PeriodQty, not from
            /// FinalEndDate.
            /// </summary>
            public int PeriodQty { get { return OrderHelper.PeriodQty(this.EN_PeriodType, this.StartDate, this.EndDate); } }  // （項目）天數/月數
            public int ConsumableFee { get; set; }  // 耗材費
            public int Deposit { get; set; }  // 押金
            public decimal DeliveryFreightage { get; set; }  // 租賃 - 送貨運費
            public decimal TakebackFreightage { get; set; }  // 租賃 - 取回運費
            public decimal DeliveryFloorFee { get; set; }  // 租賃 - 送貨上樓費
            public decimal TakebackFloorFee { get; set; }  // 租賃 - 取回下樓費
            public decimal Freightage // 運費
            {
                get
                {
                    // Adds both floor fees as well as both freight legs, first for this line and
                    // then for each renewal.
                    decimal totalAmount = DeliveryFreightage + TakebackFreightage + DeliveryFloorFee + TakebackFloorFee;

                    if (ltRenews != null && ltRenews.Count > 0)
                        totalAmount += ltRenews.Sum(o => o.DeliveryFreightage + o.TakebackFreightage + o.DeliveryFloorFee + o.TakebackFloorFee);  // 續租運費

                    return totalAmount;
                }
            }
            public decimal FloorFee  // 上下樓費
            {
                get
                {
                    decimal totalAmount = DeliveryFloorFee + TakebackFloorFee;

                    if (ltRenews != null && ltRenews.Count > 0)
                        totalAmount += ltRenews.Sum(o => o.DeliveryFloorFee + o.TakebackFloorFee);  // 續租上下樓費

                    return totalAmount;
                }
            }
            public int EN_Status { get; set; }
            public Enums.OrderDetail.Status Status { get { return (Enums.OrderDetail.Status)Enum.Parse(typeof(Enums.OrderDetail.Status), EN_Status.ToString()); } }
            public string StatusString { get { return Status.ToString(); } }

            public List<OrderDetail.SubDetail> ltGifts { get; set; }
            public List<OrderDetail.SubDetail> ltBundles { get; set; }      // 贈品、配件（ProductType不拘）
            public List<OrderDetail.SubDetail> ltSupplies { get; set; }  // 其餘備配品（ProductType != 'p'）
            public List<OrderDetail.SubDetail> ltAdditions { get; set; }  // 加購商品
            public List<DetailItem> ltRenews { get; set; }  // 續租

            public int SubTotal  // 本金額
            {
                get
                {
                    // Example: UnitPrice 500, PeriodQty 3 and Qty 2 give 3000. One renewal at 500
                    // × 1 × 2 adds 1000, for 4000. Each renewal uses its own PeriodQty from its
                    // own dates.
                    int totalAmount = UnitPrice * PeriodQty * Qty;  // 本租賃項目租金小計

                    if (ltRenews != null && ltRenews.Count > 0)
                        totalAmount += ltRenews.Sum(o => o.UnitPrice * o.PeriodQty * o.Qty);  // 續租租金小計

                    return totalAmount;
                }
            }
            /// <summary>
            /// Supplies in both loops are priced with the PeriodQty of the item or renewal they
            /// are listed under.
            /// </summary>
            public int SuppliesTotal  // 備配品總金額
            {
                get
                {
                    int totalAmount = 0;

                    // Each supply costs unit price times period count times quantity; for example,
                    // 20 × 3 × 2 = 120.
                    if (ltSupplies != null && ltSupplies.Count > 0)
                        totalAmount = ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);  // 備配品租金小計

                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var obj in ltRenews)
                        {
                            if (obj.ltSupplies != null && obj.ltSupplies.Count > 0)
                                totalAmount += obj.ltSupplies.Sum(o => o.UnitPrice * obj.PeriodQty * o.Qty);  // 備配品租金小計
                        }
                    }

                    return totalAmount;
                }
            }
            public int AdditionsTotal  // 加購總金額
            {
                get
                {
                    int totalAmount = 0;

                    // Additions are charged once, as unit price times quantity, with no period
                    // multiplier, unlike supplies.
                    if (ltAdditions != null && ltAdditions.Count > 0)
                        totalAmount = ltAdditions.Sum(o => o.UnitPrice * o.Qty);  // 加購租金小計

                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var obj in ltRenews)
                        {
                            if (obj.ltAdditions != null && obj.ltAdditions.Count > 0)
                                totalAmount += obj.ltAdditions.Sum(o => o.UnitPrice * o.Qty);  // 加購租金小計
                        }
                    }

                    return totalAmount;
                }
            }
            /// <summary>
            /// The line total adds consumable fee and deposit per unit of Qty. Unlike
            /// DetailCharge.Total, it always includes them and never includes freight. Renewals'
            /// consumable fees and deposits, and ltGifts and ltBundles, are not priced here.
            /// </summary>
            public int Total { get { return SubTotal + ConsumableFee * Qty + Deposit * Qty + SuppliesTotal + AdditionsTotal; } }
        }

        public class OtherCharge
        {
            public List<OtherItem> List { get; set; }  // 維修及其他客訴費用
            public decimal Total  // 費用小計
            {
                get
                {
                    // Every listed fee counts regardless of its Type, and the result is 0 when
                    // List is null.
                    if (List != null)
                        return List.Sum(o => o.Fee);  // 費用小計
                    else
                        return 0;
                }
            }
        }
        /// <summary>
        /// A slimmer counterpart to OrderOther.OtherItem, carrying only the fee and its parsed
        /// type.
        /// </summary>
        public class OtherItem
        {
            public decimal Fee { get; set; }
            public int EN_Type { get; set; }
            public Enums.OrderOther.Type Type { get { return (Enums.OrderOther.Type)Enum.Parse(typeof(Enums.OrderOther.Type), EN_Type.ToString()); } }
        }
    }
}
