/*
 * Builds reconciliation report lists for stores from read-only report views: repair fees,
 * consumable fees and transfers. Each query method starts from a repository's read-only queryable,
 * adds a filter for each criterion set in the posted Query, logs the generated SQL and then loads
 * the rows. The consumable fee list combines two sources: per-product fees derived from rental
 * rows joined to products, and extra order charges whose order number and names are copied from
 * the matching rental row. Public entry points log a banner, and on any exception they log it and
 * rethrow it unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Helpers;
using static Velvevio.StoreConstants;
using JsonSerializer = System.Text.Json.JsonSerializer;
using ZendeVio.Core.Services;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        private async Task<List<VStoreRepairingReport>> GetRepairings(Query postBody)
        {
            // The query is built in steps, and nothing is sent to the database until ToListAsync,
            // so each filter below becomes part of a single SQL statement.
            var q = _repairingReportRepo.ReadOnly();

            if (postBody.StartDateFrom != null)
            {
                // A date range is applied only when both its From and To are set; a lone bound is
                // ignored. The To bound is moved to the next day and compared with <, so a To at
                // midnight of some day keeps that whole day.
                if (postBody.StartDateTo != null)
                {
                    q = q.Where(r => r.RepaireDate != null && r.RepaireDate.Value >= postBody.StartDateFrom.Value && r.RepaireDate.Value < postBody.StartDateTo.Value.AddDays(1));
                }
            }

            if (postBody.EndDateFrom != null)
            {
                // Like the start pair, this range also tests RepaireDate and needs both bounds;
                // when both pairs are set, a row must fall inside both ranges.
                if (postBody.EndDateTo != null)
                {
                    q = q.Where(r => r.RepaireDate != null && r.RepaireDate.Value >= postBody.EndDateFrom.Value && r.RepaireDate.Value < postBody.EndDateTo.Value.AddDays(1));
                }
            }

            if (postBody.VerifiedMon != null)
            {
                // The window is one month from the given value, half-open, so the first of a month
                // covers exactly that month, and the 15th covers up to just before the 15th of the
                // next month.
                var start = postBody.VerifiedMon.Value;
                var end = start.AddMonths(1);
                q = q.Where(r => r.VerifiedMonth != null && r.VerifiedMonth >= start && r.VerifiedMonth < end);
            }

            // Negative Verified, and zero or negative MarketId or StoreId, mean no filter on that
            // column.
            q = q.Where(r => postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                 .Where(r => postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId))
                 .Where(r => postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
                 .OrderBy(o => o.OtherId);

            // The SQL is logged before it runs, so the exact statement is on record even when the
            // load fails.
            Velvevio.Debug.AppendLog(q.ToQueryString());
            Velvevio.Debug.AppendLog("\r\n");

            var ltAllOthers = await q.ToListAsync();
            return ltAllOthers;
        }

        //原結單時的維修費
        private List<RepairingItem> GetStoreRepairingItems(List<VStoreRepairingReport> ltAllRepairs)
        {
            // The rows are copied field by field into RepairingItem and then sorted in memory by
            // OrderId and then OtherId, which replaces the OtherId-only order from the query.
            var ltRes = ltAllRepairs.Select(o =>
            new RepairingItem()
            {
                OrderId = o.OrderId,
                OrderNum = o.OrderNum,
                TenantName = o.TenantName,
                DeliveryReceiver = o.DeliveryReceiver,
                OwnerStoreName = o.OwnerStoreName,
                OtherId = o.OtherId,
                Description = o.Description,
                Fee = o.Fee,
                EN_PaymentStatus = o.EN_PaymentStatus,
                PaymentDatetime = o.PaymentDatetime,
                EN_Type = o.EN_Type,
                RepaireDate = o.RepaireDate,
                EN_Verified = o.EN_Verified,
                VerifiedMonth = o.VerifiedMonth,
                Memo = o.Memo
            }).OrderBy(o => o.OrderId).ThenBy(o => o.OtherId)
            .ToList();

            return ltRes;
        }

        public async Task<object> GetStoreConsumableFeeList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 耗材費對帳單 StoreReportService.GetStoreConsumableFeeList ====================================", true);

            try
            {
                // Consumable fee items from rental rows come first, followed by extra charges on
                // the same orders. The result is a List<ConsumableFeeItem> returned as object.
                var ltAllRentals = await GetRentals(postBody, true, enVerifiedType.rental);

                var ltRes = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAllRentals);

                // Distinct keeps an order with several rental rows from being passed more than
                // once to the extra-charge lookup.
                var ltOrderIds = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();
                var ltAllOthers = await GetConsumableFees(ltOrderIds, postBody);

                ltRes.AddRange(GetStoreConsumableFeeItems(ltAllRentals, ltAllOthers));

                return ltRes;
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                // A bare throw rethrows the exception with its original stack trace after it has
                // been logged.
                throw;
            }
        }

        private async Task<List<ConsumableFeeItem>> GetOrderConsumableFeeItems(long marketId, int verified, DateTime? verifiedMon, List<VStoreRentalReport> ltAllRentals)
        {
            //如果是保健戰情室 則不顯示
            bool isCodConsumableFee = false;
            // With no market chosen (marketId <= 0), the flag stays false and fees are always
            // built.
            if (marketId > 0)
            {
                var market = await _storeService.GetOneMarket(marketId);
                isCodConsumableFee = market.Is_CodConsumableFee == 1;
            }
            if (isCodConsumableFee)
                return new List<ConsumableFeeItem>();

            // Main product ids are taken from the full rental list before the verified filters
            // below. A child row is therefore still kept when its main product's own row would
            // have been filtered out.
            var ltMainProductIds = ltAllRentals
                .Where(o => o.EN_BuyType == (int)enBuyType.附約 && o.ConsumableFee > 0)
                .Select(o => o.ProductId).ToList();

            //修正原來每筆出貨都計算耗材 應該為主商品所有數量一起計算耗材
            var q = NPOI.Util.ObjectExtensions.Copy(ltAllRentals);

            // The month filter is nested here, so VerifiedMon has no effect when verified is
            // negative.
            if (verified >= 0)
            {
                q = q.Where(o => o.EN_ConsumableFeeVerified == verified).ToList();
                if (verifiedMon != null)
                {
                    var start = verifiedMon.Value;
                    var end = start.AddMonths(1);
                    q = q.Where(r => r.ConsumableFeeVerifiedMonth != null && r.ConsumableFeeVerifiedMonth >= start && r.ConsumableFeeVerifiedMonth < end).ToList();
                }
            }

            // q is an in-memory list, so this is an in-memory join against the product query. That
            // query goes to the database once, limited to products not deleted and whose Id
            // appears in the rentals. Example: a main product P has ConsumableFee 500 and buy type
            // 附約, and its child row has ParentProductId P, ProductId C and Qty 2; if C's SalePrice
            // is 1200, the item gets Fee 1200 and Qty 2.
            var ltRes = q.Where(o => ltMainProductIds.Contains(o.ParentProductId))
                .Join(_productRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltAllRentals.Select(o => o.ProductId).Contains(r.Id)),
                    item => item.ProductId,
                    product => product.Id,
                    (order, product) => new ConsumableFeeItem()
                    {
                        OrderNum = order.OrderNum,
                        TenantName = order.TenantName,
                        DeliveryReceiver = order.DeliveryReceiver,
                        OwnerStoreName = order.OwnerStoreName,
                        DetailId = order.DetailId,
                        ProductId = order.ProductId,
                        ModelNo = order.ModelNo,
                        SeatWidthAttrName = order.SeatWidthAttrName,
                        ProductCode = order.ProductCode,
                        Date = order.StartDate,
                        Fee = (Decimal)product.SalePrice, //假設商品耗材年費都一致
                        Qty = order.Qty,
                        EN_Verified = order.EN_ConsumableFeeVerified,
                        VerifiedMonth = order.ConsumableFeeVerifiedMonth
                    })
                .ToList();

            return ltRes;
        }

        private List<ConsumableFeeItem> GetStoreConsumableFeeItems(List<VStoreRentalReport> ltAllRentals, List<OrderOther> ltOrderOthers)
        {
            var ltRes = new List<ConsumableFeeItem>();

            // A null or empty list of extra charges gives an empty result.
            if (ltOrderOthers != null && ltOrderOthers.Count > 0)
            {
                foreach (var item in ltOrderOthers)
                {
                    // The first rental row of the same order supplies the order number and names.
                    // With no matching row, order is null and reading it throws, which the catch
                    // below logs together with both input lists before rethrowing.
                    var order = ltAllRentals.FirstOrDefault(o => o.OrderId == item.OrderId);
                    try
                    {
                        // DetailId -1 marks rows that come from an extra charge rather than a
                        // product line; each charge counts as quantity 1, and its description is
                        // shown in the product code column.
                        ltRes.Add(new ConsumableFeeItem
                        {
                            OrderNum = order.OrderNum,
                            TenantName = order.TenantName,
                            DeliveryReceiver = order.DeliveryReceiver,
                            OwnerStoreName = order.OwnerStoreName,
                            DetailId = -1,
                            OtherId = item.Id,
                            ProductCode = item.Description,
                            Date = item.CreateDatetime,
                            Fee = item.Fee,
                            Qty = 1,
                            EN_Verified = item.EN_Verified,
                            VerifiedMonth = item.VerifiedMonth
                        });
                    }
                    catch (Exception ex)
                    {
                        Velvevio.Debug.AppendLog("ltAllRentals: \r\n" + ltAllRentals.ToJson(), true);
                        Velvevio.Debug.AppendLog("ltOrderOthers: \r\n" + ltOrderOthers.ToJson(), true);
                        Velvevio.Debug.AppendLog("item.OrderId: " + item.OrderId, true);
                        Velvevio.Debug.AppendLog(ex.ToString(), true);
                        throw;
                    }
                }
            }
            return ltRes;
        }

        public async Task<object> GetTransferList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 對帳報表(轉介) StoreReportService.GetTransferList ====================================", true);

            try
            {
                var ltAllTransfers = await GetTransfers(postBody);

                // When both are set, EndDateTo wins because it is checked last; with neither set,
                // DateTime.MinValue is passed on.
                var useDate = DateTime.MinValue;

                if (postBody.StartDateTo != null && postBody.StartDateTo > DateTime.MinValue)
                {
                    useDate = postBody.StartDateTo.Value;
                }

                if (postBody.EndDateTo != null && postBody.EndDateTo > DateTime.MinValue)
                {
                    useDate = postBody.EndDateTo.Value;
                }

                var ltRes = await GetTransferItems(ltAllTransfers, useDate);

                return ltRes;
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        private async Task<List<VStoreTransferReport>> GetTransfers(Query postBody)
        {
            // A row passes if it falls in the start-date range or the end-date range, and each
            // range needs both bounds set and later than DateTime.MinValue. If neither range is
            // complete, the condition is false for every row and nothing is returned. An unset or
            // minimum VerifiedMon skips the verified-month filter, and the results are ordered by
            // DetailId.
            var q = _transferReportRepo.ReadOnly()
                .Where(r => (postBody.StartDateFrom != null && postBody.StartDateFrom > DateTime.MinValue && r.StartDate >= postBody.StartDateFrom && postBody.StartDateTo != null && postBody.StartDateTo > DateTime.MinValue && r.StartDate < postBody.StartDateTo.Value.AddDays(1)) ||
                            (postBody.EndDateFrom != null && postBody.EndDateFrom > DateTime.MinValue && r.EndDate >= postBody.EndDateFrom && postBody.EndDateTo != null && postBody.EndDateTo > DateTime.MinValue && r.EndDate < postBody.EndDateTo.Value.AddDays(1)))

                .Where(r => postBody.VerifiedMon == null || postBody.VerifiedMon <= DateTime.MinValue || (postBody.VerifiedMon > DateTime.MinValue && r.VerifiedMonth >= postBody.VerifiedMon && r.VerifiedMonth < postBody.VerifiedMon.Value.AddMonths(1)))
                .Where(r => postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                .Where(r => postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId))
                .Where(r => postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
                .OrderBy(o => o.DetailId);

            Velvevio.Debug.AppendLog(q.ToQueryString());
            Velvevio.Debug.AppendLog("\r\n");

            var ltAllTransfers = await q.ToListAsync();
            return ltAllTransfers;
        }
    }
}
