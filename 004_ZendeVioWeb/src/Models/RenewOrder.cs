/*
 * Models a renewal of rental order lines. Main holds the order-level choices and aggregates, and
 * each Detail holds one line's product, rental period, renewal status and renewal fees. Main's
 * money properties recompute on every read by summing its Details, and each Detail computes
 * renewal amounts only when EN_RenewStatus is 100. Return eligibility on both levels compares an
 * end date plus ReturnGraceDays with today's date. A null Details list makes every Main aggregate
 * zero or false.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Web.Models
{
    public class RenewOrder
    {
        /// <summary>
        /// 最遲幾天要還寶物(租約到期後 [特別數字] 天可還物件)
        /// </summary>
        public const int ReturnGraceDays = 3;
        public class Main
        {
            public long Id { get; set; }
            public int EN_RentedFor { get; set; }
            public int EN_ShippingMethod { get; set; }
            public int EN_PayMethod { get; set; }
            public string Remark { get; set; }
            public Core.Models.Order.DeliveryObj Delivery { get; set; }
            public Core.Models.Order.InvoiceObj Invoice { get; set; }
            /// <summary>
            /// Each detail adds its takeback freightage plus its takeback floor fee, so FloorFee
            /// below is already inside this sum and adding both counts floor fees twice. Example:
            /// 300 freight and 100 floor fee give Freightage 400 and FloorFee 100.
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Sum(o => o.RenewTakebackFreightage + o.RenewTakebackFloorFee);
                    }
                    return decimal.Zero;
                }
            }
            public decimal FloorFee
            {
                get
                {
                    if (Details != null)
                    {
                        return Details.Sum(o => o.RenewTakebackFloorFee);
                    }
                    return decimal.Zero;
                }
            }
            /// <summary>
            /// Details that are not renewed add 0, because RenewSubTotal is 0 unless their status
            /// is 100.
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
            public bool IsCodFreight { get; set; }
            /// <summary>
            /// SubTotal and SuppliesTotal are added as ints before the decimal cast, and freight is
            /// added only when IsCodFreight is false. Example: 1000 subtotal, 200 supplies and 400
            /// freight give 1600, or 1200 when IsCodFreight is true. IsCodConsumableFee does not
            /// enter Total.
            /// </summary>
            public decimal Total
            {
                get
                {
                    decimal total = (decimal)(SubTotal + SuppliesTotal);
                    if (!IsCodFreight)
                    {
                        total += this.Freightage;
                    }
                    return total;
                }
            }
            public List<Detail> Details { get; set; }
            public DateTime? LastlyEndDate { get; set; }
            public DateTime? ApplyDate { get; set; }

            /// <summary>
            /// IsRecycle and IsRenew test different status codes across all details, so both can be
            /// true for one order.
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

            /// <summary>
            /// Looks only at details with a StartDate and an EndDate. Returns null when no detail
            /// has both.
            /// </summary>
            private DateTime? MaxEndDate()
            {
                if (Details == null || Details.Count == 0) return null;

                // Details lacking a StartDate are skipped even if they have an EndDate, so a line
                // with only an end date never affects the order-level return checks.
                var dates = Details.Where(o=>o.StartDate !=null && o.EndDate != null).Select(o => o.EndDate.Value).ToList();
                if (dates.Count == 0)
                {
                    return null;
                }
                else
                {
                    return dates.Max();
                }
            }

            /// <summary>
            /// 可否還寶物
            /// </summary>
            public bool IsAllowReturn
            {
                get
                {
                    // Uses the latest end date across details: an end date of day D allows returns
                    // through D plus 3 days. DateTime.Today has no time part, so an end date with
                    // a time of day still passes on its last grace day.
                    var date = MaxEndDate();
                    if (date != null)
                    {
                        var dateLimit = date.Value.AddDays(RenewOrder.ReturnGraceDays);
                        return dateLimit >= DateTime.Today;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            /// <summary>
            /// 最晚可還寶物的日期(租約到期後 【N】 天可還物件)
            /// </summary>
            public DateTime LastestReturnDate
            {
                get
                {
                    var date = MaxEndDate();
                    if (date != null)
                    {
                        return date.Value.AddDays(RenewOrder.ReturnGraceDays);
                    }
                    else
                    {
                        // When no detail has both dates, this returns DateTime.MaxValue while
                        // IsAllowReturn is false for the same order.
                        return DateTime.MaxValue;
                    }
                }
            }
        }

        public class Detail
        {
            public long Id { get; set; }
            public long OrderId { get; set; }
            public long ProductId { get; set; }

            public string ProductName { get; set; }
            public string CoverImage { get; set; }
            public long FreightTypeId { get; set; }
            public int UnitPrice { get; set; }
            public int Cost { get; set; }
            public int Qty { get; set; }
            public int EN_PeriodType { get; set; }
            /// <summary>
            /// Enum.Parse on the integer's text converts any value, even one with no named member.
            /// </summary>
            public Core.Enums.OrderDetail.PeriodType PeriodType { get { return (Core.Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), EN_PeriodType.ToString()); } }
            public string PeriodTypeString { get { return this.PeriodType.ToString(); } }
            public decimal DeliveryFreightage { get; set; }
            public decimal TakebackFreightage { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// An EndDate equal to Core's PermanentEndDate prints the start date followed by " ~
            /// 未定"; otherwise both dates print as yyyy-MM-dd, and a null StartDate or EndDate
            /// leaves that side blank.
            /// </summary>
            public string RentalPeriod { get { return (EndDate == Core.Enums.OrderDetail.PermanentEndDate ? StartDate?.ToString("yyyy-MM-dd") + " ~ 未定" : StartDate?.ToString("yyyy-MM-dd") + " ~ " + EndDate?.ToString("yyyy-MM-dd")); } }

            public long? SeatWidthAttrId { get; set; }
            public string SeatWidthAttrName { get; set; }

            public List<Core.Models.OrderDetail.DetailStock> Stocks { get; set; }
            public List<AttachedItem> AttachedItems { get; set; }
            public List<Order.RelationItem> ltGifts { get; set; }
            public List<Order.RelationItem> ltBundles { get; set; }
            public List<Order.RelationItem> ltSupplies { get; set; }

            public int EN_RenewStatus { get; set; }
            public DateTime? RenewStartDate { get; set; }
            public DateTime? RenewEndDate { get; set; }
            public int RenewDays
            {
                get
                {
                    // Counts days only for status 100 with a RenewEndDate; RenewStartDate must
                    // then be set too, because its Value is read unchecked and a null would throw
                    // InvalidOperationException.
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
                    // Computed for every status by OrderHelper.PeriodQty; the totals below apply
                    // the status-100 check themselves.
                    return OrderHelper.PeriodQty(this.EN_PeriodType, this.RenewStartDate, this.RenewEndDate);
                }
            }
            public int RenewSubTotal
            {
                get
                {
                    if (EN_RenewStatus == 100)
                    {
                        // Example: unit price 500, 2 periods and quantity 3 give 3000.
                        return UnitPrice * RenewPeriodQty * Qty;
                    }
                    return 0;
                }
            }

            public int RenewSuppliesTotal
            {
                get
                {
                    if (EN_RenewStatus == 100 && this.ltSupplies != null && this.ltSupplies.Count > 0)
                    {
                        // Each supply uses its own price and quantity but the parent line's
                        // renewal period count; 2 periods of a 50-price supply with quantity 4
                        // give 400.
                        return this.ltSupplies.Sum(o => o.UnitPrice * RenewPeriodQty * o.Qty);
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
            /// These renewal takeback fees are set from outside and summed by Main.Freightage and
            /// Main.FloorFee; TakebackFloorFee is not used by any total here.
            /// </summary>
            public decimal RenewTakebackFreightage { get; set; }
            public decimal RenewTakebackFloorFee { get; set; }
            public decimal TakebackFloorFee { get; set; }

            public int EN_Status { get; set; }

            /// <summary>
            /// 可否還寶物
            /// </summary>
            public bool IsAllowReturn
            {
                // Unlike Main, StartDate is not required here; only this line's own EndDate plus
                // ReturnGraceDays is compared with today.
                get
                {
                    // As in Main, a line with no EndDate is not returnable.
                    return this.EndDate.HasValue && this.EndDate.Value.AddDays(RenewOrder.ReturnGraceDays) >= DateTime.Today;
                }
            }
            /// <summary>
            /// 最晚可還寶物的日期(租約到期後 【N】 天可還物件)
            /// </summary>
            public DateTime LastestReturnDate
            {
                get
                {
                    // A missing EndDate gives DateTime.MaxValue.
                    return this.EndDate?.AddDays(RenewOrder.ReturnGraceDays) ?? DateTime.MaxValue;
                }
            }

            public class AttachedItem
            {
                public string ProductName { get; set; }
                public string ProductCode { get; set; }
                public string PropertyNo { get; set; }
                public int EN_BuyType { get; set; }
                /// <summary>
                /// Only EN_BuyType 500 counts as an addition.
                /// </summary>
                public bool IsAddition { get { return EN_BuyType == 500; } }
            }
        }
    }
}
