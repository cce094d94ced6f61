/*
 * Static helpers for rental orders: status and shipping checks, floor text, sort keys for order
 * lines, rental period arithmetic, and building owner order list items. The sort-key helpers read
 * lookup maps from BuildSeatWidthCmMap or GetSeatWidthCmMap and from GetParentProductCodes, which
 * a caller builds first and passes to TransformTo.OwnerOrderList. The period methods share the
 * week and month type codes and chain getMonthEndDate, so each month period starts the day after
 * the previous one ends. OwnerOrderList groups flat detail, renewal, charge and stock lists under
 * each order main, using SubDetail to split child lines by buy type.
 */
using System.Linq;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.OwnerOrder;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeVio.Core.Interfaces;
using System.Text.RegularExpressions;

namespace ZendeVio.Core.Helpers
{
    public class OrderHelper
    {
        #region 訂單明細狀態
        /// <summary>
        /// True when the status equals one of three detail statuses; OrderDetailTerminalStatuses
        /// holds the same three values, so a change to one must be mirrored in the other.
        /// </summary>
        public static bool IsOrderDetailTerminal(int enStatus) =>
                        Enums.OrderDetail.Status.訂單中止.GetPagerInt() == enStatus
                     || Enums.OrderDetail.Status.強制終止.GetPagerInt() == enStatus
                     || Enums.OrderDetail.Status.未成立.GetPagerInt() == enStatus;
        /// <summary>
        /// Array form of the statuses tested by IsOrderDetailTerminal, for callers that need a
        /// collection rather than a predicate.
        /// </summary>
        public static readonly int[] OrderDetailTerminalStatuses = new[] {
            Enums.OrderDetail.Status.訂單中止.GetPagerInt(),
            Enums.OrderDetail.Status.強制終止.GetPagerInt(),
            Enums.OrderDetail.Status.未成立.GetPagerInt() };
        #endregion

        /// <summary>
        /// True for either of the two store shipping methods checked; every other value, including
        /// unknown ones, gives false.
        /// </summary>
        public static bool IsShipToStore(int enShippingMethod) =>
            enShippingMethod == Enums.OrderMain.ShippingMethod.到店自取及歸還.GetPagerInt()
            || enShippingMethod == Enums.OrderMain.ShippingMethod.配送至門市展示.GetPagerInt();
        /// <summary>
        /// Builds the floor label from the elevator code, using the floor number only in the
        /// no-elevator case, e.g. floor 5 gives that description followed by " 5F"; any other
        /// elevator code yields an empty string.
        /// </summary>
        public static string FloorText(int enElevator, int floor)
        {
            if (enElevator == Enums.OrderAddress.Elevator.有電梯.GetPagerInt())
                return Enums.OrderAddress.Elevator.有電梯.GetPagerDescription();
            else if (enElevator == Enums.OrderAddress.Elevator.無電梯.GetPagerInt())
                return $"{Enums.OrderAddress.Elevator.無電梯.GetPagerDescription()} {floor}F";
            else
                return "";
        }

        #region 下單列表排序（商品預估單／同商品歸類／座寬）
        /// <summary>商品歸類鍵：優先用 ProductCode；無對應商品時退回數值 Id 字串。</summary>
        public static string ProductFamilySortKey(long parentProductId, Dictionary<long, string> dcParentProductCode)
        {
            // Non-positive ids give an empty key, which sorts before every non-empty code, so
            // lines without a parent product come first within their group.
            if (parentProductId <= 0)
                return string.Empty;

            // A missing map, an absent id or an empty code all fall through to the id text;
            // GetParentProductCodes stores null codes as empty, so those also end up here.
            if (dcParentProductCode != null
                && dcParentProductCode.TryGetValue(parentProductId, out var code)
                && !string.IsNullOrEmpty(code))
                return code;

            // The fallback is compared as a string, so ids order lexically, e.g. "10" before "9",
            // and they sort together with real product codes.
            return parentProductId.ToString();
        }
        /// <summary>座寬排序鍵：無座寬置前，未知座寬置末。</summary>
        public static int SeatWidthSortKey(long? seatWidthAttrId, Dictionary<long, int> dcSeatWidthCm)
        {
            // Null or non-positive ids return -1, putting lines without a seat width ahead of
            // every real width in ascending order.
            if (!seatWidthAttrId.HasValue || seatWidthAttrId.Value <= 0)
                return -1;

            if (dcSeatWidthCm != null && dcSeatWidthCm.TryGetValue(seatWidthAttrId.Value, out int cm))
                return cm;

            // An id absent from the map returns int.MaxValue so unresolved widths sort after all
            // known ones; a null map makes every present id unresolved.
            return int.MaxValue;
        }
        /// <summary>產品屬性→座寬 map</summary>
        public static Dictionary<long, int> BuildSeatWidthCmMap(IEnumerable<ProductAttributes> ltAttributeAll)
        {
            // Returned empty rather than null so callers can pass it straight to SeatWidthSortKey.
            Dictionary<long, int> dcSeatWidthCm = new Dictionary<long, int>();
            if (ltAttributeAll == null)
                return dcSeatWidthCm;

            // Only seat-width attributes are kept, even though GetSeatWidthCmMap already requests
            // that type, so any attribute list can be passed in.
            foreach (var item in ltAttributeAll.Where(o => o.EN_Type == Enums.ProductAttributes.Type.座寬.GetPagerInt()))
            {
                Match m = Regex.Match(item.Name ?? string.Empty, @"^\d+");
                // Uses the leading run of digits in the name, e.g. a name beginning "52" maps to
                // 52; names not starting with a digit, or with a digit run too long for
                // int.TryParse, are skipped, and a repeated Id keeps the last parsed value instead
                // of throwing.
                if (m.Success && int.TryParse(m.Value, out int cm))
                    dcSeatWidthCm[item.Id] = cm;
            }
            return dcSeatWidthCm;
        }
        public static async Task<Dictionary<long, int>> GetSeatWidthCmMap(IProductService productService)
        {
            // Fetches the attributes of the seat-width type and hands them to BuildSeatWidthCmMap,
            // which also covers a null result.
            var ltAttributeAll = await productService.GetProductAttributes(Enums.ProductAttributes.Type.座寬);
            return BuildSeatWidthCmMap(ltAttributeAll);
        }

        /// <summary>
        /// Returns false as soon as any freight type equals bedFreightTypeId; a null or empty
        /// sequence allows store shipping.
        /// </summary>
        public static bool IsAllowShippingToStore(IEnumerable<long> freightTypeIds, long bedFreightTypeId)
        {
            if (freightTypeIds == null)
                return true;

            return !freightTypeIds.Any(o => o == bedFreightTypeId);
        }

        public static List<long> GetParentProductIds(IEnumerable<OrderDetail> ltDetailAll)
        {
            if (ltDetailAll == null)
                return new List<long>();

            // Only positive parent ids are kept and duplicates removed, so the product lookup in
            // GetParentProductCodes requests each product once.
            return ltDetailAll
                .Where(o => o.ParentProductId > 0)
                .Select(o => o.ParentProductId)
                .Distinct()
                .ToList();
        }

        public static async Task<Dictionary<long, string>> GetParentProductCodes(IProductService productService,
            IEnumerable<OrderDetail> ltDetailAll)
        {
            var ltParentProductId = GetParentProductIds(ltDetailAll);
            // Returns an empty map without calling the service when no detail has a parent
            // product.
            if (ltParentProductId.Count == 0)
                return new Dictionary<long, string>();

            var ltProductAll = await productService.GetListWithoutCustomize(ltParentProductId);
            if (ltProductAll == null || ltProductAll.Count == 0)
                return new Dictionary<long, string>();

            // Grouping by Id keeps ToDictionary from throwing on duplicate products; the first
            // product's code wins and a null code becomes empty, which ProductFamilySortKey treats
            // as missing.
            return ltProductAll
                .GroupBy(o => o.Id)
                .ToDictionary(g => g.Key, g => g.First().ProductCode ?? string.Empty);
        }

        #endregion

        #region 租期計算
        /// <summary>
        /// Period type codes compared against the period type arguments; PeriodQty treats any
        /// non-week code as monthly, while the three-argument GetEndDate treats any non-month code
        /// as weekly.
        /// </summary>
        private const int PeriodTypeWeek = 100;
        private const int PeriodTypeMonth = 200;

        /// <summary>
        /// Adds one to the value from DateHelper.DateDiffDAYS; a null or DateTime.MinValue date on
        /// either side returns 0.
        /// </summary>
        public static int Days(DateTime? StartDate, DateTime? EndDate)
        {
            if (StartDate.HasValue && StartDate != DateTime.MinValue
                && EndDate.HasValue && EndDate != DateTime.MinValue)
                return DateHelper.DateDiffDAYS(StartDate.Value, EndDate.Value) + 1;

            return 0;
        }

        public static int PeriodQty(int enPeriodType, DateTime? StartDate, DateTime? EndDate)
        {
            int qty = 0;
            if (enPeriodType == PeriodTypeWeek)
            {
                // Week count rounds up, e.g. 8 days gives ceil(8/7) = 2; missing dates give 0 days
                // and so 0 weeks.
                qty = Convert.ToInt32(Math.Ceiling((decimal)Days(StartDate, EndDate) / 7));
            }
            else if (StartDate.HasValue && StartDate != DateTime.MinValue
                     && EndDate.HasValue && EndDate != DateTime.MinValue)
            {
                DateTime start = StartDate.Value;
                DateTime end = EndDate.Value;
                // Upper bound on month periods: the calendar-month distance plus two, e.g. start
                // and end two months apart gives 4; the loop stops at the first period containing
                // the end date, and qty stays 0 if none does.
                int maxPeriods = end.Month + (end.Year - start.Year) * 12 - start.Month + 2;
                // Starting on the 15th and ending on the 20th two months later, the period ends
                // are the 14th of the next month, the 14th of the month after (still before the
                // 20th), then the 14th of the third month, which covers it, so qty is 3.
                DateTime periodEnd = getMonthEndDate(start);
                for (int i = 1; i <= maxPeriods; i++)
                {
                    if (end <= periodEnd)
                    {
                        qty = i;
                        break;
                    }
                    // The next period starts the day after the current end, so periods neither
                    // overlap nor leave gaps.
                    periodEnd = getMonthEndDate(periodEnd.AddDays(1));
                }
            }
            return qty;
        }

        /// <summary>
        /// Returns the last day of a one-month period beginning on StartDate, working from the
        /// following month's year, month and day.
        /// </summary>
        private static DateTime getMonthEndDate(DateTime StartDate)
        {
            DateTime endDate;
            int year = StartDate.Year;
            int month = StartDate.Month + 1;
            int day = StartDate.Day;
            // December rolls over to January of the next year.
            if (month > 12)
            {
                year++;
                month = 1;
            }

            // When StringExtensionHelpers.IsDate accepts the same day number in the next month,
            // the end is one month later minus one day, e.g. the 15th gives the 14th of the next
            // month.
            if (StringExtensionHelpers.IsDate($"{year}/{month}/{day}", false))
            {
                endDate = StartDate.AddMonths(1).AddDays(-1);
            }
            else if (day > DateTime.DaysInMonth(year, month))
            {
                // A day past the end of the next month is clamped to its last day, e.g. the 31st
                // before a 30-day month gives the 30th, not the 29th as the minus-one rule would.
                day = DateTime.DaysInMonth(year, month);
                endDate = new DateTime(year, month, day);
            }
            else
            {
                endDate = new DateTime(year, month, day - 1);
            }
            return endDate;
        }

        /// <summary>
        /// Chains periodQty month periods, each starting the day after the previous end; a
        /// periodQty of 1 or less returns the first period's end.
        /// </summary>
        private static DateTime getMonthEndDateByPeriod(DateTime startDate, int periodQty)
        {
            DateTime endDate = getMonthEndDate(startDate);
            for (int i = 1; i < periodQty; i++)
                endDate = getMonthEndDate(endDate.AddDays(1));
            return endDate;
        }

        /// <summary>
        /// Ends one period after startDate; if that end is already past, it is pushed forward to
        /// the first period end on or after today, keeping the original period boundaries.
        /// </summary>
        public static DateTime GetEndDate(DateTime startDate, int periodType)
        {
            DateTime endDate = GetEndDate(startDate, periodType, 1);
            if (endDate < DateTime.Today)
            {
                if (periodType == PeriodTypeWeek)
                {
                    // Counts weeks from startDate through today, rounding up, so the new end is
                    // the last day of the week containing today, e.g. 10 days gives 2 weeks and an
                    // end 13 days after startDate.
                    int weeks = Convert.ToInt32(Math.Ceiling((decimal)Days(startDate, DateTime.Today) / 7));
                    endDate = startDate.AddDays(weeks * 7).AddDays(-1);
                }
                else if (periodType == PeriodTypeMonth)
                {
                    // Steps one month period at a time from the current end until it reaches today
                    // or later.
                    while (endDate < DateTime.Today)
                        endDate = getMonthEndDate(endDate.AddDays(1));
                }
            }
            return endDate;
        }

        public static DateTime GetEndDate(DateTime startDate, int periodType, int periodQty)
        {
            // Zero or negative quantities are treated as one period.
            if (periodQty <= 0)
                periodQty = 1;

            if (periodType == PeriodTypeMonth)
                return getMonthEndDateByPeriod(startDate, periodQty);

            // Any non-month type is weekly: periodQty weeks minus a day, e.g. 2 gives an end 13
            // days after startDate.
            return startDate.AddDays(periodQty * 7).AddDays(-1);
        }
        #endregion

        /// <summary>
        /// Nested container for turning flat order entity lists into the nested OwnerOrder list
        /// model.
        /// </summary>
        public class TransformTo
        {
            /// <summary>
            /// Builds one ListItem per order main, in list order, from the flat lists; a null or
            /// empty order list returns an empty list, and the two optional maps may be null, which
            /// only affects the sort keys.
            /// </summary>
            public static List<ListItem> OwnerOrderList(List<OrderMain> ltOrderMainAll,
                                                        List<OrderMain> ltRenewOrderAll,
                                                        List<OrderDetail> ltOrderDetailAll,
                                                        List<OrderOther> ltOrderOtherAll,
                                                        List<Models.Store.Output.StoreWithMarket> ltStoreAll,
                                                        List<Models.Store.Output.OrderDetailStock> ltOrderDetailStockAll,
                                                        Dictionary<long, string> dcParentProductCode = null,
                                                        Dictionary<long, int> dcSeatWidthCm = null)
            {
                List<Models.OwnerOrder.ListItem> vr = new List<Models.OwnerOrder.ListItem>();
                if (ltOrderMainAll != null && ltOrderMainAll.Count > 0)
                {
                    foreach (var orderMainObj in ltOrderMainAll)
                    {
                        var item = new Models.OwnerOrder.ListItem();
                        // Fills item from orderMainObj through ConvertHelper.Reflection before the
                        // fields below are set, so the later assignments take precedence.
                        ConvertHelper.Reflection<Models.OwnerOrder.ListItem, OrderMain>(item, orderMainObj);

                        // COD flags start false and are switched on only when the owner store is
                        // found and the order comes from the source value checked below.
                        item.IsCodConsumableFee = false;
                        item.IsCodFreight = false;

                        // ownerstore
                        if (orderMainObj.OwnerStoreId > 0)
                        {
                            // Store lookup by the order's OwnerStoreId; an unmatched id leaves the
                            // store name and COD flags unset.
                            var store = ltStoreAll.FirstOrDefault(o => o.StoreId == orderMainObj.OwnerStoreId);
                            if (store != null)
                            {
                                item.OwnerStoreName = store.ShortName;

                                if (orderMainObj.EN_Source == Enums.OrderMain.Source.通路.GetPagerInt())
                                {
                                    item.IsCodConsumableFee = store.Is_CodConsumableFee == 1;
                                    item.IsCodFreight = store.Is_CodFreight == 1;
                                }
                            }
                        }

                        #region 續租綁定訂單
                        List<long> ltRenewOrderIds = new List<long>();
                        if (ltRenewOrderAll != null && ltRenewOrderAll.Count > 0)
                        {
                            // Renewal orders are matched by substring, so any renewal whose
                            // OrderNum contains this order's OrderNum is linked.
                            var lrRenewOrder = ltRenewOrderAll.Where(o => o.OrderNum.Contains(orderMainObj.OrderNum)).ToList();
                            if (lrRenewOrder != null && lrRenewOrder.Count > 0)
                            {
                                ltRenewOrderIds = lrRenewOrder.Select(o => o.Id).ToList();
                                // The order's status is replaced by that of the linked renewal
                                // with the highest Id.
                                item.EN_Status = lrRenewOrder.OrderByDescending(o => o.Id).First().EN_Status;
                            }
                        }
                        if (ltRenewOrderIds != null && ltRenewOrderIds.Count > 0)
                            item.RenewOrderCount = ltRenewOrderIds.Count();
                        #endregion

                        #region 明細    
                        // list
                        item.Details = new DetailCharge()
                        {
                            List = new List<DetailItem>(),
                            IsCodConsumableFee = item.IsCodConsumableFee,
                            IsCodFreight = item.IsCodFreight
                        };
                        if (ltOrderDetailAll != null)
                        {
                            // Top-level lines are standalone lines (ParentProductId -1) and
                            // parent-product lines without a parent detail, ordered by status and
                            // dates, then grouped by product family, then by buy type, product
                            // code and seat width, with Id breaking any remaining tie.
                            var ltDetail = ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id
                                                                    && (o.ParentProductId == -1
                                                                        || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1)))
                                                           .OrderBy(o => o.EN_Status)
                                                            .ThenBy(o => o.StartDate)
                                                            .ThenBy(o => o.EndDate)
                                                            .ThenBy(o => ProductFamilySortKey(o.ParentProductId, dcParentProductCode), StringComparer.InvariantCulture)
                                                            .ThenBy(o => o.EN_BuyType)
                                                            .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                                                            .ThenBy(o => SeatWidthSortKey(o.SeatWidthAttrId, dcSeatWidthCm))
                                                            .ThenBy(o => o.Id).ToList();
                            foreach (var dItem in ltDetail)
                            {
                                var detail = new DetailItem();
                                ConvertHelper.Reflection<DetailItem, OrderDetail>(detail, dItem);
                                // Starts as the line's own end date and moves to the latest
                                // renewal end below when renewals exist.
                                detail.FinalEndDate = detail.EndDate;

                                #region 追加訂單綁定商品
                                // Children of this line within the same order; SubDetail splits
                                // them into four lists by buy type.
                                List<OrderDetail> ltDetailAll = ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id && o.ParentOrderDetailId == dItem.Id).ToList();

                                // No product or stock lists are given, so ltSubDetails here only
                                // copies fields and adds no recovery, category or stock data.
                                var subDetail = new TransformTo.SubDetail()
                                {
                                    mainDetailItem = dItem,
                                    ltDetailAll = ltDetailAll
                                };
                                detail.ltGifts = subDetail.ltSubDetails(Enums.OrderDetail.BuyType.贈送_耗材);
                                detail.ltBundles = subDetail.ltSubDetails(Enums.OrderDetail.BuyType.租借_組合品);
                                detail.ltSupplies = subDetail.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材);
                                detail.ltAdditions = subDetail.ltSubDetails(Enums.OrderDetail.BuyType.加購);
                                #endregion

                                #region 續租商品
                                // Renewal lines point back to this line through OriginalId, must
                                // be top-level themselves and must sit in one of this order's
                                // linked renewal orders.
                                List<OrderDetail> ltRenewDetail =
                                    ltOrderDetailAll
                                        .Where(o => o.OriginalId == dItem.Id
                                                && ((o.ParentProductId == -1)
                                                    || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1))
                                                && ltRenewOrderIds.Contains(o.OrderId))
                                        .OrderBy(o => o.StartDate)
                                        .ThenBy(o => o.EndDate)
                                        .ThenBy(o => o.ProductName).ToList();

                                detail.ltRenews = new List<DetailItem>();
                                foreach (var renew in ltRenewDetail)
                                {
                                    var renewDetail = new DetailItem();
                                    ConvertHelper.Reflection<DetailItem, OrderDetail>(renewDetail, renew);

                                    ltDetailAll = ltOrderDetailAll.Where(o => o.OrderId == renew.OrderId && o.ParentOrderDetailId == renew.Id).ToList();

                                    var subRenew = new TransformTo.SubDetail()
                                    {
                                        mainDetailItem = renew,
                                        ltDetailAll = ltDetailAll
                                    };                                    
                                    // Only bundle and supply children of a renewal are merged into
                                    // the main line's lists; gift and addition children of
                                    // renewals are not collected.
                                    detail.ltBundles.AddRange(subRenew.ltSubDetails(Enums.OrderDetail.BuyType.租借_組合品));
                                    detail.ltSupplies.AddRange(subRenew.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材));

                                    detail.ltRenews.Add(renewDetail);
                                }

                                if (detail.ltRenews.Count > 0)
                                {
                                    // With renewals, the line shows the latest renewal end date
                                    // and the status of the renewal that ends last.
                                    detail.FinalEndDate = detail.ltRenews.Max(o => o.EndDate);
                                    detail.EN_Status = detail.ltRenews.OrderByDescending(o => o.EndDate).First().EN_Status;
                                }
                                #endregion

                                item.Details.List.Add(detail);
                            }
                        }


                        #endregion

                        #region 其他費用
                        // init
                        item.Others = new OtherCharge()
                        {
                            List = new List<OtherItem>()
                        };

                        if (ltOrderOtherAll != null)
                        {
                            // Charges of the order and of all its linked renewal orders are merged
                            // and ordered by Id.
                            foreach (var oItem in ltOrderOtherAll.Where(o => o.OrderId == orderMainObj.Id
                                                                          || (ltRenewOrderIds != null && ltRenewOrderIds.Contains(o.OrderId)))
                                                                 .OrderBy(o => o.Id).ToList())
                            {
                                var other = new OtherItem();
                                ConvertHelper.Reflection<OtherItem, OrderOther>(other, oItem);
                                item.Others.List.Add(other);
                            }
                        }
                        #endregion

                        #region ltStocks
                        if (ltOrderDetailStockAll != null)
                        {
                            // detailIds
                            var detailIds = new List<long>();
                            // Includes every detail of this order, child lines too, but not lines
                            // in renewal orders.
                            detailIds.AddRange(ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id).Select(o => o.Id).ToList());

                            // The final ordering by PropertyNo decides the result; because OrderBy
                            // is stable, the earlier ordering by OrderDetailId only settles ties.
                            item.ltStocks = ltOrderDetailStockAll.Where(o => detailIds.Contains(o.OrderDetailId))
                                                                 .OrderBy(o => o.OrderDetailId)
                                                                 .Select(o => o.stockObj)
                                                                 .OrderBy(o => o.PropertyNo).ToList();
                        }
                        #endregion

                        vr.Add(item);
                    }
                }
                return vr;
            }

            /// <summary>
            /// Holds one main detail and candidate child lines, plus optional product and stock
            /// lists that ltSubDetails uses for enrichment only when they are set.
            /// </summary>
            public class SubDetail
            {
                public OrderDetail mainDetailItem { set; get; }
                public List<OrderDetail> ltDetailAll { set; get; }

                public List<OrderDetailStock> ltDetailStocksAll { set; get; }
                public List<Stock> ltStockAll { set; get; }

                public List<ProductMain> ltProducAll { set; get; }
                /// <summary>
                /// Returns children of mainDetailItem with the given buy type, ordered by start
                /// date, end date and product name; a null or empty ltDetailAll gives an empty
                /// list.
                /// </summary>
                public List<Models.OrderDetail.SubDetail> ltSubDetails(Enums.OrderDetail.BuyType enBuyType)
                {
                    var ltSubDetail = new List<Models.OrderDetail.SubDetail>();
                    if (ltDetailAll != null && ltDetailAll.Count > 0)
                    {
                        foreach (var entity in ltDetailAll.Where(o => o.ParentOrderDetailId == mainDetailItem.Id && o.EN_BuyType == enBuyType.GetPagerInt())
                                                          .OrderBy(o => o.StartDate)
                                                          .ThenBy(o => o.EndDate)
                                                          .ThenBy(o => o.ProductName).ToList())
                        {
                            var detail = new Models.OrderDetail.SubDetail();
                            ConvertHelper.Reflection<Models.OrderDetail.SubDetail, OrderDetail>(detail, entity);
                            if (ltProducAll != null && ltProducAll.Count > 0)
                            {
                                // Product data is copied only when the product id is found;
                                // otherwise those fields keep what Reflection set.
                                var product = ltProducAll.FirstOrDefault(o => o.Id == detail.ProductId);
                                if (product != null)
                                {
                                    detail.EN_Recovery = product.EN_Recovery;
                                    detail.EN_RenewCharged = product.EN_RenewCharged;
                                    detail.CategoryId = product.CategoryId;
                                }
                            }

                            if (ltDetailStocksAll != null && ltDetailStocksAll.Count > 0)
                            {
                                // A line counts as split from the same order when its OriginalId
                                // names a line in ltDetailAll with the same OrderId; only when it
                                // is not does the original line's stock also belong to it.
                                var isSplitFromSameOrder = entity.OriginalId > 0
                                    && ltDetailAll != null
                                    && ltDetailAll.Any(d => d.Id == entity.OriginalId && d.OrderId == entity.OrderId);

                                // Stock links of the line itself, plus those of its original line
                                // when that original is not in the same order, e.g. a line copied
                                // from another order still shows stock linked to its source line.
                                var ltDetailStocks = ltDetailStocksAll
                                    .Where(o => o.OrderDetailId == entity.Id
                                        || (!isSplitFromSameOrder && o.OrderDetailId == entity.OriginalId))
                                    .ToList();
                                if (ltStockAll != null && ltStockAll.Count > 0)
                                {
                                    // Status is kept only when the stock record points to this
                                    // line or, under the same rule, to its original; other matches
                                    // get status 0, and the buy type comes from the main detail
                                    // rather than the child.
                                    detail.Stocks = ltStockAll.Where(s => ltDetailStocks.Select(o => o.StockId).Contains(s.Id))
                                                              .Select(s => new Models.OrderDetail.DetailStock()
                                                              {
                                                                  StockId = s.Id,
                                                                  PropertyNo = s.PropertyNo,
                                                                  EN_BuyType = mainDetailItem.EN_BuyType,
                                                                  Status = s.OrderDetailId == entity.Id
                                                                        || (!isSplitFromSameOrder && s.OrderDetailId == entity.OriginalId)
                                                                        ? s.Status
                                                                        : (short)0
                                                              }).OrderBy(o => o.PropertyNo).ToList();
                                }
                            }

                            ltSubDetail.Add(detail);
                        }
                    }

                    return ltSubDetail;
                }
            }
        }
    }
}
