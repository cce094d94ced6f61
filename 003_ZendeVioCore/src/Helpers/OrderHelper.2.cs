/*
 * Works out rental lengths and end dates for orders, and turns loaded order entities into
 * owner-facing list items. Days, PeriodQty and GetEndDate derive day, week and month counts and
 * period end dates from two dates. getMonthEndDate supplies the one-month boundaries that
 * PeriodQty tests against. GetEndDate also reads DateTime.Today, so its result depends on the
 * current date. TransformTo.OwnerOrderList takes pre-loaded lists of orders, renewal orders,
 * detail lines, other charges, stores and stocks, and matches their rows in memory to build one
 * ListItem per order. SubDetail splits the child rows of one main detail line into lists by buy
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models.OrderDetail;
using ZendeVio.Core.Models.OwnerOrder;

namespace ZendeVio.Core.Helpers
{
    public class OrderHelper
    {
        /// <summary>
        /// 租借天數
        /// </summary>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public static int Days(DateTime? StartDate, DateTime? EndDate)
        {
            // Both dates must be present and not DateTime.MinValue, which stands for unset.
            // Otherwise the count is 0, and PeriodQty and GetEndDate build on that 0.
            if (StartDate != null && StartDate != DateTime.MinValue && EndDate != null && EndDate != DateTime.MinValue)
            {
                // The count is DateHelper.DateDiffDAYS plus one. If that helper returns 9 for the
                // 1st to the 10th, the rental is 10 days, so both the first and last day are
                // counted.
                return DateHelper.DateDiffDAYS(StartDate.Value, EndDate.Value) + 1;
            }
            return 0;
        }

        /// <summary>
        /// 租期(週/月)
        /// </summary>
        /// <param name="enPeriodType"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public static int PeriodQty(int enPeriodType, DateTime? StartDate, DateTime? EndDate)
        {
            int res = 0;
            // Only the weekly type is tested here. Every other enPeriodType value, not just the
            // monthly one, goes to the calendar-month count below.
            if (enPeriodType == (int)ProductMain.PeriodType.週租)
            {
                // Weeks are rounded up: 8 days gives 8/7m ≈ 1.14, and the ceiling is 2. Decimal
                // division keeps the fraction that integer division would drop, which would give
                // 1. A missing date makes Days 0 and the result 0.
                res = Convert.ToInt32(Math.Ceiling(Days(StartDate, EndDate) / 7m));
            }
            else
            {
                // When either date is missing or MinValue, res stays 0.
                if (StartDate != null && StartDate != DateTime.MinValue && EndDate != null && EndDate != DateTime.MinValue)
                {
                    DateTime _startDate = StartDate.Value;
                    DateTime _endDate = EndDate.Value;
                    // Difference in calendar months that ignores the day of the month. For
                    // example, Jan 15 to Mar 2 of the same year gives 3 - 1 = 2.
                    int diffMonths = _endDate.Month + (_endDate.Year - _startDate.Year) * 12 - _startDate.Month;
                    // Tries i from 0 to diffMonths + 1. The first i whose period end is on or
                    // after _endDate gives i + 1 months; if none matches, 0 is returned. Each step
                    // adds months to the original start, not to the previous step, so a clamp such
                    // as Jan 31 + 1 month = Feb 28 does not carry into later months.
                    for (int i = 0; i <= (diffMonths + 1); i++)
                    {
                        DateTime monthEndDate = getMonthEndDate(_startDate.AddMonths(i));
                        // Example: start Jan 15, end Feb 14. If getMonthEndDate(Jan 15) is Feb 14,
                        // then i = 0 matches and one month results; an end of Feb 15 would need i
                        // = 1.
                        if (_endDate <= monthEndDate)
                        {
                            res = i + 1;
                            break;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Gives the last day of the one-month period that begins on StartDate. It builds the same
        /// day number in the following month and then picks one of three ways to step back.
        /// </summary>
        private static DateTime getMonthEndDate(DateTime StartDate)
        {
            DateTime res;
            int Year = StartDate.Year;
            int Month = StartDate.Month + 1;
            int Day = StartDate.Day;
            // December rolls over to January of the next year, so Year and Month stay valid for
            // DaysInMonth and the DateTime constructor below.
            if (Month > 12)
            {
                Year += 1;
                Month = 1;
            }
            // When StringExtensionHelpers.IsDate accepts the built year/month/day string, the end
            // is StartDate plus one month minus one day; for example, Mar 10 gives Apr 9.
            if (StringExtensionHelpers.IsDate(Year.ToString() + "/" + Month.ToString() + "/" + Day.ToString(), false))
            {
                res = StartDate.AddMonths(1).AddDays(-1);
            }
            else if (Day > DateTime.DaysInMonth(Year, Month))
            {
                // Reached only when IsDate rejected the string. If the day number is beyond the
                // next month's length, for example a Jan 31 start when February has 28 days, the
                // end is clamped to that month's last day rather than the day before.
                Day = DateTime.DaysInMonth(Year, Month);
                res = new DateTime(Year, Month, Day);
            }
            else
            {
                // Otherwise the end is the day before the same day number in the next month.
                res = new DateTime(Year, Month, Day - 1);
            }
            return res;
        }

        /// <summary>
        /// 訂單的租期結束日
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="periodType"></param>
        /// <returns></returns>
        public static DateTime GetEndDate(DateTime startDate, int periodType)
        {
            // Defaults to a one-week period, start plus six days. Only 月租 switches to one month
            // minus a day, so any other periodType is handled as weekly at this step.
            DateTime res = startDate.AddDays(7).AddDays(-1);
            if (periodType == (int)OrderDetail.PeriodType.月租)
            {
                // AddMonths clamps to the month's length, so a Jan 31 start ends on Feb 27 in a
                // non-leap year (Feb 28 minus one day).
                res = startDate.AddMonths(1).AddDays(-1);
            }
            // If the first period already ended before today, the end is pushed out in whole
            // periods until it covers today. A period that ends today is left unchanged.
            if (res < DateTime.Today)
            {
                int totalDays = OrderHelper.Days(startDate, DateTime.Today);
                // A periodType that is neither 週租 nor 月租 matches neither branch, so it keeps the
                // default week-long end even when that is in the past.
                if (periodType == (int)OrderDetail.PeriodType.週租)
                {
                    // Example: if Days returns 10, ceiling(10/7) is 2, and the end becomes
                    // startDate plus 13 days.
                    int totalWeeks = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(totalDays) / 7));
                    res = startDate.AddDays(totalWeeks * 7).AddDays(-1);
                }
                else if (periodType == (int)OrderDetail.PeriodType.月租)
                {
                    // Months are counted as calendar months: the smallest number of whole months
                    // whose last day, counted from the start, is on or after today.
                    int totalMonths = 1;
                    while (startDate.AddMonths(totalMonths).AddDays(-1) < DateTime.Today)
                    {
                        totalMonths++;
                    }
                    res = startDate.AddMonths(totalMonths).AddDays(-1);
                }
            }
            return res;
        }

        /// <summary>
        /// Static conversions from entity lists to output models; the nested SubDetail class does
        /// the per-line grouping for them.
        /// </summary>
        public class TransformTo
        {
            /// <summary>
            /// 租賃訂單-列表
            /// </summary>
            /// <param name="ltOrderMainAll"></param>
            /// <param name="ltRenewOrderAll"></param>
            /// <param name="ltOrderDetailAll"></param>
            /// <param name="ltOrderOtherAll"></param>
            /// <param name="ltStoreAll"></param>
            /// <param name="ltOrderDetailStockAll"></param>
            /// <returns></returns>
            public static List<ZendeVio.Core.Models.OwnerOrder.ListItem> OwnerOrderList(
                List<ZendeVio.Core.Entities.OrderMain> ltOrderMainAll,
                List<ZendeVio.Core.Entities.OrderMain> ltRenewOrderAll,
                List<ZendeVio.Core.Entities.OrderDetail> ltOrderDetailAll,
                List<ZendeVio.Core.Entities.OrderOther> ltOrderOtherAll,
                List<ZendeVio.Core.Models.Store.Output.StoreWithMarket> ltStoreAll,
                List<ZendeVio.Core.Models.Store.Output.OrderDetailStock> ltOrderDetailStockAll)
            {
                // Returns an empty list when ltOrderMainAll is null or empty.
                List<ZendeVio.Core.Models.OwnerOrder.ListItem> res = new List<ZendeVio.Core.Models.OwnerOrder.ListItem>();

                if (ltOrderMainAll != null && ltOrderMainAll.Count > 0)
                {
                    foreach (var orderMainObj in ltOrderMainAll)
                    {
                        ZendeVio.Core.Models.OwnerOrder.ListItem item = new ZendeVio.Core.Models.OwnerOrder.ListItem();
                        // Copies matching members from the order entity first. The assignments
                        // below then overwrite the fields this list computes.
                        ConvertHelper.Reflection(item, orderMainObj);

                        //是否有代收商家服務費
                        item.IsCodConsumableFee = false;
                        // Both collection flags start false. They are taken from the store only
                        // when the order's EN_Source is Source.線下 and its OwnerStoreId is found in
                        // ltStoreAll.
                        item.IsCodFreight = false;
                        if (orderMainObj.OwnerStoreId > 0)
                        {
                            var storeObj = ltStoreAll.FirstOrDefault(o => o.StoreId == orderMainObj.OwnerStoreId);
                            if (storeObj != null)
                            {
                                item.OwnerStoreName = storeObj.ShortName;

                                if (orderMainObj.EN_Source == (int)Source.線下)
                                {
                                    item.IsCodConsumableFee = (storeObj.Is_CodConsumableFee == 1);
                                    item.IsCodFreight = (storeObj.Is_CodFreight == 1);
                                }
                            }
                        }

                        //續租單
                        List<long> ltRenewOrderIds = new List<long>();
                        if (ltRenewOrderAll != null && ltRenewOrderAll.Count > 0)
                        {
                            // Renewal orders are matched by substring: any renewal whose OrderNum
                            // contains this order's number counts. The status of the matched
                            // renewal with the highest Id then replaces the order's own status.
                            var ltRenewRows = ltRenewOrderAll.Where(o => o.OrderNum.Contains(orderMainObj.OrderNum)).ToList();
                            if (ltRenewRows != null && ltRenewRows.Count > 0)
                            {
                                ltRenewOrderIds = ltRenewRows.Select(o => o.Id).ToList();
                                item.EN_Status = ltRenewRows.OrderByDescending(o => o.Id).First().EN_Status;
                            }
                        }

                        if (ltRenewOrderIds != null && ltRenewOrderIds.Count > 0)
                        {
                            // RenewOrderCount is assigned only when renewals exist. Otherwise it
                            // keeps whatever it held after Reflection.
                            item.RenewOrderCount = ltRenewOrderIds.Count();
                        }

                        // The detail container copies the two collection flags just worked out, so
                        // it has to be created after the store lookup.
                        item.Details = new DetailCharge() { List = new List<DetailItem>(), IsCodConsumableFee = item.IsCodConsumableFee, IsCodFreight = item.IsCodFreight };
                        if (ltOrderDetailAll != null)
                        {
                            // Top-level lines are those with ParentProductId -1, sorted by start
                            // date, then end date, then product name. Child lines point to their
                            // top-level line by having ParentProductId equal to its ProductId.
                            var detailList = ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id && o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                            foreach (var mainDetailOBj in detailList.ToList())
                            {
                                ZendeVio.Core.Models.OwnerOrder.DetailItem detailItem = new ZendeVio.Core.Models.OwnerOrder.DetailItem();
                                ConvertHelper.Reflection(detailItem, mainDetailOBj);
                                // FinalEndDate starts as the line's own end date and is replaced
                                // below if the line has renewals.
                                detailItem.FinalEndDate = detailItem.EndDate;

                                var ltDetailAll = ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id && o.ParentProductId == mainDetailOBj.ProductId).ToList();
                                // Only mainDetailItem and ltDetailAll are set, so ltSubDetails
                                // skips its product and stock lookups here and returns the copied
                                // rows as they are.
                                SubDetail mSubDetail = new SubDetail()
                                {
                                    mainDetailItem = mainDetailOBj,
                                    ltDetailAll = ltDetailAll
                                };
                                // Builds one list per buy type. Child rows with any other buy type
                                // appear in none of these lists.
                                detailItem.ltGifts = mSubDetail.ltSubDetails(OrderDetail.BuyType.贈送_耗材);
                                detailItem.ltBundles = mSubDetail.ltSubDetails(OrderDetail.BuyType.租借_組合品);
                                detailItem.ltSupplies = mSubDetail.ltSubDetails(OrderDetail.BuyType.加租_配件耗材);
                                detailItem.ltAdditions = mSubDetail.ltSubDetails(OrderDetail.BuyType.加購);

                                //續租單
                                var ltRenews = ltOrderDetailAll.Where(o => o.OriginalId == mainDetailOBj.Id && o.ParentProductId == -1)
                                        .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                                // Renewals are top-level detail lines whose OriginalId is this
                                // line's Id. They are searched across every order in
                                // ltOrderDetailAll, not just this one.
                                detailItem.ltRenews = new List<DetailItem>();
                                foreach (var renewOrder in ltRenews.ToList())
                                {
                                    ZendeVio.Core.Models.OwnerOrder.DetailItem detailRenewItem = new ZendeVio.Core.Models.OwnerOrder.DetailItem();
                                    ConvertHelper.Reflection(detailRenewItem, renewOrder);

                                    // Each renewal's children are looked up within the renewal's
                                    // own order, not the original order.
                                    var ltDetailAllRenew = ltOrderDetailAll.Where(o => o.OrderId == renewOrder.OrderId && o.ParentProductId == renewOrder.ProductId).ToList();
                                    SubDetail mSubDetailRenew = new SubDetail()
                                    {
                                        mainDetailItem = renewOrder,
                                        ltDetailAll = ltDetailAllRenew
                                    };
                                    // Only bundles and supplies from renewals are merged into the
                                    // main line; gifts and additions from renewals are not. The
                                    // renewal item itself is added without any sub-lists.
                                    detailItem.ltBundles.AddRange(mSubDetailRenew.ltSubDetails(OrderDetail.BuyType.租借_組合品));
                                    detailItem.ltSupplies.AddRange(mSubDetailRenew.ltSubDetails(OrderDetail.BuyType.加租_配件耗材));
                                    detailItem.ltRenews.Add(detailRenewItem);
                                }
                                if (detailItem.ltRenews.Count > 0)
                                {
                                    //有續租時，結束日與狀態取最後一筆續租
                                    detailItem.FinalEndDate = detailItem.ltRenews.Max(o => o.EndDate);
                                    detailItem.EN_Status = detailItem.ltRenews.OrderByDescending(o => o.EndDate).First().EN_Status;
                                }

                                item.Details.List.Add(detailItem);
                            }
                        }
                        item.Others = new OtherCharge() { List = new List<OtherItem>() };
                        if (ltOrderOtherAll != null)
                        {
                            // Other charges include those of this order and of every renewal order
                            // matched above, sorted by Id.
                            var ltRows = ltOrderOtherAll.Where(o => o.OrderId == orderMainObj.Id || (ltRenewOrderIds != null && ltRenewOrderIds.Contains(o.OrderId))).OrderBy(o => o.Id).ToList();
                            foreach (var otherObj in ltRows.ToList())
                            {
                                ZendeVio.Core.Models.OwnerOrder.OtherItem otherItem = new ZendeVio.Core.Models.OwnerOrder.OtherItem();
                                ConvertHelper.Reflection(otherItem, otherObj);
                                item.Others.List.Add(otherItem);
                            }
                        }
                        if (ltOrderDetailStockAll != null)
                        {
                            List<long> orderDetailIds = new List<long>();
                            // The stock lookup uses only this order's own detail lines; detail
                            // lines that belong to renewal orders are left out.
                            orderDetailIds.AddRange(ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id).Select(o => o.Id).ToList());
                            // The final OrderBy on PropertyNo sets the order. LINQ's OrderBy is
                            // stable, so stocks with the same PropertyNo keep their OrderDetailId
                            // order.
                            item.ltStocks = ltOrderDetailStockAll.Where(o => orderDetailIds.Contains(o.OrderDetailId)).OrderBy(o => o.OrderDetailId).Select(o => o.stockObj).OrderBy(o => o.PropertyNo).ToList();
                        }

                        res.Add(item);
                    }
                }
                return res;
            }

            /// <summary>
            /// Holds one main detail line, its candidate child rows, and optional product and stock
            /// lists for ltSubDetails. Any list left null or empty makes ltSubDetails skip the step
            /// that uses it.
            /// </summary>
            public class SubDetail
            {
                public ZendeVio.Core.Entities.OrderDetail mainDetailItem { get; set; }

                public List<ZendeVio.Core.Entities.OrderDetail> ltDetailAll { get; set; }

                public List<ZendeVio.Core.Entities.OrderDetailStock> ltDetailStocksAll { get; set; }

                public List<ZendeVio.Core.Entities.Stock> ltStockAll { get; set; }

                public List<ZendeVio.Core.Entities.ProductMain> ltProducAll { get; set; }

                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltSubDetails(OrderDetail.BuyType enBuyType)
                {
                    List<ZendeVio.Core.Models.OrderDetail.SubDetail> res = new List<ZendeVio.Core.Models.OrderDetail.SubDetail>();
                    if (ltDetailAll != null && ltDetailAll.Count > 0)
                    {
                        // Rows are filtered by parent ProductId and by the requested buy type,
                        // then sorted the same way as the main lines.
                        foreach (var item in ltDetailAll.Where(o => o.ParentProductId == mainDetailItem.ProductId && o.EN_BuyType == (int)enBuyType)
                            .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                        {
                            ZendeVio.Core.Models.OrderDetail.SubDetail detail = new ZendeVio.Core.Models.OrderDetail.SubDetail();
                            ConvertHelper.Reflection(detail, item);

                            // Product fields are filled only when the product is found in
                            // ltProducAll; otherwise they keep what Reflection copied.
                            if (ltProducAll != null && ltProducAll.Count > 0)
                            {
                                var productObj = ltProducAll.FirstOrDefault(o => o.Id == detail.ProductId);
                                if (productObj != null)
                                {
                                    detail.EN_Recovery = productObj.EN_Recovery;
                                    detail.EN_RenewCharged = productObj.EN_RenewCharged;
                                    detail.CategoryId = productObj.CategoryId;
                                }
                            }

                            if (ltDetailStocksAll != null && ltDetailStocksAll.Count > 0)
                            {
                                // Stock links are taken for the row itself or for the row it
                                // continues through OriginalId, so a renewed line shows the stocks
                                // of its original line.
                                var ltDetailStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == item.Id || o.OrderDetailId == item.OriginalId).ToList();
                                if (ltStockAll != null && ltStockAll.Count > 0)
                                {
                                    // Each linked stock becomes a DetailStock, sorted by
                                    // PropertyNo. EN_BuyType comes from the main line, not from
                                    // the child row. Status is kept only when the stock's
                                    // OrderDetailId is this row or its original; otherwise it is
                                    // set to 0.
                                    detail.Stocks = ltStockAll.Where(s => ltDetailStocks.Select(o => o.StockId).Contains(s.Id))
                                                    .Select(s => new ZendeVio.Core.Models.OrderDetail.DetailStock()
                                                    {
                                                        StockId = s.Id,
                                                        PropertyNo = s.PropertyNo,
                                                        EN_BuyType = mainDetailItem.EN_BuyType,
                                                        Status = (s.OrderDetailId == item.Id || s.OrderDetailId == item.OriginalId) ? s.Status : (short)0
                                                    })
                                                    .OrderBy(o => o.PropertyNo).ToList();
                                }
                            }

                            res.Add(detail);
                        }
                    }
                    // Empty when ltDetailAll is null or empty, or when no child row matches the
                    // buy type.
                    return res;
                }
            }
        }
    }
}
