/*
 * Builds store reconciliation report data from a rental report view. GetRentals turns the
 * request's date ranges, verified month, verification status, market and store into one query
 * against that view, and both public methods start from its rows. GetRentalList passes those rows
 * and a cutoff date to GetRentalItems. GetFreightageList splits each row into delivery, takeback
 * and floor-fee charge items, merges them per detail, and then appends items built from other
 * freight charges on the same orders.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Services;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using ProductMain = ZendeVio.Core.Entities.ProductMain;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Report views and entity repositories, each injected through the constructor and only
        /// read from in the methods below.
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

        /// <summary>
        /// Label written into FreightageAreaName on every floor-fee item, since those items have no
        /// real freight area.
        /// </summary>
        private const string FloorFeeName = "樓層運費";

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
       IRepository<VOrderDetailWithStock> orderDetailWithStockRepo
       )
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

        /// <summary>
        /// 對帳報表
        /// </summary>
        public async Task<object> GetRentalList(Query postBody)
        {

            // Banner line that marks the start of this request in the debug log.
            Debug.AppendLog($"=================================== 對帳報表(租賃) StoreReportService.GetRentalList ====================================");

            try
            {


                // The default arguments make the verified-month and verification-status filters
                // use the rental fields, not the freight fields.
                var ltAllRentals = await GetRentals(postBody);

                // The cutoff starts at DateTime.MinValue. StartDateTo is used when set, but
                // EndDateTo replaces it whenever it is set, even if it is the earlier of the two.
                // If neither is set, MinValue is passed on.
                var latestDate = DateTime.MinValue;
                if (postBody.StartDateTo != null)
                    if (postBody.StartDateTo > DateTime.MinValue)
                        latestDate = postBody.StartDateTo.Value;
                if (postBody.EndDateTo != null)
                    if (postBody.EndDateTo > DateTime.MinValue)
                        latestDate = postBody.EndDateTo.Value;

                var ltRes = await GetRentalItems(ltAllRentals, latestDate);

                return ltRes;

            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows with throw; so the original stack trace is
                // kept for the caller.
                Debug.AppendLog($"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Filters are added to a lazy IQueryable and run as a single query only at ToListAsync.
        /// skipVerifiedMonCheck turns off both the verified-month filter and the
        /// verification-status filter.
        /// </summary>
        private async  Task<List<VStoreRentalReport>> GetRentals(Query postBody, bool skipVerifiedMonCheck = false, enVerifiedType verifiedType = enVerifiedType.rental)
        {
            // Starts from the repository's read-only query over the view; every Where below
            // narrows it.
            var que = _rentalReportRepo.ReadOnly();

            // The start-date range applies only when both From and To are set, so a single bound
            // on its own is ignored. To covers its whole day: a To at midnight of day D becomes
            // "before midnight of D+1", so any time on D still matches.
            if (postBody.StartDateFrom.HasValue)
            {
                if (postBody.StartDateTo.HasValue)
                {
                    que = que.Where(r =>
                        r.StartDate != null
                        &&
                        r.StartDate.Value >= postBody.StartDateFrom.Value
                        &&
                        r.StartDate.Value < postBody.StartDateTo.Value.AddDays(1)
                    );
                }
            }

            // Same both-bounds rule and whole-day end as the start-date range. While this filter
            // applies, rows with a null EndDate are excluded.
            if (postBody.EndDateFrom.HasValue)
            {
                if (postBody.EndDateTo.HasValue)
                {
                    que = que.Where(r =>
                        r.EndDate != null
                        &&
                        r.EndDate.Value >= postBody.EndDateFrom.Value
                        &&
                        r.EndDate.Value < postBody.EndDateTo.Value.AddDays(1)
                    );
                }
            }

            if (!skipVerifiedMonCheck)
            {
                if (postBody.VerifiedMon != null)
                {
                    // Month window [VerifiedMon, VerifiedMon + 1 month). A VerifiedMon on the 1st
                    // covers that calendar month; a mid-month value would run into the next month.
                    DateTime start = postBody.VerifiedMon.Value;
                    DateTime end = start.AddMonths(1);

                    // Freight reports test FreightVerifiedMonth; every other type tests
                    // VerifiedMonth.
                    if (verifiedType == enVerifiedType.freightage)
                    {
                        que = que.Where(r =>
                            r.FreightVerifiedMonth != null
                            &&
                            r.FreightVerifiedMonth.Value>=start
                            &&
                            r.FreightVerifiedMonth.Value<end
                        );
                    }
                    else
                    {
                        que = que.Where(r =>
                            r.VerifiedMonth != null
                            &&
                            r.VerifiedMonth.Value >= start
                            &&
                            r.VerifiedMonth.Value < end
                        );
                    }
                    
                }
            }



            // A Verified below zero means any status. Otherwise it is compared with
            // EN_FreightVerified or EN_Verified, depending on the type. A MarketId or StoreId of
            // zero or less leaves that filter off.
            que = que
                    .Where(r => (skipVerifiedMonCheck) || ( (postBody.Verified < 0) || (
                        verifiedType== enVerifiedType.freightage ? r.EN_FreightVerified == postBody.Verified: r.EN_Verified == postBody.Verified
                        )))
                    .Where(r => (postBody.MarketId <= 0) || (r.OwnerMarketId == postBody.MarketId))
                    .Where(r => (postBody.StoreId <= 0) || (r.OwnerStoreId == postBody.StoreId))
                    .OrderBy(o => o.DetailId)
                ;

            // Writes the SQL produced by EF Core for the finished query before it runs.
            Debug.AppendLog($"{que.ToQueryString()}", false);
            Debug.AppendLog($"\r\n", false);

            var ltRes = await que
                    .ToListAsync();

            return ltRes;
        }

        public async Task<List<Models.Report.Store.Result.FreightageItem>> GetFreightageList(Query postBody)
        {
            // Banner line for the freight statement request.
            Debug.AppendLog($"=================================== 運費對帳單 StoreReportService.GetFreightageList ====================================");

            // This first load filters by freight verification month and status, so order-level
            // freight items follow the freight verification state.
            var ltAllRentals = await GetRentals(postBody, false, enVerifiedType.freightage);

            var ltRes = await GetOrderFreightageItems(postBody.MarketId, ltAllRentals);
            // This second load drops the month and status filters, so verifiedType has no effect
            // here. Date, market and store filters still apply, so other charges are looked up for
            // every order in range whatever its verification.
            var ltAllRentalsVerifiedCheck = await GetRentals(postBody, true, enVerifiedType.rental);
            // Several view rows can share one OrderId; Distinct passes each order only once.
            var ltOrderIds = ltAllRentalsVerifiedCheck
                 .Select(o => o.OrderId)
                 .Distinct()
                 .ToList()
                 ;
            var ltOtherFreightage = await GetOtherFreightage(ltOrderIds, postBody);

            // Other-charge items are appended after the order-level items, so the order-level
            // items come first in the result.
            ltRes.AddRange(await GetOtherFreightageItems(ltAllRentalsVerifiedCheck, ltOtherFreightage));

            return ltRes;
        }

        private async Task<List<Models.Report.Store.Result.FreightageItem>> GetOrderFreightageItems(
            long marketId, List<VStoreRentalReport> ltAllRentals)
        {
            // The market is looked up only when a positive marketId is given. When its
            // Is_CodFreight equals 1, no order-level freight items are produced at all.
            var isMarketCodFreight = false;
            if (marketId > 0)
            {
                var market = await _storeService.GetOneMarket(marketId);
                isMarketCodFreight = (market.Is_CodFreight == 1);
            }

            if (isMarketCodFreight)
                return new List<Models.Report.Store.Result.FreightageItem>();

            // Delivery pass: rows whose EN_BuyType is 100 and that have a positive delivery
            // freightage give one item each, with Qty 1 and the delivery area fields.
            var ltRes = ltAllRentals
                    .Where(o => o.EN_BuyType == 100 && o.DeliveryFreightage > 0m)
                    .Select(o => new Models.Report.Store.Result.FreightageItem()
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
                    })
                    .ToList()
                ;

            // Takeback pass: same as delivery but with the takeback area and amount. Date is still
            // the rental StartDate, so it can merge with the delivery item below.
            ltRes.AddRange(
                    ltAllRentals
                    .Where(o => o.EN_BuyType == 100 && o.TakebackFreightage > 0m)
                    .Select(o => new Models.Report.Store.Result.FreightageItem()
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
                    })
                    .ToList()
                );

            // Floor-fee passes for delivery and takeback, each adding one Qty-1 item built by
            // NewFloorFeeItem.
            ltRes.AddRange(
                   ltAllRentals
                   .Where(o => o.EN_BuyType == 100 && o.DeliveryFloorFee > 0m)
                   .Select(o => NewFloorFeeItem(o, o.DeliveryFloorFee))
                   .ToList()
               );
            ltRes.AddRange(
                   ltAllRentals
                   .Where(o => o.EN_BuyType == 100 && o.TakebackFloorFee > 0m)
                   .Select(o => NewFloorFeeItem(o, o.TakebackFloorFee))
                   .ToList()
               );

            // Items are merged when detail, area, floor-fee flag, date and verification fields all
            // match, and their Freightage and Qty are summed. Example: delivery 300 and takeback
            // 300 in the same area become one item of 600 with Qty 2; in different areas they stay
            // two items. A delivery floor fee of 100 and a takeback fee of 50 merge into 150 with
            // Qty 2. Fields outside the key come from the group's first item. Each detail's
            // freight items sort before its floor-fee item (false before true).
            return ltRes
                    .GroupBy(o => new { o.OrderNum, o.DetailId, o.TenantName, o.FreightAreaId, o.IsFloorFee, o.OwnerStoreName, o.ProductId, o.SeatWidthAttrName, o.Date, o.EN_Verified, o.VerifiedMonth })
                    .Select(g => new Models.Report.Store.Result.FreightageItem()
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
                        OtherId = -1,
                        IsFloorFee = g.Key.IsFloorFee
                    })
                    .OrderBy(o => o.DetailId)
                    .ThenBy(o => o.IsFloorFee)
                    .ToList()
                ;
        }

        /// <summary>
        /// Every floor fee gets FreightAreaId -1 and an empty model number, so a detail's delivery
        /// and takeback floor fees share a group key and are merged.
        /// </summary>
        private static Models.Report.Store.Result.FreightageItem NewFloorFeeItem(VStoreRentalReport o, decimal fee)
        {
            return new Models.Report.Store.Result.FreightageItem()
            {
                OrderNum = o.OrderNum,
                TenantName = o.TenantName,
                DeliveryReceiver = o.DeliveryReceiver,

                FreightAreaId = -1,
                FreightageAreaName = FloorFeeName,
                FreightageModelNo = "",

                OwnerStoreName = o.OwnerStoreName,
                DetailId = o.DetailId,
                ProductId = o.ProductId,
                SeatWidthAttrName = o.SeatWidthAttrName,
                ProductCode = o.ProductCode,
                Date = o.StartDate,
                Freightage = fee,
                Qty = 1,
                EN_Verified = o.EN_FreightVerified,
                VerifiedMonth = o.FreightVerifiedMonth,
                IsFloorFee = true
            };
        }
    }
}
