/*
 * Builds store reconciliation report data for rentals, freight and repairs by filtering report
 * views through injected repositories and shaping the rows into result items. GetRentals is the
 * shared filter: it narrows the rental view by date windows, verified month, verification state,
 * market and store, and returns rows sorted by detail. GetRentalList passes those rows with a
 * cutoff date to GetRentalItems. GetFreightageList combines freight rows from rentals of buy type
 * 100 with rows from other-fee records. The other-fee records are looked up for orders taken from
 * a second, looser rental query. GetRentalList and GetStoreRepairingList log any exception and
 * rethrow it.
 */
using ZendeVio.Admin.Helpers;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Enums.OrderOther;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Every dependency is assigned once in the constructor and not reassigned afterwards.
        /// </summary>
        private readonly IRepository<VStoreRentalReport> _rentalReportRepo;
        private readonly IRepository<VStoreRepairingReport> _repairingReportRepo;
        private readonly IRepository<VStoreTransferReport> _transferReportRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderOther> _orderOtherRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        private readonly IRepository<ProductMain> _productRepo;
        private readonly IStoreService _storeService;
        private readonly IFreightService _freightService;
        private readonly IReportHelperService _reportHelperService;
        private readonly IRepository<VOrderDetailWithStock> _orderDetailWithStockRepo;
        public StoreReportService(
            IRepository<VStoreRentalReport> rentalReportRepo,
            IRepository<VStoreRepairingReport> repairingReportRepo,
            IRepository<VStoreTransferReport> transferReportRepo,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderOther> orderOtherRepo,
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<ProductMain> productRepo,
            IStoreService storeService,
            IFreightService freightService,
            IReportHelperService reportHelperService,
            IRepository<VOrderDetailWithStock> orderDetailWithStockRepo)
        {
            _rentalReportRepo = rentalReportRepo;
            _repairingReportRepo = repairingReportRepo;
            _transferReportRepo = transferReportRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderOtherRepo = orderOtherRepo;
            _orderAddressRepo = orderAddressRepo;
            _productRepo = productRepo;
            _storeService = storeService;
            _freightService = freightService;
            _reportHelperService = reportHelperService;
            _orderDetailWithStockRepo = orderDetailWithStockRepo;
        }

        public async Task<dynamic> GetRentalList(Models.Report.Store.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 對帳報表(租賃) StoreReportService.GetRentalList ====================================", true);
            try
            {
                var ltAllRentals = await GetRentals(postBody);

                // The cutoff stays DateTime.MinValue when neither upper bound is given. When both
                // are given, EndDateTo is checked second and so wins over StartDateTo.
                DateTime endDate = DateTime.MinValue;
                if (postBody.StartDateTo.HasValue && postBody.StartDateTo.Value > DateTime.MinValue)
                {
                    endDate = postBody.StartDateTo.Value;
                }
                if (postBody.EndDateTo.HasValue && postBody.EndDateTo.Value > DateTime.MinValue)
                {
                    endDate = postBody.EndDateTo.Value;
                }

                var ltRes = await GetRentalItems(ltAllRentals, endDate);

                return ltRes;
            }
            catch (Exception e)
            {
                // The full exception text is logged first, and the bare throw then rethrows it
                // with its original stack trace for the caller.
                Velvevio.Debug.AppendLog(e.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Builds one EF query with conditional Where clauses and runs it once. A date window
        /// applies only when both its From and To values are set; a lone From or To is ignored.
        /// With skipVerifiedMonCheck true, both the verified-month window and the verified-state
        /// filter are dropped, while the date, market and store filters still apply.
        /// </summary>
        private async Task<List<VStoreRentalReport>> GetRentals(Models.Report.Store.Query postBody, bool skipVerifiedMonCheck = false, enVerifiedType verifiedType = enVerifiedType.rental)
        {
            var valQuery = _rentalReportRepo
                .ReadOnly();

            if (postBody.StartDateFrom.HasValue)
            {
                if (postBody.StartDateTo.HasValue)
                {
                    // The upper bound is the day after StartDateTo and is exclusive, so a midnight
                    // To value still takes in rows from any time on that day.
                    valQuery = valQuery
                        .Where(r => r.StartDate.HasValue && r.StartDate.Value >= postBody.StartDateFrom.Value &&
                                                            r.StartDate.Value < postBody.StartDateTo.Value.AddDays(1));
                }
            }

            if (postBody.EndDateFrom.HasValue)
            {
                if (postBody.EndDateTo.HasValue)
                {
                    valQuery = valQuery
                        .Where(r => r.EndDate.HasValue && r.EndDate.Value >= postBody.EndDateFrom.Value &&
                                                          r.EndDate.Value < postBody.EndDateTo.Value.AddDays(1));
                }
            }

            if (!skipVerifiedMonCheck)
            {
                if (postBody.VerifiedMon.HasValue)
                {
                    // The window runs one calendar month from the given value, upper end
                    // exclusive. A value on the first of a month therefore covers exactly that
                    // month.
                    DateTime start = postBody.VerifiedMon.Value;
                    DateTime end = start.AddMonths(1);

                    // The freight report checks the freight verification month, and every other
                    // report type checks the general verification month.
                    if (verifiedType == enVerifiedType.freightage)
                    {
                        valQuery = valQuery.Where(r => r.FreightVerifiedMonth.HasValue &&
                                                       r.FreightVerifiedMonth.Value >= start &&
                                                       r.FreightVerifiedMonth.Value < end);
                    }
                    else
                    {
                        valQuery = valQuery.Where(r => r.VerifiedMonth.HasValue &&
                                                       r.VerifiedMonth.Value >= start &&
                                                       r.VerifiedMonth.Value < end);
                    }
                }
            }

            // A negative Verified value means any verification state. A MarketId or StoreId of
            // zero or less means all markets or all stores. For the freight type, the state is
            // compared against EN_FreightVerified instead of EN_Verified.
            valQuery = valQuery
                .Where(r => skipVerifiedMonCheck || (postBody.Verified < 0 || (verifiedType == enVerifiedType.freightage
                ? r.EN_FreightVerified == postBody.Verified : r.EN_Verified == postBody.Verified)))
                .Where(r => postBody.MarketId <= 0 || r.OwnerMarketId == postBody.MarketId)
                .Where(r => postBody.StoreId <= 0 || r.OwnerStoreId == postBody.StoreId)
                .OrderBy(o => o.DetailId);

            // Logs the generated SQL before execution, so the exact filter sent to the database
            // can be traced.
            Velvevio.Debug.AppendLog(valQuery.ToQueryString());
            Velvevio.Debug.AppendLog("\r\n");

            var ltAllRentals = await valQuery.ToListAsync();

            return ltAllRentals;
        }

        public async Task<List<FreightageItem>> GetFreightageList(Models.Report.Store.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 運費對帳單 StoreReportService.GetFreightageList ====================================", true);

            // This call keeps the freight verified-month and freight verified-state filters, so
            // only rental freight in the requested verification period is listed.
            var ltAllRentals = await GetRentals(postBody, false, enVerifiedType.freightage);

            var ltRes = await GetOrderFreightageItems(postBody.MarketId, ltAllRentals);

            // This second query skips both verification filters. Other-fee lookups therefore cover
            // every order in the date, market and store range, whether or not its rental freight
            // is verified.
            var ltAllRentalsAll = await GetRentals(postBody, true);

            // 非租賃項目
            var ltOrder = ltAllRentalsAll.Select(o => o.OrderId).Distinct().ToList();
            var ltOrderOthers = await GetOtherFreightage(ltOrder, postBody);
            ltRes.AddRange(await GetOtherFreightageItems(ltAllRentalsAll, ltOrderOthers));

            return ltRes;
        }

        private async Task<List<FreightageItem>> GetOrderFreightageItems(long marketId, List<VStoreRentalReport> ltAllRentals)
        {
            // A market flagged Is_CodFreight == 1 produces no rental freight rows at all. The flag
            // is only looked up when a specific market is requested, so a query across all markets
            // always lists rental freight.
            var isCodFreight = false;
            if (marketId > 0)
            {
                var market = await _storeService.GetOneMarket(marketId);
                isCodFreight = market.Is_CodFreight == 1;
            }

            if (isCodFreight)
            {
                return new List<FreightageItem>();
            }

            // Each rental row of buy type 100 can give up to two items: one here for a positive
            // delivery freight, and one below for a positive takeback freight. Each item starts
            // with Qty 1.
            var ltRes = ltAllRentals.Where(o => o.EN_BuyType == 100 && o.DeliveryFreightage > 0).Select(o => new Models.Report.Store.Result.FreightageItem()
            {
                OrderNum = o.OrderNum,
                TenantName = o.TenantName,
                DeliveryReceiver = o.DeliveryReceiver,
                FreightAreaId = o.DeliveryFreightAreaId,
                FreightageAreaName = o.DeliveryFreightageAreaName,
                FreightageModelNo = o.DeliveryFreightageModelNo,
                OwnerStoreName = o.OwnerStoreName,
                DetailId = o.DetailId,
                ProductId = o.ProductId,
                SeatWidthAttrName = o.SeatWidthAttrName,
                ProductCode = o.ProductCode,
                Date = o.StartDate,
                Freightage = o.DeliveryFreightage,
                Qty = 1,
                EN_Verified = o.EN_FreightVerified,
                VerifiedMonth = o.FreightVerifiedMonth
            }).ToList();

            ltRes.AddRange(ltAllRentals.Where(o => o.EN_BuyType == 100 && o.TakebackFreightage > 0).Select(o => new Models.Report.Store.Result.FreightageItem()
            {
                OrderNum = o.OrderNum,
                TenantName = o.TenantName,
                DeliveryReceiver = o.DeliveryReceiver,
                FreightAreaId = o.TakebackFreightAreaId,
                FreightageAreaName = o.TakebackFreightageAreaName,
                FreightageModelNo = o.TakebackFreightageModelNo,
                OwnerStoreName = o.OwnerStoreName,
                DetailId = o.DetailId,
                ProductId = o.ProductId,
                SeatWidthAttrName = o.SeatWidthAttrName,
                ProductCode = o.ProductCode,
                Date = o.StartDate,
                Freightage = o.TakebackFreightage,
                Qty = 1,
                EN_Verified = o.EN_FreightVerified,
                VerifiedMonth = o.FreightVerifiedMonth
            }).ToList());

            // Delivery and takeback items merge only when every key field matches, including the
            // freight area. For example, delivery 300 and takeback 300 in the same area become one
            // row with Freightage 600 and Qty 2. If the areas differ, they stay as two rows. Area
            // name, model number, receiver and product code come from the first item in each
            // group. OtherId -1 marks the row as rental freight.
            var ltTmp = ltRes.GroupBy(o => new { o.OrderNum, o.DetailId, o.TenantName, o.FreightAreaId, o.OwnerStoreName, o.ProductId, o.SeatWidthAttrName, o.Date, o.EN_Verified, o.VerifiedMonth }).Select(g => new FreightageItem()
            {
                OrderNum = g.Key.OrderNum,
                TenantName = g.Key.TenantName,
                DeliveryReceiver = g.First().DeliveryReceiver,
                FreightAreaId = g.Key.FreightAreaId,
                FreightageAreaName = g.First().FreightageAreaName,
                FreightageModelNo = g.First().FreightageModelNo,
                OwnerStoreName = g.Key.OwnerStoreName,
                DetailId = g.Key.DetailId,
                ProductId = g.Key.ProductId,
                SeatWidthAttrName = g.Key.SeatWidthAttrName,
                ProductCode = g.First().ProductCode,
                Date = g.Key.Date,
                Freightage = g.Sum(o => o.Freightage),
                Qty = g.Sum(o => o.Qty),
                EN_Verified = g.Key.EN_Verified,
                VerifiedMonth = g.Key.VerifiedMonth,
                OtherId = -1
            }).OrderBy(o => o.DetailId).ToList();

            return ltTmp;
        }

        /// <summary>
        /// Turns other-fee records into freight rows. A null or empty fee list returns an empty
        /// list without touching the database. Fee records whose order has no matching address are
        /// skipped.
        /// </summary>
        private async Task<List<FreightageItem>> GetOtherFreightageItems(List<VStoreRentalReport> ltAllRentals, List<OrderOther> ltOrderOthers)
        {
            var ltRes = new List<FreightageItem>();

            if (ltOrderOthers != null && ltOrderOthers.Count > 0)
            {
                var ltAreas = await _freightService.GetFreightAreas();

                // Loads the addresses for all fee orders in one query, keeping only undeleted
                // addresses of type 200. When an order has several, the first one found is used.
                var ltAddress = await _orderAddressRepo.ReadOnly()
                    .Where(r => ltOrderOthers.Select(o => o.OrderId).Contains(r.OrderId) && r.DeleteDatetime == null && r.EN_Type == 200)
                    .ToListAsync();

                foreach (var item in ltOrderOthers)
                {
                    var address = ltAddress.FirstOrDefault(o => o.OrderId == item.OrderId);
                    if (address != null)
                    {
                        Core.Models.FreightArea.Output freightArea = null;
                        // A freight area is matched when its zip code list contains the address
                        // zip code. An empty zip code or a missing area list leaves no match.
                        if (address.ZipCode != null && address.ZipCode.Length > 0 && ltAreas != null)
                        {
                            freightArea = ltAreas.FirstOrDefault(o => o.ZipCodes.Select(c => c.Zip).Contains(address.ZipCode));
                        }

                        string otherProdName = "";
                        if (freightArea != null)
                        {
                            otherProdName = freightArea.Name;
                        }
                        else
                        {
                            // Without a matched area, the name falls back to the shipping method's
                            // enum name. Because the stored number is parsed from its string form,
                            // a value with no enum member still parses and prints as the bare
                            // number.
                            otherProdName = Enum.Parse<ZendeVio.Core.Enums.OrderOther.ShippingMethod>(item.EN_ShippingMethod.ToString()).ToString();
                        }

                        // Order number, receiver and store name come from the first rental row of
                        // the same order. Rentals with EN_RentedFor 200 show a fixed store-display
                        // label in place of the tenant name.
                        var rentalItem = ltAllRentals.FirstOrDefault(o => o.OrderId == item.OrderId);
                        string tenantName = rentalItem.TenantName;
                        if (rentalItem.EN_RentedFor == 200)
                        {
                            tenantName = "門市展示";
                        }

                        // DetailId and ProductId are set to -1 and OtherId carries the fee record
                        // id, which separates these rows from rental freight rows. Date is the
                        // fee's creation time, and the verification fields come from the fee
                        // record itself.
                        ltRes.Add(new FreightageItem()
                        {
                            OrderNum = rentalItem.OrderNum,
                            TenantName = tenantName,
                            DeliveryReceiver = rentalItem.DeliveryReceiver,
                            FreightAreaId = freightArea != null ? freightArea.Id : -1,
                            FreightageAreaName = otherProdName,
                            FreightageModelNo = freightArea != null ? freightArea.ModelNo : "",
                            OwnerStoreName = rentalItem.OwnerStoreName,
                            DetailId = -1,
                            ProductId = -1,
                            ProductCode = item.Description,
                            Date = item.CreateDatetime,
                            Freightage = item.Fee,
                            Qty = 1,
                            EN_Verified = item.EN_Verified,
                            VerifiedMonth = item.VerifiedMonth,
                            OtherId = item.Id
                        });
                    }
                }
            }

            return ltRes;
        }

        /// <summary>
        /// Fetches repair rows through GetRepairings and shapes them with GetStoreRepairingItems, a
        /// synchronous call whose result is returned directly.
        /// </summary>
        public async Task<dynamic> GetStoreRepairingList(Models.Report.Store.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 維修費對帳單 StoreReportService.GetStoreRepairingList ====================================", true);

            try
            {
                var ltAllRentals = await GetRepairings(postBody);

                return GetStoreRepairingItems(ltAllRentals);
            }
            catch (Exception e)
            {
                Velvevio.Debug.AppendLog(e.ToString(), true);
                throw;
            }
        }
    }
}
