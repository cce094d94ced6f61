/*
 * Builds a store's report data for one market: invoice application data for freight, repair and
 * consumable fees, and a full Excel workbook. Each public method gathers rental, repair or fee
 * records through the class's other query helpers and loads the store and market records. It then
 * passes the lists to a private builder, which groups them into InvoiceItem lines with a buyer and
 * an apply date. GetExport repeats the same gathering steps and passes the shared lists to a
 * series of sheet writers on one XSSFWorkbook. Three of the four public methods log any exception
 * text and rethrow it.
 */
using ZendeVio.Admin.Constant.Language;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Constant.DBEnum;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Linq;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Freight lines come from two sources that are merged into one list before grouping: items
        /// built from the freight-type rentals, and extra freight recorded against the orders of
        /// the rental-type rentals. The returned object is an InvoiceObj.
        /// </summary>
        public async Task<object> GetFreightageInvoiceList(Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog($"=================================== 運費發票開立申請單 StoreReportService.{nameof(GetFreightageInvoiceList)} ====================================", true);

                // 取得 Rentals (運費)
                var ltRetals = await GetRentals(postBody, false, enVerifiedType.freightage);

                // 取得 FreightageItems (運費清單)
                var ltFreightageItems = await GetOrderFreightageItems(postBody.MarketId, ltRetals);

                // 取得租賃表
                var ltAllRentals = await GetRentals(postBody, true, enVerifiedType.rental);

                // 取得OrderIds
                var orderIds = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();

                // 取得其他物件運費清單
                var ltOtherFreightage = await GetOtherFreightage(orderIds, postBody);

                // 取得其他物件運費項目清單
                ltFreightageItems.AddRange(await GetOtherFreightageItems(ltAllRentals, ltOtherFreightage));

                // 取得銷售單位
                var store = await _storeService.GetOne(postBody.StoreId);

                // 取得市場單位
                var market = await _storeService.GetOneMarket(postBody.MarketId);

                // 取得運費開立發票資料
                return GetFreightageInvoiceObj(ltFreightageItems, market, store);
            }
            catch (Exception ex)
            {
                // The rethrow keeps the original stack trace for the caller after the full
                // exception text is logged.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Items with zero freight are dropped. The rest are grouped by area, freight type and unit
        /// freight. Each group's quantities are summed, its name, model number and unit freight
        /// come from the first member, and the lines are sorted by ProductCode. For example, three
        /// items in one area and type at the same unit freight with quantities 2, 1 and 4 become
        /// one line of quantity 7. Every kept item needs a FreightAreaId, because reading .Value on
        /// a null id throws InvalidOperationException.
        /// </summary>
        private InvoiceObj GetFreightageInvoiceObj(List<FreightageItem> ltFreightageItems, Market market, Store store)
        {
            // 取得運費發票開立清單
            var ltInvoiceItems = ltFreightageItems
                .Where(o => o.Freightage != 0)
                .Select(o => new FreightageItem
                {
                    FreightAreaId = o.FreightAreaId,
                    FreightageAreaName = o.FreightageAreaName,
                    FreightageModelNo = o.FreightageModelNo,
                    FreightTypeId = o.FreightTypeId,
                    Freightage = o.Freightage,
                    Qty = o.Qty
                })
                .OrderBy(o => o.DetailId)
                .ToList()
                .GroupBy(o => new { o.FreightAreaId, o.FreightTypeId, o.UnitFreightage })
                .Select(g => new InvoiceItem()
                {
                    IsFreightage = true,
                    ProductId = g.Key.FreightAreaId.Value,
                    ProductCode = g.First().FreightageAreaName,
                    ModelNo = g.First().FreightageModelNo,
                    Qty = g.Sum(r => r.Qty),
                    ReceivedAmt = g.First().UnitFreightage
                })
                .OrderBy(o => o.ProductCode)
                .ToList();

            //開立發票買方資料
            var buyer = _reportHelperService.SetInvoiceBuyer(market, store);

            // 取得申請日期
            var applyDate = $@"{DateTime.Today.Year - 1911}{DateTime.Today.ToString(".MM.dd")}";

            // ApplyDate subtracts 1911 from the server's local year and appends the two-digit
            // month and day after dots, so a year of 2030 gives the prefix 119.
            return new InvoiceObj
            {
                ApplyDate = applyDate,
                Buyer = buyer,
                List = ltInvoiceItems
            };
        }

        public async Task<object> GetRepairingInvoiceList(Query postBody)
        {
            Velvevio.Debug.AppendLog($"=================================== 維修費發票開立申請單 StoreReportService.{nameof(GetRepairingInvoiceList)} ====================================", true);

            // 取得維修列表全部項目
            var ltAll = await GetRepairings(postBody);

            // 取得銷售單位
            var store = await _storeService.GetOne(postBody.StoreId);

            // 取得市場單位
            var market = await _storeService.GetOneMarket(postBody.MarketId);

            // 取得維修費發票開立資料
            return GetRepairingInvoiceObj(ltAll, market, store);
        }

        private InvoiceObj GetRepairingInvoiceObj(List<VStoreRepairingReport> ltAllRepairs, Market market, Store store)
        {
            // 取得維修費發票開立清單
            var ltRepairingInvoiceItems = new List<InvoiceItem>();
            // An empty repair list yields an invoice with no lines, though it still has a buyer
            // and an apply date.
            if (ltAllRepairs.Count > 0)
            {
                // All repairs collapse into a single line with quantity 1 and the summed Fee, so
                // fees of 300 and 450 give one line of 750.
                ltRepairingInvoiceItems.Add(new InvoiceItem()
                {
                    IsRepair = true,
                    ProductCode = "--",
                    ModelNo = "",
                    Qty = 1,
                    ReceivedAmt = ltAllRepairs.Sum(o => o.Fee)
                });
            }

            //開立發票買方資料
            var buyer = _reportHelperService.SetInvoiceBuyer(market, store);

            // 取得申請日期
            var applyDate = $@"{DateTime.Today.Year - 1911}{DateTime.Today.ToString(".MM.dd")}";

            return new InvoiceObj
            {
                ApplyDate = applyDate,
                Buyer = buyer,
                List = ltRepairingInvoiceItems
            };
        }

        /// <summary>
        /// The consumable fee list merges fees built from the rental-type rentals with other fees
        /// recorded on those rentals' orders. GetExport makes the same calls with the same
        /// arguments, so both paths build the same list.
        /// </summary>
        public async Task<object> GetConsumableFeeInvoiceList(Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog($"=================================== 耗材費發票開立申請單 StoreReportService.{nameof(GetConsumableFeeInvoiceList)} ====================================", true);

                // 取得租賃表
                var ltAllRentals = await GetRentals(postBody, true, enVerifiedType.rental);

                // 取得耗材費清單
                var ltConsumableFeeItems = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAllRentals);

                // 取得物件其他費用 (耗材費
                var ltOrderIds = ltAllRentals.Select(o => o.OrderId).Distinct().ToList();
                // Removing duplicate order ids first means each order is passed only once to
                // GetConsumableFees.
                var ltOtherConsumableFee = await GetConsumableFees(ltOrderIds, postBody);
                // GetStoreConsumableFeeItems is synchronous and takes both the rentals and the
                // fetched fees. Its items go after the regular ones, and the builder later splits
                // the merged list by DetailId and OtherId.
                ltConsumableFeeItems.AddRange(GetStoreConsumableFeeItems(ltAllRentals, ltOtherConsumableFee));

                // 取得銷售單位
                var store = await _storeService.GetOne(postBody.StoreId);

                // 取得市場單位
                var market = await _storeService.GetOneMarket(postBody.MarketId);

                // 取得耗材費發票開立資料
                return GetConsumableFeeInvoiceObj(ltConsumableFeeItems, market, store);
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Per-product lines come from items with a positive DetailId. Items with a positive
        /// OtherId add one extra "--" line. An item with neither id positive appears in no line.
        /// </summary>
        private InvoiceObj GetConsumableFeeInvoiceObj(List<ConsumableFeeItem> ltConsumableFeeItems, Market market, Store store)
        {
            // 取得耗材費發票開立清單
            var ltInvoiceItems = new List<InvoiceItem>();
            // Empty input skips both steps, so the invoice has no lines.
            if (ltConsumableFeeItems.Count() > 0)
            {
                // Items are grouped by ProductId, with summed Qty and the first item's Fee as the
                // unit amount. For example, two items for one product with quantities 3 and 2 at
                // fee 40 give one line of quantity 5 at 40.
                ltInvoiceItems.AddRange(
                    ltConsumableFeeItems
                        .Where(o => o.DetailId > 0)
                        .GroupBy(o => o.ProductId)
                        .Select(g => new InvoiceItem()
                        {
                            IsFreightage = false,
                            IsConsumableFee = true,
                            ProductId = g.Key,
                            ProductCode = g.First().ProductCode,
                            ModelNo = g.First().ModelNo,
                            Qty = g.Sum(o => o.Qty),
                            ReceivedAmt = g.First().Fee
                        })
                        .ToList()
                );

                // This line's amount sums Subtotal, not Fee, so other fees with subtotals 100 and
                // 50 give one line of quantity 1 and amount 150.
                if (ltConsumableFeeItems.Any(o => o.OtherId > 0))
                {
                    ltInvoiceItems.Add(new InvoiceItem()
                    {
                        IsFreightage = false,
                        IsConsumableFee = true,
                        ProductCode = "--",
                        ModelNo = "",
                        Qty = 1,
                        ReceivedAmt = ltConsumableFeeItems.Where(o => o.OtherId > 0).Sum(o => o.Subtotal)
                    });
                }
            }

            //開立發票買方資料
            var invoiceBuyer = _reportHelperService.SetInvoiceBuyer(market, store);

            // 取得申請日期
            var applyDate = $@"{DateTime.Today.Year - 1911}{DateTime.Today.ToString(".MM.dd")}";

            return new InvoiceObj
            {
                ApplyDate = applyDate,
                Buyer = invoiceBuyer,
                List = ltInvoiceItems
            };
        }

        /// <summary>
        /// The rental items and the rental and addition invoice sheets use GetRentals with false.
        /// Freight extras and consumable fees use the list from GetRentals with true, which matches
        /// the standalone invoice methods. The freight and consumable lists each feed both their
        /// detail sheet and their invoice sheet. The raw repair list feeds the repair invoice
        /// sheet, and its mapped items feed the repair sheet.
        /// </summary>
        public async Task<XSSFWorkbook> GetExport(Query postBody)
        {
            try
            {
                Velvevio.Debug.AppendLog($"=================================== {nameof(StoreReportService)}.{nameof(GetExport)} ====================================", true);
                // Every Set call below writes into this one workbook in turn.
                XSSFWorkbook workbook = new XSSFWorkbook();

                // 取得市場單位
                var market = await _storeService.GetOneMarket(postBody.MarketId);

                // 取得銷售單位
                var store = await _storeService.GetOne(postBody.StoreId);

                #region 取得租賃及運費表格式:
                // 取得租賃表
                var ltAllRentals = await GetRentals(postBody, false, enVerifiedType.rental);

                // 取得租賃表-運費
                var ltAllRentalsFreightage = await GetRentals(postBody, false, enVerifiedType.freightage);

                // 取得運費清單
                var ltFreightageItems = await GetOrderFreightageItems(postBody.MarketId, ltAllRentalsFreightage);

                // 取得租賃表
                var ltAll = await GetRentals(postBody, true, enVerifiedType.rental);

                // 取得OrderIds
                var orderIds = ltAll.Select(o => o.OrderId).Distinct().ToList();

                // 取得其他物件運費清單，並加到運費清單
                var ltOtherFreightage = await GetOtherFreightage(orderIds, postBody);
                // Freight extras are fetched for the order ids of the true-flagged rental list, as
                // in GetFreightageInvoiceList.
                ltFreightageItems.AddRange(await GetOtherFreightageItems(ltAll, ltOtherFreightage));

                // 計算起迄日
                var endDate = DateTime.MinValue;
                // The end date starts as DateTime.MinValue. StartDateTo is taken if it is set, and
                // EndDateTo overrides it when it is also set. With neither set, GetRentalItems and
                // GetTransferItems both receive MinValue.
                if (postBody.StartDateTo != null && postBody.StartDateTo > DateTime.MinValue)
                    endDate = (DateTime)postBody.StartDateTo;
                if (postBody.EndDateTo != null && postBody.EndDateTo > DateTime.MinValue)
                    endDate = (DateTime)postBody.EndDateTo;

                // 取得租賃清單
                var ltRentalItems = await GetRentalItems(ltAllRentals, endDate);

                // 設置租賃表
                await SetRentalSheet(workbook, postBody, ltRentalItems, market, store);
                // 設置運費表
                await SetFreightageSheet(workbook, postBody, ltFreightageItems, market, store);
                #endregion

                #region 取得維修表格式:
                // 取得維修列表全部項目
                var ltAllRepairings = await GetRepairings(postBody);

                // 取得維修清單項目
                var ltRepairingItems = GetStoreRepairingItems(ltAllRepairings);

                // 設置維修表
                await SetRepairingSheet(workbook, postBody, ltRepairingItems, market, store);
                #endregion

                #region 取得耗材費表格式: 
                // 取得耗材費清單
                var ltConsumableFeeItems = await GetOrderConsumableFeeItems(postBody.MarketId, postBody.Verified, postBody.VerifiedMon, ltAll);

                // 取得物件其他費用(耗材費)，並加到耗材費清單
                var ltOtherConsumableFee = await GetConsumableFees(orderIds, postBody);
                // The orderIds computed above are reused here, so freight and consumable extras
                // cover the same orders.
                ltConsumableFeeItems.AddRange(GetStoreConsumableFeeItems(ltAll, ltOtherConsumableFee));

                // 設置耗材費表
                await SetConsumableFeeSheet(workbook, postBody, ltConsumableFeeItems, market, store);
                #endregion

                #region 取得發票格式:
                // 設置租賃費發票表
                await SetRentalInvoiceSheet(workbook, postBody, ltAllRentals, market, store);

                // 設置附加費發票表
                await SetAdditionInvoiceSheet(workbook, postBody, ltAllRentals, market, store);

                // 設置運費發票表
                await SetFreightageInvoiceSheet(workbook, postBody, ltFreightageItems, market, store);

                // 設置維修費發票表
                await SetRepairingInvoiceSheet(workbook, postBody, ltAllRepairings, market, store);

                // 設置耗材費發票表
                await SetConsumableFeeInvoiceSheet(workbook, postBody, ltConsumableFeeItems, market, store);
                #endregion

                #region 取得租賃轉入表格式:
                // 取得租賃轉入報表內容
                var ltAllTransfers = await GetTransfers(postBody);

                // 取得租賃轉入清單
                var ltTransferItems = await GetTransferItems(ltAllTransfers, endDate);

                // 設置轉入表
                await SetTransferSheet(workbook, postBody, ltTransferItems, market, store);
                #endregion

                // This line is reached only after all sheet writers finish; any exception along
                // the way is logged and rethrown, so no partly filled workbook is returned.
                return workbook;
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }
    }
}
