/*
 * Renewal order models in which Main aggregates its Detail lines into renewal charges and date
 * windows. Each Detail works out its own renewal subtotal and supplies subtotal from unit price,
 * quantity and a period count from OrderHelper, but only when EN_RenewStatus is 100. Main sums
 * those per-line values and adds the take-back freight unless freight is cash on delivery. Main
 * also derives its renew and recycle flags from the line status codes. On both levels, returns
 * stay allowed until three days after the rental end date.
 */
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.ProductRelation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace ZendeVio.Web.Models
{
    public class RenewOrder
    {
        public class Main
        {
            public long Id { get; set; }
            public int EN_RentedFor { get; set; }
            public int EN_ShippingMethod { get; set; }
            public int EN_PayMethod { get; set; }
            /// <summary>
            /// 訂單備註
            /// </summary>
            public string Remark { get; set; }
            /// <summary>
            /// 出貨資訊
            /// </summary>
            public DeliveryObj Delivery { get; set; }
            /// <summary>
            /// 發票資訊
            /// </summary>
            public InvoiceObj Invoice { get; set; }

            public List<Detail> Details { get; set; }

            /// <summary>
            /// 運費
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    // A null Details list gives zero freight, and an empty list also sums to zero.
                    if (Details != null)
                    {
                        // Only each line's RenewTakebackFreightage is summed; DeliveryFreightage
                        // is not included.
                        return Details.Sum(o => o.RenewTakebackFreightage);
                    }
                    return 0;
                }
            }
            /// <summary>
            /// 租賃小計
            /// </summary>
            public int SubTotal
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Sum(o => o.RenewSubTotal);
                    }
                    return 0;
                }
            }
            /// <summary>
            /// 耗材加價商品小計
            /// </summary>
            public int SuppliesTotal
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Sum(o => o.RenewSuppliesTotal);
                    }
                    return 0;
                }
            }
            public bool IsCodConsumableFee { get; set; }
            /// <summary>
            /// When this is set, Total leaves out Freightage. For example, SubTotal 3000,
            /// SuppliesTotal 300 and Freightage 150 give a Total of 3450, or 3300 with
            /// IsCodFreight.
            /// </summary>
            public bool IsCodFreight { get; set; }
            /// <summary>
            /// 續租費
            /// </summary>
            public decimal Total { get { decimal c = SubTotal + SuppliesTotal; if (!IsCodFreight) { c += Freightage; } return c; } }
            public DateTime? LastlyEndDate { get; set; }
            public DateTime? ApplyDate { get; set; }
            /// <summary>
            /// True as soon as any detail has EN_RenewStatus 200; a null list gives false.
            /// </summary>
            public bool IsRecycle
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Any(o => o.EN_RenewStatus == 200);
                    }
                    return false;
                }
            }
            /// <summary>
            /// Same test as IsRecycle but for status 100, which is also the status that makes a
            /// Detail produce renewal amounts.
            /// </summary>
            public bool IsRenew
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Any(o => o.EN_RenewStatus == 100);
                    }
                    return false;
                }
            }
            public bool IsAllowReturn
            {
                get
                {
                    // MaxValue stands for "no end date" and makes the property true.
                    DateTime enddate = DateTime.MaxValue;
                    if (Details != null && Details.Count > 0)
                    {
                        // Only details with a StartDate count, and the latest EndDate among them
                        // is taken; MaxValue is kept when no such detail has an EndDate.
                        enddate = Details.Where(o => o.StartDate.HasValue).Max(o => o.EndDate) ?? DateTime.MaxValue;
                    }

                    // The MaxValue test runs first, so AddDays is never called on MaxValue, which
                    // would throw. Otherwise, if the latest end date is the 10th, returning stays
                    // allowed through the 13th and stops on the 14th.
                    return enddate == DateTime.MaxValue || enddate.AddDays(3) >= DateTime.Today;
                }
            }

            /// <summary>
            /// Uses the same end-date rule as IsAllowReturn, so this is the last day on which that
            /// property is still true.
            /// </summary>
            public DateTime LastestReturnDate
            {
                get
                {
                    DateTime enddate = DateTime.MaxValue;
                    if (Details != null && Details.Count > 0)
                    {
                        enddate = Details.Where(o => o.StartDate.HasValue).Max(o => o.EndDate) ?? DateTime.MaxValue;
                    }
                    // With no dated details the window never closes, so MaxValue is returned
                    // as is.
                    return enddate == DateTime.MaxValue ? enddate : enddate.AddDays(3);
                }
            }
        }

        /// <summary>
        /// One renewal line, whose renewal amounts depend on EN_RenewStatus being 100 and on the
        /// renewal dates. Unlike Main, its return window uses this line's EndDate alone, whether or
        /// not StartDate is set.
        /// </summary>
        public class Detail
        {
            public long Id { get; set; }
            public long OrderId { get; set; }
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public string CoverImage { get; set; }
            public long FreightTypeId { get; set; }
            /// <summary>
            /// 單價
            /// </summary>
            public int UnitPrice { get; set; }
            /// <summary>
            /// 採購成本
            /// </summary>
            public int Cost { get; set; }
            /// <summary>
            /// 數量
            /// </summary>
            public int Qty { get; set; }
            /// <summary>
            /// 租期類型
            /// </summary>
            public int EN_PeriodType { get; set; }
            public PeriodType PeriodType
            {
                get
                {
                    // Any numeric text parses, so an undefined EN_PeriodType gives an unnamed
                    // PeriodType whose text is the number.
                    return (PeriodType)Enum.Parse(typeof(PeriodType), EN_PeriodType.ToString());
                }
            }
            public string PeriodTypeString
            {
                get
                {
                    return PeriodType.ToString();
                }
            }

            public decimal DeliveryFreightage { get; set; }
            public decimal TakebackFreightage { get; set; }
            /// <summary>
            /// 租賃日期(起)
            /// </summary>
            public DateTime? StartDate { get; set; }
            /// <summary>
            /// 租賃日期(迄)
            /// </summary>
            public DateTime? EndDate { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string SeatWidthAttrName { get; set; }
            /// <summary>
            /// 關聯贈品
            /// </summary>
            public List<Order.RelationItem> ltGifts { get; set; }
            /// <summary>
            /// 關聯商品組合
            /// </summary>
            public List<Order.RelationItem> ltBundles { get; set; }
            /// <summary>
            /// 關聯耗材
            /// </summary>
            public List<Order.RelationItem> ltSupplies { get; set; }

            /// <summary>
            /// Compared against 100 and 200 here and by Main's IsRenew and IsRecycle.
            /// </summary>
            public int EN_RenewStatus { get; set; }
            public DateTime? RenewStartDate { get; set; }
            public DateTime? RenewEndDate { get; set; }
            public int RenewDays
            {
                get
                {
                    // Zero unless the line is renewing and has a renewal end date; RenewStartDate
                    // must then be set too, because .Value on a null date throws.
                    if (EN_RenewStatus == 100)
                    {
                        if (RenewEndDate.HasValue)
                        {
                            return OrderHelper.Days(RenewStartDate.Value, RenewEndDate.Value);
                        }
                    }
                    return 0;
                }
            }
            public int RenewPeriodQty
            {
                get
                {
                    // Computed for every status: OrderHelper.PeriodQty turns the period type and
                    // renewal dates into a period count, which the subtotals below multiply by.
                    return OrderHelper.PeriodQty(EN_PeriodType, RenewStartDate, RenewEndDate);
                }
            }
            public int RenewSubTotal
            {
                get
                {
                    if (EN_RenewStatus == 100)
                    {
                        // For example, a unit price of 500, 3 periods and Qty 2 give 3000.
                        return UnitPrice * RenewPeriodQty * Qty;
                    }
                    return 0;
                }
            }
            public int RenewSuppliesTotal
            {
                get
                {
                    if (EN_RenewStatus == 100 && ltSupplies != null && ltSupplies.Count > 0)
                    {
                        // Each supply is priced with this line's period count but its own
                        // quantity: unit price 100, 3 periods and Qty 1 add 300.
                        return ltSupplies.Sum(o => o.UnitPrice * RenewPeriodQty * o.Qty);
                    }
                    return 0;
                }
            }
            public int RenewTotal
            {
                get
                {
                    if (EN_RenewStatus == 100)
                    {
                        return RenewSubTotal + RenewSuppliesTotal;
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Summed by Main.Freightage into the renewal's freight charge.
            /// </summary>
            public decimal RenewTakebackFreightage { get; set; }
            public int EN_Status { get; set; }
            /// <summary>
            /// 是否可異常回報
            /// </summary>
            public bool IsAllowReturn { get { return !EndDate.HasValue || EndDate.Value.AddDays(3) >= DateTime.Today; } }
            /// <summary>
            /// 最晚啟動異常回報日
            /// </summary>
            public DateTime LastestReturnDate { get { return EndDate.HasValue ? EndDate.Value.AddDays(3) : DateTime.MaxValue; } }
        }
    }
}
