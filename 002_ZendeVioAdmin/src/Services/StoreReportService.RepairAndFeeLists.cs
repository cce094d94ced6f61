/*
 * Builds the store reconciliation lists for repair fees, consumable fees and referral transfers,
 * plus freight rows built from other-fee records. Each public list method logs a banner, queries a
 * read-only report view or repository using the filters in a Query body, maps the rows to report
 * items and returns them as object. Any exception is logged and rethrown. In the queries shown
 * here, a From/To date pair counts only when both ends are set, and To includes its whole day.
 * VerifiedMon selects one month, and a negative Verified or a non-positive MarketId or StoreId
 * means no filter. Consumable fees combine rows derived from rental order lines with rows from
 * separate fee records.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Order;
using static ZendeVio.Core.Enums.OrderOther;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.FreightArea;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using FreightArea = ZendeVio.Core.Models.FreightArea;
using Microsoft.EntityFrameworkCore;
using NPOI.OpenXmlFormats.Dml.Chart;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.Services
{
    /// <summary>
    /// 報表 StoreReportService
    /// </summary>
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Turns other-fee records into freight report rows, splitting each fee into a freight part
        /// and a floor-fee part. Only records whose order has a non-deleted address of the recovery
        /// (回收) type produce rows; the rest are skipped. Order details come from ltAllRentals,
        /// matched by OrderId.
        /// </summary>
        private async Task<List<FreightageItem>> GetOtherFreightageItems(List<VStoreRentalReport> ltAllRentals, List<OrderOther> ltOrderOthers)
        {
            var ltRes = new List<FreightageItem>();

            // A null or empty input returns an empty list without loading areas or addresses.
            if (ltOrderOthers != null && ltOrderOthers.Count > 0)
            {
                var ltAreas = await _freightService.GetFreightAreas();

                // Loads the recovery addresses for all records in one query. If an order has
                // several, the first returned is used below.
                var ltAddress = await _orderAddressRepo.ReadOnly().Where(r => ltOrderOthers.Select(o => o.OrderId).Contains(r.OrderId) && r.DeleteDatetime == null && r.EN_Type == (short)Core.Enums.OrderAddress.Type.回收).ToListAsync();

                foreach (var item in ltOrderOthers)
                {
                    OrderAddress address = ltAddress.FirstOrDefault(o => o.OrderId == item.OrderId);
                    if (address != null)
                    {
                        FreightArea.Output freightArea = null;
                        // A null or empty zip code, or a null area list, leaves the area unset.
                        // Otherwise the first area whose zip list contains the zip wins.
                        if (address.ZipCode != null && address.ZipCode.Length > 0 && ltAreas != null)
                        {
                            freightArea = ltAreas.FirstOrDefault(o => o.ZipCodes.Select(c => c.Zip).Contains(address.ZipCode));
                        }

                        string areaName = "";
                        if (freightArea != null)
                        {
                            areaName = freightArea.Name;
                        }
                        else
                        {
                            // Without a matching area, the name falls back to the ShippingMethod
                            // member name for the record's shipping method. Enum.Parse on a
                            // numeric string gives the member with that value, or just the number
                            // as text if no member has it.
                            areaName = ((ShippingMethod)Enum.Parse(typeof(ShippingMethod), item.EN_ShippingMethod.ToString())).ToString();
                        }

                        var order = ltAllRentals.FirstOrDefault(o => o.OrderId == item.OrderId);

                        string tenantName = order.TenantName;
                        // Orders rented for store display (門市展示) show that label instead of a
                        // tenant name.
                        if (order.EN_RentedFor == (short)Core.Enums.OrderMain.RentedFor.門市展示)
                        {
                            tenantName = "門市展示";
                        }

                        // Freight is what remains of Fee after the floor fee; for example, Fee
                        // 1500 with FloorFee 300 gives freight 1200.
                        var freightage = item.Fee - item.FloorFee;

                        // A freight row is added when freight remains, or when there is no floor
                        // fee at all, so a record with both values at zero still yields one
                        // zero-freight row. Fee 300 with FloorFee 300 yields no freight row, only
                        // the floor-fee row below.
                        if (freightage != decimal.Zero || item.FloorFee == decimal.Zero)
                        {
                            // DetailId and ProductId are -1 because the row comes from a fee
                            // record rather than an order line; OtherId links back to that record.
                            ltRes.Add(new FreightageItem
                            {
                                OrderNum = order.OrderNum,
                                TenantName = tenantName,
                                DeliveryReceiver = order.DeliveryReceiver,

                                FreightAreaId = freightArea != null ? freightArea.Id : -1,
                                FreightageAreaName = areaName,
                                FreightageModelNo = freightArea != null ? freightArea.ModelNo : "",
                                OwnerStoreName = order.OwnerStoreName,

                                DetailId = -1,
                                ProductId = -1,

                                ProductCode = item.Description,
                                Date = item.CreateDatetime,

                                Freightage = freightage,
                                Qty = 1,

                                EN_Verified = item.EN_Verified,
                                VerifiedMonth = item.VerifiedMonth,

                                OtherId = item.Id
                            });
                        }

                        // A non-zero floor fee gets its own row, named by FloorFeeName and flagged
                        // IsFloorFee. In the example above this gives two rows, of 1200 and 300.
                        if (item.FloorFee != decimal.Zero)
                        {
                            ltRes.Add(new FreightageItem
                            {
                                OrderNum = order.OrderNum,
                                TenantName = tenantName,
                                DeliveryReceiver = order.DeliveryReceiver,

                                FreightAreaId = -1,
                                FreightageAreaName = FloorFeeName,
                                FreightageModelNo = "",
                                OwnerStoreName = order.OwnerStoreName,

                                DetailId = -1,
                                ProductId = -1,

                                ProductCode = item.Description,
                                Date = item.CreateDatetime,

                                Freightage = item.FloorFee,
                                Qty = 1,

                                EN_Verified = item.EN_Verified,
                                VerifiedMonth = item.VerifiedMonth,

                                OtherId = item.Id,

                                IsFloorFee = true
                            });
                        }
                    }
                }
            }
            return ltRes;
        }

        /// <summary>
        /// 維修費對帳單列表
        /// </summary>
        /// <param name="postBody">庫存明細精靈Body</param>
        /// <returns>維修費對帳單列表</returns>
        public async Task<object> GetStoreRepairingList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 維修費對帳單 StoreReportService.GetStoreRepairingList ====================================");
            // Exceptions are logged with their full text and rethrown unchanged, so callers still
            // receive them.
            try
            {
                List<VStoreRepairingReport> ltAllRepairs = await GetRepairings(postBody);

                return GetStoreRepairingItems(ltAllRepairs);
            }
            catch (System.Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds the repair query against the repair report view. Filters combine with AND, and
        /// each optional filter is added only when its inputs are present.
        /// </summary>
        private async Task<List<VStoreRepairingReport>> GetRepairings(Query postBody)
        {
            var sql = _repairingReportRepo.ReadOnly();

            if (postBody.StartDateFrom.HasValue)
            {
                if (postBody.StartDateTo.HasValue)
                {
                    // Both the start-date and the end-date ranges are tested against RepaireDate,
                    // and each applies only when both of its ends are set. When both ranges are
                    // given, a row must fall in both. Adding one day to To and comparing with <
                    // includes the whole To day.
                    sql = sql.Where(r => r.RepaireDate.HasValue && r.RepaireDate.Value >= postBody.StartDateFrom!.Value && r.RepaireDate.Value < postBody.StartDateTo.Value.AddDays(1));
                }
            }

            if (postBody.EndDateFrom.HasValue)
            {
                if (postBody.EndDateTo.HasValue)
                {
                    sql = sql.Where(r => r.RepaireDate.HasValue && r.RepaireDate.Value >= postBody.EndDateFrom!.Value && r.RepaireDate.Value < postBody.EndDateTo.Value.AddDays(1));
                }
            }

            if (postBody.VerifiedMon.HasValue)
            {
                // VerifiedMon opens a one-month window, from that value up to but not including
                // one month later. Rows with no VerifiedMonth are dropped while this filter is
                // set.
                var start = postBody.VerifiedMon.Value;
                var end = start.AddMonths(1);
                sql = sql.Where(r => r.VerifiedMonth.HasValue && r.VerifiedMonth.Value >= start && r.VerifiedMonth.Value < end);
            }

            // The checks on postBody are translated into the query, so a disabled filter still
            // appears in the SQL as an always-true condition.
            sql = sql.Where(r => postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                .Where(r => postBody.MarketId <= 0 || r.OwnerMarketId == postBody.MarketId)
                .Where(r => postBody.StoreId <= 0 || r.OwnerStoreId == postBody.StoreId)
                .OrderBy(o => o.OtherId);

            // Writes the generated SQL to the debug log before it runs.
            Velvevio.Debug.AppendLog(sql.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);

            var ltAllRepairs = await sql.ToListAsync();

            return ltAllRepairs;
        }

        /// <summary>
        /// Copies every view row into a RepairingItem and sorts by OrderId, then OtherId, replacing
        /// the OtherId-only order from the query. An empty input gives an empty list.
        /// </summary>
        private List<RepairingItem> GetStoreRepairingItems(List<VStoreRepairingReport> ltAllRepairs)
        {
            var ltRes = ltAllRepairs.Select(o => new RepairingItem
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
            })
           .OrderBy(o => o.OrderId)
           .ThenBy(o => o.OtherId)
           .ToList();
            return ltRes;
        }

        /// <summary>
        /// 耗材費對帳單列表
        /// </summary>
        /// <param name="postBody">庫存明細精靈Body</param>
        /// <returns>耗材費對帳單列表</returns>
        public async Task<object> GetStoreConsumableFeeList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 耗材費對帳單 StoreReportService.GetStoreConsumableFeeList ====================================");

            try
            {
                // The same rental rows feed both parts of the list: rows derived from order lines,
                // and fee records looked up by the rentals' order ids.
                var ltAllRentals = await GetRentals(postBody, true, enVerifiedType.rental);

                var ltRes = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAllRentals);

                // Distinct keeps an order id from repeating when an order has several rental
                // lines.
                var ltOrderIds = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();

                var ltConsumableFees = await GetConsumableFees(ltOrderIds, postBody);

                // Fee-record rows are appended after the order-derived rows.
                ltRes.AddRange(GetStoreConsumableFeeItems(ltAllRentals, ltConsumableFees));

                return ltRes;
            }
            catch (System.Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Derives consumable-fee rows from rental order lines. A row is produced for each line
        /// whose ParentProductId is a main rental product carrying a consumable fee, priced at that
        /// line's product SalePrice.
        /// </summary>
        private async Task<List<ConsumableFeeItem>> GetOrderConsumableFeeItems(long marketId, int verified, DateTime? verifiedMon, List<VStoreRentalReport> ltAllRentals)
        {
            bool isCodConsumableFee = false;

            // When a market is given and its Is_CodConsumableFee flag is 1, no order-derived rows
            // are produced, though the caller still adds fee-record rows. Without a market filter
            // this check is skipped.
            if (marketId > 0)
            {
                var dbMarket = await _storeService.GetOneMarket(marketId);
                isCodConsumableFee = dbMarket.Is_CodConsumableFee == 1;
            }

            if (isCodConsumableFee)
            {
                return new List<ConsumableFeeItem>();
            }

            // Collects the product ids of main rental lines (租借_主產品) with a consumable fee above
            // zero.
            var ltMainProductIds = ltAllRentals
                .Where(o => o.EN_BuyType == (short)Core.Enums.OrderDetail.BuyType.租借_主產品 && o.ConsumableFee > 0)
                .Select(o => o.ProductId)
                .ToList();

            var ltVerified = ltAllRentals.Copy();

            // Verified and VerifiedMon are checked against the consumable-fee verification fields.
            // The month filter applies only when Verified is 0 or more, so with a negative
            // Verified, VerifiedMon is ignored here.
            if (verified >= 0)
            {
                ltVerified = ltVerified.Where(o => o.EN_ConsumableFeeVerified == verified).ToList();

                if (verifiedMon.HasValue)
                {
                    var start = verifiedMon.Value;
                    var end = start.AddMonths(1);

                    ltVerified = ltVerified.Where(r => r.ConsumableFeeVerifiedMonth.HasValue && r.ConsumableFeeVerifiedMonth.Value >= start && r.ConsumableFeeVerifiedMonth.Value < end).ToList();
                }
            }

            // The outer sequence is an in-memory list, so the join runs in memory. The product
            // query, limited to non-deleted products used by any rental line, executes when ToList
            // enumerates it. Lines whose product is missing or deleted drop out of the join.
            var ltRes = ltVerified.Where(o => ltMainProductIds.Contains(o.ParentProductId))
                .Join(_productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltAllRentals.Select(o => o.ProductId).Contains(r.Id)),
                    item => item.ProductId, product => product.Id,
                    (order, product) => new ConsumableFeeItem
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
                        Fee = (decimal)product.SalePrice,
                        Qty = order.Qty,
                        EN_Verified = order.EN_ConsumableFeeVerified,
                        VerifiedMonth = order.ConsumableFeeVerifiedMonth,
                    }).ToList();
            return ltRes;
        }

        /// <summary>
        /// Turns each fee record into a consumable-fee row attached to its rental order, with
        /// DetailId -1 showing there is no order line. A null or empty list gives an empty result.
        /// </summary>
        private List<ConsumableFeeItem> GetStoreConsumableFeeItems(List<VStoreRentalReport> ltAllRentals, List<OrderOther> ltOrderOthers)
        {
            var ltRes = new List<ConsumableFeeItem>();

            if (ltOrderOthers != null && ltOrderOthers.Count > 0)
            {
                foreach (var item in ltOrderOthers)
                {
                    var order = ltAllRentals.FirstOrDefault(o => o.OrderId == item.OrderId);

                    // If building a row throws, both input lists are dumped as JSON along with the
                    // record's order id, and the exception is rethrown.
                    try
                    {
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
                    catch (System.Exception ex)
                    {
                        Velvevio.Debug.AppendLog("ltAllRentals: \r\n" + JsonHelper.ToJson(ltAllRentals));
                        Velvevio.Debug.AppendLog("ltOrderOthers: \r\n" + JsonHelper.ToJson(ltOrderOthers));
                        Velvevio.Debug.AppendLog("item.OrderId: " + item.OrderId.ToString());
                        Velvevio.Debug.AppendLog(ex.ToString());
                        throw;
                    }
                }
            }
            return ltRes;
        }

        /// <summary>
        /// 對帳報表(轉介)
        /// </summary>
        /// <param name="postBody">庫存明細精靈Body</param>
        /// <returns>對帳報表(轉介)</returns>
        public async Task<object> GetTransferList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 對帳報表(轉介) StoreReportService.GetTransferList ====================================");
            try
            {
                var ltAllDbTransfers = await GetTransfers(postBody);

                // countDate starts at DateTime.MinValue and is set from StartDateTo. EndDateTo,
                // when also given, overrides it, so the end range's upper bound wins when both are
                // present.
                var countDate = DateTime.MinValue;
                if (postBody.StartDateTo is not null && postBody.StartDateTo > DateTime.MinValue)
                    countDate = postBody.StartDateTo.Value;
                if (postBody.EndDateTo is not null && postBody.EndDateTo > DateTime.MinValue)
                    countDate = postBody.EndDateTo.Value;

                var transferItems = await GetTransferItems(ltAllDbTransfers, countDate);
                return transferItems;
            }
            catch (System.Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Queries the transfer report view with a single Where clause and orders the rows by
        /// DetailId.
        /// </summary>
        private async Task<List<VStoreTransferReport>> GetTransfers(Query postBody)
        {
            var sql = _transferReportRepo.ReadOnly();

            // A row must match a complete date range: either both StartDate ends are set and
            // StartDate lies within them, or both EndDate ends are set and EndDate does. If
            // neither range is complete, no rows match. Values at DateTime.MinValue count as
            // unset, and the remaining filters follow the rules used for repairs.
            sql = sql.Where(r => (((postBody.StartDateFrom.HasValue && postBody.StartDateFrom > DateTime.MinValue && r.StartDate >= postBody.StartDateFrom) && (postBody.StartDateTo.HasValue && postBody.StartDateTo > DateTime.MinValue && r.StartDate < postBody.StartDateTo.Value.AddDays(1)))
                || ((postBody.EndDateFrom.HasValue && postBody.EndDateFrom > DateTime.MinValue && r.EndDate >= postBody.EndDateFrom) && (postBody.EndDateTo.HasValue && postBody.EndDateTo > DateTime.MinValue && r.EndDate < postBody.EndDateTo.Value.AddDays(1))))
                && (!postBody.VerifiedMon.HasValue || postBody.VerifiedMon <= DateTime.MinValue || (r.VerifiedMonth >= postBody.VerifiedMon && r.VerifiedMonth < postBody.VerifiedMon.Value.AddMonths(1)))
                && (postBody.Verified < 0 || r.EN_Verified == postBody.Verified)
                && (postBody.MarketId <= 0 || (postBody.MarketId > 0 && r.OwnerMarketId == postBody.MarketId))
                && (postBody.StoreId <= 0 || (postBody.StoreId > 0 && r.OwnerStoreId == postBody.StoreId))
            ).OrderBy(o => o.DetailId);

            // Logs the SQL before executing it.
            Velvevio.Debug.AppendLog(sql.ToQueryString(), false);
            Velvevio.Debug.AppendLog("\r\n", false);

            return await sql.ToListAsync();
        }
    }
}
