/*
 * Builds store-report data for rental transfers and for invoice-application sheets out of rental
 * report rows. GetTransferItems copies transfer rows into ReportStoreBill objects and loads the
 * order details behind their order numbers. It then groups the rows per order, product,
 * verification and buy type, and gives each group a first date taken from its original detail. The
 * two public invoice methods load rentals through GetRentals with the rental verified type, fetch
 * the store and market, and hand them to a private builder. Each builder filters rows, groups them
 * by product and buy type, orders them by buy type then product code, and dates the sheet in the
 * ROC calendar year.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using ZendeVio.Admin.Models.Export;
using ZendeVio.Admin.Models.Report.Equipment.Result;
using ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Admin.Models.Report.Store.Enum;
using ZendeVio.Admin.Models.Report.Store.Result;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.Services
{
    public partial class StoreReportService : IStoreReportService
    {
        /// <summary>
        /// Repositories used only to look up non-deleted order mains and their details when
        /// resolving a transfer item's first date.
        /// </summary>
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IStoreService _storeService;

        /// <summary>
        /// Supplies the invoice buyer block built from the market and store.
        /// </summary>
        private readonly IReportHelperService _reportHelperService;
        /// <summary>
        /// Returns one TransferItem per group of rows sharing order number, product, verification
        /// flag, verified month and buy type. Exceptions are logged and rethrown.
        /// </summary>
        private async Task<List<TransferItem>> GetTransferItems(List<VStoreTransferReport> ltAllRentals, DateTime endDate)
        {
            Velvevio.Debug.AppendLog("---- GetTransferItems ----");
            var ltRes = new List<TransferItem>();
            try
            {
                var ltAll = new List<ReportStoreBill>();
                foreach (VStoreTransferReport item in ltAllRentals)
                {
                    var obj = new ReportStoreBill();
                    ConvertHelper.Reflection(obj, item);
                    ltAll.Add(obj);
                }

                // Resolves order number to OrderMain ids to OrderDetail rows in two queries. An
                // empty input yields empty Contains lists, so no details are loaded and every item
                // falls back to its own start date.
                List<string> ltOrderNums = ltAll.Select(o => o.GroupOrderNum).Distinct().ToList();
                List<long> ltOrderMainIdAll = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderNums.Contains(r.OrderNum)).Select(r => r.Id).ToListAsync();
                List<OrderDetail> ltODAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainIdAll.Contains(r.OrderId)).ToListAsync();


                // Within a group, StartDate is the earliest and EndDate the latest row. EN_Status
                // comes from the row with the highest DetailId, and most other fields come from
                // the first row. OriginalDetailId is the first positive value, or 0 when no row
                // has one.
                var ltQ = ltAll
                    .GroupBy(o => new { o.GroupOrderNum, o.ProductId, o.EN_Verified, o.VerifiedMonth, o.EN_BuyType })
                    .Select(g => new TransferItem()
                    {
                        OrderIds = g.Select(o => o.OrderId).Distinct().ToList(),
                        OrderNum = g.Key.GroupOrderNum,
                        TenantName = g.First().TenantName,
                        DeliveryReceiver = g.First().DeliveryReceiver,
                        OwnerStoreId = g.First().OwnerStoreId,
                        OwnerStoreName = g.First().OwnerStoreName,
                        OrderDetailIds = g.Select(o => o.DetailId).ToList(),
                        OriginalDetailId = g.Where(o => o.OriginalDetailId > 0).Select(o => o.OriginalDetailId).FirstOrDefault(),
                        ParentProductId = g.First().ParentProductId,
                        ProductId = g.Key.ProductId,
                        EN_Recovery = g.First().EN_Recovery,
                        ProductCode = g.First().ProductCode,
                        SeatWidthAttrName = g.First().SeatWidthAttrName,
                        StartDate = g.Min(o => o.StartDate),
                        EndDate = g.Max(o => o.EndDate),
                        EN_PeriodType = g.First().EN_PeriodType,
                        UnitPrice = g.First().UnitPrice,
                        Cost = g.First().Cost,
                        Qty = g.First().Qty,
                        EN_BuyType = g.Key.EN_BuyType,
                        EN_Status = g.OrderByDescending(o => o.DetailId).First().EN_Status,
                        EN_Verified = g.Key.EN_Verified,
                        VerifiedMonth = g.Key.VerifiedMonth
                    });
                Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltQ));
                foreach (var obj in ltQ)
                {
                    var newObj = new TransferItem();
                    // Copies the grouped item into a fresh object so FirstDate can be set on it.
                    ConvertHelper.Reflection(newObj, obj);

                    //起始起運日是最初那筆開始用
                    var OD = ltODAll.FirstOrDefault(o => o.Id == obj.OriginalDetailId);
                    // Example: if the group's OriginalDetailId is 12 and detail 12 was loaded,
                    // FirstDate is that detail's StartDate. With OriginalDetailId 0 or a detail
                    // that was not loaded, FirstDate is the group's earliest StartDate.
                    if (OD != null)
                    {
                        newObj.FirstDate = OD.StartDate;
                    }
                    else
                    {
                        newObj.FirstDate = newObj.StartDate;
                    }
                    ltRes.Add(newObj);
                }

            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                // A bare throw keeps the original stack trace after the log entry.
                throw;
            }
            return ltRes;
        }

        //性質二狀態二：租賃發票開立申請單
        public async Task<object> GetRentalInvoiceList(ZendeVio.Admin.Models.Report.Store.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 租賃發票開立申請單 StoreReportService.GetInvoiceList ====================================");

            // Rows come through GetRentals with the rental verified type.
            var ltAll = await GetRentals(postBody, false, StoreReportService.enVerifiedType.rental);

            Store store = await _storeService.GetOne(postBody.StoreId);
            // Market is nullable; the invoice builder reads its consumable-fee flag through a
            // null-conditional, so a missing market counts as flag off.
            Market? market = await _storeService.GetOneMarket(postBody.MarketId);

            var data = GetRentalInvoiceObj(ltAll, market, store);
            return data;
        }
        private InvoiceObj GetRentalInvoiceObj(List<VStoreRentalReport> ltAllRentals, Market market, Store store)
        {
            // True only when a market is present and its Is_CodConsumableFee equals 1.
            bool isConsumableFee = market?.Is_CodConsumableFee == 1;

            // When the market flag is set, the set stays empty and no add-on rows are dropped for
            // this reason. Otherwise it holds products bought as MainProduct with a ConsumableFee
            // above zero.
            HashSet<long> ltMainProductIdsWithConsumableFee = isConsumableFee ? new() : ltAllRentals.Where(o => o.EN_BuyType == (int)enumReportBuyType.MainProduct && (o.ConsumableFee ?? 0) > 0)
                                                .Select(o => o.ProductId)
                                                .ToHashSet();

            // Keeps delivery rentals, removes NoRent rows, and removes Additional rows whose
            // parent product is in the set above. Example: main product 10 with ConsumableFee 50
            // removes an Additional row whose ParentProductId is 10.
            ltAllRentals = ltAllRentals
                .Where(o => o.EN_RentedFor == (int)enRentedFor.Delivery
                    && o.EN_BuyType != (int)enumReportBuyType.NoRent
                    && !(o.EN_BuyType == (int)enumReportBuyType.Additional && ltMainProductIdsWithConsumableFee.Contains(o.ParentProductId))
                ).ToList();

            List<Rentaltem> ltAll = new();
            foreach (var obj in ltAllRentals)
            {
                var newObj = new Rentaltem();
                ConvertHelper.Reflection(newObj, obj);
                ltAll.Add(newObj);
            }
            Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })));
            // Qty is the first row's Qty times the sum of PeriodQty across the group, except buy
            // type 500, which uses a factor of 1. Example: Qty 2 over three rows with PeriodQty 1
            // each gives 6. ReceivedAmt is the first row's Cost, not a sum.
            var ltQ = ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })
                .Select(g => new InvoiceItem()
                {
                    IsFreightage = false,
                    ProductId = g.Key.ProductId,
                    ProductCode = g.First().ProductCode,
                    ModelNo = g.First().ModelNo,
                    Qty = g.First().Qty * (g.First().EN_BuyType == 500 ? 1 : g.Sum(r => r.PeriodQty)),
                    ReceivedAmt = g.First().Cost,
                    EN_BuyType = g.First().EN_BuyType //暫時為EN_BuyType == 500
                })
                .OrderBy(o => o.EN_BuyType)
                .ThenBy(o => o.ProductCode)
                .ToList();

            InvoiceBuyer buyer = _reportHelperService.SetInvoiceBuyer(market, store);

            var obj = new InvoiceObj()
            {
                ApplyDate = (DateTime.Today.Year - 1911) + DateTime.Today.ToString(".MM.dd"),
                Buyer = buyer,
                List = ltQ
            };
            return obj;
        }

        //Properit　性質二狀態二：加購發票開立申請單
        public async Task<object> GetAdditionInvoiceList(ZendeVio.Admin.Models.Report.Store.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 加購發票開立申請單 StoreReportService.GetAdditionInvoiceList ====================================");

            var ltAll = await GetRentals(postBody, false, StoreReportService.enVerifiedType.rental);

            Store store = await _storeService.GetOne(postBody.StoreId);
            Market? market = await _storeService.GetOneMarket(postBody.MarketId);

            var data = GetAdditionInvoiceObj(ltAll, market, store);
            return data;
        }
        private InvoiceObj GetAdditionInvoiceObj(List<VStoreRentalReport> ltAllRentals, Market market, Store store)
        {
            // Only NoRent rows feed the addition invoice, which is the complement of the rental
            // invoice's NoRent exclusion.
            ltAllRentals = ltAllRentals.Where(o => o.EN_BuyType == (int)enumReportBuyType.NoRent).ToList();

            List<Rentaltem> ltAll = new();
            foreach (var obj in ltAllRentals)
            {
                var newObj = new Rentaltem();
                ConvertHelper.Reflection(newObj, obj);
                ltAll.Add(newObj);
            }
            Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })));
            // Unlike the rental sheet, Qty here is the plain sum of row quantities with no period
            // multiplier. ReceivedAmt is still taken from the first row's Cost.
            var ltQ = ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })
                .Select(g => new InvoiceItem()
                {
                    IsFreightage = false,
                    ProductId = g.Key.ProductId,
                    ProductCode = g.First().ProductCode,
                    ModelNo = g.First().ModelNo,
                    Qty = g.Sum(r => r.Qty),
                    ReceivedAmt = g.First().Cost,
                    EN_BuyType = g.First().EN_BuyType //暫時為EN_BuyType == 500
                })
                .OrderBy(o => o.EN_BuyType)
                .ThenBy(o => o.ProductCode)
                .ToList();

            InvoiceBuyer buyer = _reportHelperService.SetInvoiceBuyer(market, store);

            var obj = new InvoiceObj()
            {
                ApplyDate = (DateTime.Today.Year - 1911) + DateTime.Today.ToString(".MM.dd"),
                Buyer = buyer,
                List = ltQ
            };
            return obj;
        }
    }
}
