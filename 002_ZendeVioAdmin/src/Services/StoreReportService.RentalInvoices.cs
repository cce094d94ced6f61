/*
 * Builds store report data for rental transfers and for two invoice application forms, one for
 * rentals and one for add-on purchases. GetTransferItems turns transfer view rows into bills and
 * merges them per order, product, verification state, verified month and buy type. It then reads
 * the matching order tables to find each group's original detail and set its first date. The two
 * public invoice methods load rental rows, the store and the market, then pass them to private
 * builders. These builders filter by buy type, copy rows into report items, stamp an apply date
 * and buyer, and group the rows into invoice lines sorted by buy type and product code.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.Services;
public partial class StoreReportService: IStoreReportService
{
    /// <summary>
    /// Returns one TransferItem per merged group. Any failure is logged and rethrown, so callers
    /// still receive the exception.
    /// </summary>
    private async Task<List<Models.Report.Store.Result.TransferItem>> GetTransferItems(List<VStoreTransferReport> ltAllRentals, DateTime endDate)
    {
        Velvevio.Debug.AppendLog($"---- GetTransferItems ----");
        var ltRes = new List<Models.Report.Store.Result.TransferItem>();
        try
        {
            //合併(auto join 後重複的租賃紀錄因checkState關聯而不同，若是要計算總數量則會虛增)
            List<ReportStoreBill> ltAll = new();
            foreach (VStoreTransferReport item in ltAllRentals)
            {
                var bill = new ReportStoreBill();
                ConvertHelper.Reflection(bill, item);
                ltAll.Add(bill);
            }
            // The distinct group order numbers drive two queries: first the order mains that are
            // not deleted and have a matching OrderNum, then their details that are not deleted.
            // These details are only used below to find each group's original detail.
            var ltOrderNums = ltAll.Select(o => o.GroupOrderNum).Distinct().ToList();
            var ltOrderMainIdAll = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderNums.Contains(r.OrderNum)).Select(r => r.Id).ToListAsync();
            var ltDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainIdAll.Contains(r.OrderId)).ToListAsync();

            //合併所有租賃紀錄(相同主設備+確認月+合併單號)
            var ltRes2 = ltAll.GroupBy(o => new
            {
                o.GroupOrderNum
                , o.ProductId
                , o.EN_Verified
                , o.VerifiedMonth
                , o.EN_BuyType
            }).Select(g => new Models.Report.Store.Result.TransferItem
            {
                //setTransferData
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
                VerifiedMonth = g.Key.VerifiedMonth,
            });
            // ltRes2 is a lazy query, so the grouping runs once for this log and again in the loop
            // below. Within a group, the dates run from the earliest start to the latest end.
            // Status comes from the row with the highest DetailId, and OriginalDetailId is the
            // first positive value or 0 if there is none. The other fields come from the first
            // row.
            Velvevio.Debug.AppendLog($"{JsonHelper.ToJson(ltRes2)}");
            foreach (var item in ltRes2)
            {
                var billTransfer = new Models.Report.Store.Result.TransferItem();
                ConvertHelper.Reflection(billTransfer, item);
                //取出該租賃單主設備(原始起租單的明細)
                var ownerStatusOrder = ltDetailAll.FirstOrDefault(o => o.Id == item.OriginalDetailId);
                // FirstDate prefers the start date of the original detail. When OriginalDetailId
                // is 0 or no loaded detail has that id, the group's earliest StartDate is used
                // instead.
                if (ownerStatusOrder != null)
                {
                    billTransfer.FirstDate = ownerStatusOrder.StartDate;
                }
                else
                {
                    billTransfer.FirstDate = billTransfer.StartDate;
                }
                ltRes.Add(billTransfer);
            }
        }
        catch (Exception ex)
        {
            // A bare throw keeps the original exception and stack trace after logging.
            Velvevio.Debug.AppendLog($"{ex}", true);
            throw;
        }
        return ltRes;
    }

    /// <summary>
    /// 租賃發票開立申請單
    /// </summary>
    /// <param name="postBody">查詢條件(門市,市場,日期)</param>
    /// <returns></returns>
    public async Task<object> GetRentalInvoiceList(Models.Report.Store.Query postBody)
    {
        Velvevio.Debug.AppendLog($"=================================== 租賃發票開立申請單 {nameof(StoreReportService)}.{nameof(GetRentalInvoiceList)} ====================================");
        // GetRentals is called with false and the rental verified type. The store and market are
        // then loaded by the query's ids, and the market may be null.
        var ltAll = await GetRentals(postBody, false, enVerifiedType.rental);

        var store = await _storeService.GetOne(postBody.StoreId);
        Market? market = await _storeService.GetOneMarket(postBody.MarketId);
        return GetRentalInvoiceObj(ltAll, market, store);
    }

    /// <summary>
    /// 租賃發票開立申請單欄位設定
    /// </summary>
    /// <param name="ltAllRentals">租賃單明細</param>
    /// <returns></returns>
    private Models.Report.Store.Result.InvoiceObj GetRentalInvoiceObj(List<VStoreRentalReport> ltAllRentals, Market? market, Store store)
    {
        // A null market counts as not flagged. When the market is flagged, the set stays empty and
        // no buy type 200 row is dropped for a consumable fee. Otherwise the set holds the
        // ProductIds of buy type 100 rows that have a positive ConsumableFee.
        var isMarginAgreement10Percent = market?.Is_CodConsumableFee == 1;
        var ltMainProductIdsWithConsumableFee = isMarginAgreement10Percent
            ? new HashSet<long>()
            : ltAllRentals
                .Where(o => o.EN_BuyType == 100 && o.ConsumableFee > 0)
                .Select(o => o.ProductId)
                .ToHashSet();

        // Keeps rows whose EN_RentedFor is 100 and whose buy type is not 500, and drops buy type
        // 200 rows whose ParentProductId is in the set. Example: if a buy type 100 row for product
        // 7 carries a fee of 5, a buy type 200 row with parent 7 is removed.
        ltAllRentals = ltAllRentals
            .Where(o => o.EN_RentedFor == 100 && o.EN_BuyType != 500 && (o.EN_BuyType != 200 || !ltMainProductIdsWithConsumableFee.Contains(o.ParentProductId)))
            .ToList();

        List<Models.Report.Store.Result.Rentaltem> ltAll = new();
        foreach (var item in ltAllRentals)
        {
            var bill = new Models.Report.Store.Result.Rentaltem();
            ConvertHelper.Reflection(bill, item);
            ltAll.Add(bill);
        }
        Velvevio.Debug.AppendLog($"{JsonHelper.ToJson(ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType }))}");

        var res = new Models.Report.Store.Result.InvoiceObj();

        //共用-發票申請單home
        {
            DateTime reportTime = DateTime.Today;
            // ApplyDate is today's year minus 1911, followed by the month and day written as
            // .MM.dd.
            res.ApplyDate = (reportTime.Year - 1911).ToString() + reportTime.ToString(".MM.dd");
        }
        //共用-發票申請單收件者
        var buyer = _reportHelperService.SetInvoiceBuyer(market, store);
        res.Buyer = buyer;

        //private
        var ltFinalRes = ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })
            .Select(g => new Models.Report.Store.Result.InvoiceItem
            {
                //setObject
                IsFreightage = false,
                ProductId = g.Key.ProductId,
                ProductCode = g.First().ProductCode,
                ModelNo = g.First().ModelNo,
                Qty = g.First().Qty * (g.First().EN_BuyType == 500 ? 1 : g.Sum(r => r.PeriodQty)),
                ReceivedAmt = g.First().Cost,
                EN_BuyType = g.First().EN_BuyType
            }).OrderBy(o => o.EN_BuyType).ThenBy(o => o.ProductCode).ToList();
        // Each invoice line merges the rows of one ProductId and buy type. Because buy type 500
        // rows were filtered out above, Qty is always the first row's Qty times the summed
        // PeriodQty: a Qty of 2 with PeriodQty values 3 and 1 gives 8. ReceivedAmt is the first
        // row's Cost, and lines are ordered by buy type and then product code.
        res.List = ltFinalRes;

        return res;
    }
    
    /// <summary>
    /// 加購發票開立申請單
    /// </summary>
    /// <param name="postBody">查詢條件(門市,市場,日期)</param>
    /// <returns></returns>
    public async Task<object> GetAdditionInvoiceList(Models.Report.Store.Query postBody)
    {
        Velvevio.Debug.AppendLog($"=================================== 加購發票開立申請單 {nameof(StoreReportService)}.{nameof(GetAdditionInvoiceList)} ====================================");
        // Uses the same rental query as the rental form; the add-on builder then keeps only buy
        // type 500 rows.
        var ltAll = await GetRentals(postBody, false, enVerifiedType.rental);

        var store = await _storeService.GetOne(postBody.StoreId);
        Market? market = await _storeService.GetOneMarket(postBody.MarketId);
        return GetAdditionInvoiceObj(ltAll, market, store);
    }

    /// <summary>
    /// 加購發票開立申請單欄位設定
    /// </summary>
    /// <param name="ltAllRentals">租賃單明細</param>
    /// <returns></returns>
    private Models.Report.Store.Result.InvoiceObj GetAdditionInvoiceObj(List<VStoreRentalReport> ltAllRentals, Market? market, Store store)
    {
        // Unlike the rental form, there is no EN_RentedFor or consumable fee filter here, so every
        // buy type 500 row is kept.
        ltAllRentals = ltAllRentals
            .Where(o => o.EN_BuyType == 500)
            .ToList();

        List<Models.Report.Store.Result.Rentaltem> ltAll = new();
        foreach (var item in ltAllRentals)
        {
            var bill = new Models.Report.Store.Result.Rentaltem();
            ConvertHelper.Reflection(bill, item);
            ltAll.Add(bill);
        }
        Velvevio.Debug.AppendLog($"{JsonHelper.ToJson(ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType }))}");

        var res = new Models.Report.Store.Result.InvoiceObj();

        //共用-發票申請單home
        {
            DateTime reportTime = DateTime.Today;
            // Uses the same apply date rule as the rental form.
            res.ApplyDate = (reportTime.Year - 1911).ToString() + reportTime.ToString(".MM.dd");
        }
        //共用-發票申請單收件者
        var buyer = _reportHelperService.SetInvoiceBuyer(market, store);
        res.Buyer = buyer;

        //private
        var ltFinalRes = ltAll.GroupBy(o => new { o.ProductId, o.EN_BuyType })
            .Select(g => new Models.Report.Store.Result.InvoiceItem
            {
                //setObject
                IsFreightage = false,
                ProductId = g.Key.ProductId,
                ProductCode = g.First().ProductCode,
                ModelNo = g.First().ModelNo,
                Qty = g.Sum(r => r.Qty),
                ReceivedAmt = g.First().Cost,
                EN_BuyType = g.First().EN_BuyType
            }).OrderBy(o => o.EN_BuyType).ThenBy(o => o.ProductCode).ToList();
        // There is one line per ProductId and buy type. Qty is summed across the rows, so Qty
        // values of 1 and 2 give 3, and ReceivedAmt is the first row's Cost.
        res.List = ltFinalRes;

        return res;
    }
}
