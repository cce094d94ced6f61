/*
 * Builds invoice application data for freightage, repair and consumable fees, and builds an Excel
 * workbook that combines the report and invoice sheets for one store and market. Each public
 * method reads rentals, repairs or fees through the query helpers of this partial class. It then
 * loads the store and market and hands everything to a private builder or to the sheet writers.
 * The builders group the raw items into invoice lines and stamp the application date and buyer.
 * Freightage and consumable figures both rest on the order ids of rentals read without the
 * verified-month filter, so the invoice lists and the export stay consistent.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        public async Task<object> GetFreightageInvoiceList(Query postBody)
        {
            // Any failure is logged and rethrown with `throw;`, which keeps the original stack
            // trace for the caller.
            try
            {
                Velvevio.Debug.AppendLog("=================================== 運費發票開立申請單 StoreReportService.GetFreightageInvoiceList ====================================", true);
                // Freightage comes from two sources. This one covers rentals verified for
                // freightage in the verified month.
                var ltFreightageRentals = await GetRentals(postBody, skipVerifiedMonCheck: false, verifiedType: enVerifiedType.freightage);
                var ltFreightageItems = await GetOrderFreightageItems(postBody.MarketId, ltFreightageRentals);

                // The second source is other freightage, looked up for the orders of rentals
                // read without the verified-month filter.
                var ltAllRentals = await GetRentals(postBody, skipVerifiedMonCheck: true, verifiedType: enVerifiedType.rental);
                // Distinct removes duplicate order ids, since one order can have several rentals.
                var ltOrderId = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();
                var ltOtherFreightages = await GetOtherFreightage(ltOrderId, postBody);
                // The other freightage items are appended after the rental-based items, so both
                // sources reach the same grouping step.
                ltFreightageItems.AddRange(await GetOtherFreightageItems(ltAllRentals, ltOtherFreightages));

                var store = await _storeService.GetOne(postBody.StoreId);
                var market = await _storeService.GetOneMarket(postBody.MarketId);

                return GetFreightageInvoiceObj(ltFreightageItems, market, store);
            }
            catch (Exception e)
            {
                Velvevio.Debug.AppendLog(e.ToString(), true);
                throw;
            }
        }

        private InvoiceObj GetFreightageInvoiceObj(List<FreightageItem> ltFreightageItems, Market market, Store store)
        {
            // Lines with zero freightage are dropped before grouping so they never produce empty
            // invoice lines. Each kept item is copied into a new FreightageItem with only the
            // fields the invoice needs.
            var ltDistrictItems = ltFreightageItems
                .Where(o => o.Freightage != 0)
                .Select(o => new FreightageItem {
                    FreightAreaId = o.FreightAreaId,
                    FreightageAreaName = o.FreightageAreaName,
                    FreightageModelNo = o.FreightageModelNo,
                    FreightTypeId = o.FreightTypeId,
                    Freightage = o.Freightage,
                    Qty = o.Qty,
                    IsFloorFee = o.IsFloorFee,
                })
                .OrderBy(o => o.DetailId)
                .ToList();

            // One invoice line is made per combination of area, floor-fee flag, freight type and
            // unit freightage. Qty is summed, and the unit amount comes from the group's first
            // item. For example, two items for the same area, both at a unit of 100 with
            // quantities 2 and 3, become a single line with Qty 5 and ReceivedAmt 100.
            // FreightAreaId.Value throws if an item reaching here has no area id.
            var ltInvoiceItems = ltDistrictItems
                .GroupBy(o => new { o.FreightAreaId, o.IsFloorFee, o.FreightTypeId, o.UnitFreightage })
                .Select(g => new InvoiceItem
                {
                    IsFreightage = true,
                    ProductId = g.Key.FreightAreaId.Value,
                    ProductCode = g.First().FreightageAreaName,
                    ModelNo = g.First().FreightageModelNo,
                    Qty = g.Sum(r => r.Qty),
                    ReceivedAmt = g.First().UnitFreightage,
                })
                .OrderBy(o => o.ProductCode)
                .ToList();

            var buyer = _reportHelperService.SetInvoiceBuyer(market, store);
            // ApplyDate uses the Republic of China year, which is the Gregorian year minus 1911,
            // followed by month and day. For example, 2024-05-07 gives "113.05.07", because the
            // int is concatenated with the formatted string.
            return new InvoiceObj
            {
                ApplyDate = (DateTime.Today.Year - 1911) + DateTime.Today.ToString(".MM.dd"),
                Buyer = buyer,
                List = ltInvoiceItems
            };
        }

        /// <summary>
        /// Unlike the other two invoice list methods, this one has no try/catch, so exceptions
        /// propagate without being logged here.
        /// </summary>
        public async Task<object> GetRepairingInvoiceList(Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 維修費發票開立申請單 StoreReportService.GetRepairingInvoiceList ====================================", true);
            var ltAll = await GetRepairings(postBody);
            var store = await _storeService.GetOne(postBody.StoreId);
            var market = await _storeService.GetOneMarket(postBody.MarketId);
            return GetRepairingInvoiceObj(ltAll, market, store);
        }

        private InvoiceObj GetRepairingInvoiceObj(List<VStoreRepairingReport> ltAllRepairs, Market market, Store store)
        {
            var ltInvoiceItems = new List<InvoiceItem>();

            // All repairs collapse into one invoice line with Qty 1 and the total fee. When there
            // are no repairs, the list stays empty but the buyer and date are still returned.
            if (ltAllRepairs.Count > 0)
            {
                ltInvoiceItems.Add(new InvoiceItem
                {
                    IsRepair = true,
                    ProductCode = "--",
                    ModelNo = "",
                    Qty = 1,
                    ReceivedAmt = ltAllRepairs.Sum(o => o.Fee),
                });
            }

            var buyer = _reportHelperService.SetInvoiceBuyer(market, store);
            return new InvoiceObj
            {
                ApplyDate = (DateTime.Today.Year - 1911) + DateTime.Today.ToString(".MM.dd"),
                Buyer = buyer,
                List = ltInvoiceItems
            };
        }

        public async Task<object> GetConsumableFeeInvoiceList(Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog("=================================== 耗材費發票開立申請單 StoreReportService.GetConsumableFeeInvoiceList ====================================", true);
                var ltAllRentals = await GetRentals(postBody, skipVerifiedMonCheck: true, verifiedType: enVerifiedType.rental);
                // The verified flag and month from the query are passed through, even though the
                // rentals themselves were read without the verified-month filter.
                var ltConsumableFeeItems = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAllRentals);
                var ltOrderId = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();
                var ltOtherFees = await GetConsumableFees(ltOrderId, postBody);
                ltConsumableFeeItems.AddRange(GetStoreConsumableFeeItems(ltAllRentals, ltOtherFees));

                var store = await _storeService.GetOne(postBody.StoreId);
                var market = await _storeService.GetOneMarket(postBody.MarketId);
                return GetConsumableFeeInvoiceObj(ltConsumableFeeItems, market, store);
            }
            catch (Exception e)
            {
                Velvevio.Debug.AppendLog(e.ToString(), true);
                throw;
            }
        }

        private InvoiceObj GetConsumableFeeInvoiceObj(List<ConsumableFeeItem> ltConsumableFeeItems, Market market, Store store)
        {
            var ltInvoiceItems = new List<InvoiceItem>();

            if (ltConsumableFeeItems.Count > 0)
            {
                // Only items with a positive DetailId are grouped by product. Their quantities are
                // summed, and the first item's Fee serves as the unit amount. Items that differ in
                // Fee within one product are therefore billed at the first item's Fee.
                ltInvoiceItems.AddRange(ltConsumableFeeItems
                    .Where(o => o.DetailId > 0)
                    .GroupBy(o => o.ProductId)
                    .Select(g => new InvoiceItem
                    {
                        IsFreightage = false,
                        IsConsumableFee = true,
                        ProductId = g.Key,
                        ProductCode = g.First().ProductCode,
                        ModelNo = g.First().ModelNo,
                        Qty = g.Sum(o => o.Qty),
                        ReceivedAmt = g.First().Fee
                    })
                );

                // Items with a positive OtherId are not itemised. Their Subtotals are summed into
                // a single "--" line with Qty 1, and that line is added only when at least one
                // such item exists.
                if (ltConsumableFeeItems.Any(o => o.OtherId > 0))
                {
                    ltInvoiceItems.Add(new InvoiceItem
                    {
                        IsFreightage = false,
                        IsConsumableFee = true,
                        ProductCode = "--",
                        ModelNo = "",
                        Qty = 1,
                        ReceivedAmt = ltConsumableFeeItems.Where(o => o.OtherId > 0).Sum(o => o.Subtotal),
                    });
                }
            }

            var buyer = _reportHelperService.SetInvoiceBuyer(market, store);
            return new InvoiceObj
            {
                ApplyDate = (DateTime.Today.Year - 1911) + DateTime.Today.ToString(".MM.dd"),
                Buyer = buyer,
                List = ltInvoiceItems
            };
        }

        public async Task<XSSFWorkbook> GetExport(Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog("=================================== StoreReportService.GetExport ====================================", true);
                // One workbook is created here and passed to every sheet writer below, which fills
                // it in sequence.
                var wb = new XSSFWorkbook();

                var market = await _storeService.GetOneMarket(postBody.MarketId);
                var store = await _storeService.GetOne(postBody.StoreId);
                // This list keeps the verified-month filter. It feeds the rental sheet and the rental and
                // addition invoice sheets.
                var ltAllRentals = await GetRentals(postBody, skipVerifiedMonCheck: false, verifiedType: enVerifiedType.rental);

                // 運費
                var ltRentals = await GetRentals(postBody, skipVerifiedMonCheck: false, verifiedType: enVerifiedType.freightage);
                var ltFreightageItems = await GetOrderFreightageItems(postBody.MarketId, ltRentals);

                // This list, read without the verified-month filter, matches the one used by GetFreightageInvoiceList and
                // GetConsumableFeeInvoiceList. That keeps the export's freightage and consumable
                // figures consistent with those invoice lists.
                var ltAll = await GetRentals(postBody, skipVerifiedMonCheck: true, verifiedType: enVerifiedType.rental);
                var orderIds = ltAll.Select(o => o.OrderId).Distinct().ToList();
                var ltOtherFreightages = await GetOtherFreightage(orderIds, postBody);
                ltFreightageItems.AddRange(await GetOtherFreightageItems(ltAll, ltOtherFreightages));

                // The end date defaults to DateTime.MinValue when neither bound is set. If both
                // are set, EndDateTo wins because it is checked second. For example, StartDateTo
                // of March 31 and EndDateTo of April 30 give April 30.
                DateTime endDate = DateTime.MinValue;
                if (postBody.StartDateTo.HasValue && postBody.StartDateTo.GetValueOrDefault() > DateTime.MinValue)
                {
                    endDate = postBody.StartDateTo.Value;
                }
                if (postBody.EndDateTo.HasValue && postBody.EndDateTo.GetValueOrDefault() > DateTime.MinValue)
                {
                    endDate = postBody.EndDateTo.Value;
                }

                // The rental sheet uses the list read with the verified-month filter, while the
                // freightage sheet receives the combined items from both sources.
                var ltRentalItems = await GetRentalItems(ltAllRentals, endDate);
                await SetRentalSheet(wb, postBody, ltRentalItems, market, store);
                await SetFreightageSheet(wb, postBody, ltFreightageItems, market, store);

                // 維修
                var ltAllRepairings = await GetRepairings(postBody);
                // The raw repairs are kept for the repair invoice sheet, and this derived list
                // feeds only the repair report sheet.
                var ltRepairingItems = GetStoreRepairingItems(ltAllRepairings);
                await SetRepairingSheet(wb, postBody, ltRepairingItems, market, store);

                // 耗材費
                var ltConsumableFeeItems = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAll);
                // The order ids come from the rentals read without the verified-month filter, the same set used for
                // other freightage.
                var ltOtherFees = await GetConsumableFees(orderIds, postBody);
                // The consumable items built from both sources go to the consumable sheet and,
                // unchanged, to the consumable invoice sheet.
                ltConsumableFeeItems.AddRange(GetStoreConsumableFeeItems(ltAll, ltOtherFees));
                await SetConsumableFeeSheet(wb, postBody, ltConsumableFeeItems, market, store);

                // The rental and addition invoice sheets take the rentals read with the
                // verified-month filter. The freightage, repair and consumable invoice sheets
                // reuse the lists already built for their report sheets.
                await SetRentalInvoiceSheet(wb, postBody, ltAllRentals, market, store);
                await SetAdditionInvoiceSheet(wb, postBody, ltAllRentals, market, store);
                await SetFreightageInvoiceSheet(wb, postBody, ltFreightageItems, market, store);
                await SetRepairingInvoiceSheet(wb, postBody, ltAllRepairings, market, store);
                await SetConsumableFeeInvoiceSheet(wb, postBody, ltConsumableFeeItems, market, store);

                // 轉庫
                var ltTransferRentals = await GetTransfers(postBody);
                // Transfers use the same end date that was derived for the rental items.
                var ltTransferItems = await GetTransferItems(ltTransferRentals, endDate);
                await SetTransferSheet(wb, postBody, ltTransferItems, market, store);

                // The caller receives the filled workbook and is responsible for writing it out.
                return wb;
            }
            catch (Exception e)
            {
                Velvevio.Debug.AppendLog(e.ToString(), true);
                throw;
            }
        }

    }
}
