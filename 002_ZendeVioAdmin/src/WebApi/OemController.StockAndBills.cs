/*
 * Admin API actions for OEM recycling freight, pending stock confirmation, stock lookups and
 * reconciliation bills; most actions check the caller's permission code through
 * AdminAuthorizeFilter and then pass the work to repositories or to _oemService, _stockService and
 * _adminService. The pending stock actions read the _pendingStockRepo view. ConfirmStock turns a
 * stock's current status into a confirmed event, then writes an event log and, for some events, a
 * stock status log inside one TransactionScope. The bill actions share one pattern: a MarketId of
 * -1 is first replaced by the caller's own market, and then the query goes to the OEM service.
 * Every write records _admin.Id as the acting user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Oem;
using static ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using static ZendeVio.Core.Enums.Oem.Stock;
using static ZendeVio.Core.Enums.Product;
using static ZendeVio.Core.Enums.ProductAttributes;
using static ZendeVio.Core.Enums.Report;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using static ZendeVio.Core.Models.OemStockService.Input;
using core = ZendeVio.Core;
using recycleEnum = ZendeVio.Core.Enums.Recycle;
using PendingStock = ZendeVio.Admin.Models.Oem.PendingStock;
using OemBill = ZendeVio.Admin.Models.Oem.Report.OemBill;
using Market = ZendeVio.Core.Entities.Market;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// Sets the freight type, area and charge on recycleMain from the market's freight table,
        /// then saves it. With a null or empty zip code, or with no freight rows for the market,
        /// the record is saved with -1, -1 and 0.
        /// </summary>
        private async Task UpdateRecycleFreightage(
            long marketId,
            string zipCode,
            List<long> productIds,
            RecycleMain recycleMain)
        {
            long freightTypeId = -1;
            long freightAreaId = -1;
            decimal freightage = 0;

            if (zipCode != null && zipCode.Length > 0)
            {
                // Deleted products are excluded, so their freight types cannot match a freight
                // row.
                var ltProducts = await _productMainRepo.Where(r => r.DeleteDatetime == null && productIds.Contains(r.Id)).ToListAsync();
                var ltRawFreightageData = await _oemService.GetFreights(marketId);

                if (ltRawFreightageData != null && ltRawFreightageData.Count > 0)
                {
                    Velvevio.Debug.AppendLog(ltRawFreightageData.ToJson(), true);

                    // Keeps rows for this zip whose freight type belongs to any of the products,
                    // and takes the highest charge. For example, if matching rows cost 120 and
                    // 200, the recycle is charged 200 with that row's type and area.
                    var freightageObj = ltRawFreightageData
                        .Where(o => o.Zip == zipCode
                            && ltProducts.Select(x => x.FreightTypeId).Contains(o.TypeId))
                        .OrderByDescending(o => o.Freightage)
                        .FirstOrDefault();

                    // A zip code with freight data but no matching row, which includes an empty
                    // productIds list, throws and leaves recycleMain unsaved.
                    if (freightageObj == null)
                    {
                        throw new CustomException<ApiStatus>((ApiStatus.ApiStatusEnum)834);
                    }

                    freightTypeId = freightageObj.TypeId;
                    freightAreaId = freightageObj.AreaId;
                    freightage = freightageObj.Freightage;
                }
            }

            recycleMain.FreightTypeId = freightTypeId;
            recycleMain.FreightAreaId = freightAreaId;
            recycleMain.Freightage = freightage;

            await _recycleMainRepo.UpdateAsync(recycleMain, _admin.Id);
        }

        [AdminAuthorizeFilter(Code.代工_回收管理)]
        [HttpPost]
        public async Task<decimal> HandleRecycleFreightage([FromBody] RecycleFreightage postBody)
        {
            Velvevio.Debug.AppendLog("=============== OemController.HandleRecycleFreightage ===============", true);

            // Returns the service's computed charge and saves nothing here.
            decimal freightage = await _oemService.HandleRecycleFreightage(
                postBody.MarketId,
                postBody.ZipCode,
                postBody.ProductIds
            );

            return freightage;
        }

        [AdminAuthorizeFilter(Code.代工_回收管理)]
        [HttpDelete]
        public async Task<IActionResult> DeleteRecycle([FromQuery] long id)
        {
            // The service result's Value is re-parsed as JSON so that its HttpStatusCode field can
            // be read. A body without that field makes the indexer return null and the conversion
            // throw.
            JToken rcToken = JToken.Parse((await _oemService.DeleteRecycle(id, _admin.Id)).Value.ToString());
            var rcBody = rcToken.ToObject<Dictionary<string, object>>();

            // The same body goes back to the client either way; only the response status differs.
            if (((System.Net.HttpStatusCode)rcToken["HttpStatusCode"].ToObject<long>()) != System.Net.HttpStatusCode.OK)
            {
                return BadRequest(rcBody);
            }

            return Ok(rcBody);
        }

        [AdminAuthorizeFilter(Code.代工_待確認執行管理)]
        [HttpGet]
        public async Task<object> GetStockItrm([FromQuery] long id)
        {
            // A stock that is missing or soft-deleted gives the same 404 as a missing product
            // below.
            var stock = await _stockRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (stock == null)
            {
                throw new CustomException<ApiStatus>((ApiStatus.ApiStatusEnum)404);
            }

            var produtct = await _productMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == stock.ProductId && r.DeleteDatetime == null);

            if (produtct == null)
            {
                throw new CustomException<ApiStatus>((ApiStatus.ApiStatusEnum)404);
            }

            List<ProductAttributes> ltAttrs = await _productService.GetProductAttributes();
            // Stays empty when the stock has no seat width attribute id or the id is not in the
            // attribute list.
            string seatWidth = "";
            if (stock.SeatWidthAttrId != null && stock.SeatWidthAttrId > 0)
            {
                var attrObj = ltAttrs.FirstOrDefault(o => o.Id == (long)stock.SeatWidthAttrId);
                if (attrObj != null)
                {
                    seatWidth = attrObj.Name;
                }
            }

            return new
            {
                ProductName = produtct.Name,
                ProductCode = produtct.ProductCode,
                stock.PropertyNo,
                stock.SeatWidthAttrId,
                stock.CoverImage,
                SeatWidth = seatWidth
            };
        }

        [AdminAuthorizeFilter(Code.代工_待確認執行管理, Code.代工_待確認執行管理, Code.代工_待確認執行管理, Code.代工_待確認執行管理, Code.代工_待確認執行管理)]
        [HttpGet]
        public async Task<object> GetStockHistory(
            [FromQuery] int currentPage,
            [FromQuery] int pageSize,
            [FromQuery] long stockId)
        {
            // Paging and filtering by stockId are left entirely to the stock service.
            object pageList = await _stockService.GetHistory(currentPage, pageSize, stockId);
            return pageList;
        }

        [AdminAuthorizeFilter(Code.代工_待確認執行管理)]
        [HttpPost]
        public async Task<object> GetPendingStock([FromBody] PendingStock.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== OemController.GetPendingStock ====================================", true);

            // -1 means that no market was chosen, so the caller's member market is used. If that
            // lookup also returns -1, the query below applies no market filter.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            List<int> ltEventTypes = new List<int>() { (int)EventType.待確認售出, (int)EventType.待確認維修, (int)EventType.待確認報廢 };

            // Keeps stock type 200 rows whose last event is one of the three pending types, or is
            // 100 with a recorded recycle receipt date. A null last event type is always excluded.
            // The fixed sort order keeps paging stable across requests.
            var stocks = _pendingStockRepo.ReadOnly().Where(r => (postBody.MarketId == -1 || r.MarketId == postBody.MarketId) && r.EN_StockType == 200 && r.EN_LastEventType != null
                && (ltEventTypes.Contains((int)r.EN_LastEventType) || (r.EN_LastEventType == 100 && r.LastRecycleReceivedDate != null))
            )
                .OrderBy(o => o.ProductId)
                .ThenBy(o => o.SeatWidthAttrId)
                .ThenBy(o => o.PropertyNo);

            Velvevio.Debug.AppendLog(stocks.ToQueryString(), true);

            // The total is counted before paging so that the page list reports the full match
            // count.
            int total = stocks.Count();
            // CurrentPage is 1-based: page 3 with a page size of 20 skips 40 rows and takes the
            // next 20.
            List<VPendingStock> data = await stocks
                 .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                 .Take(postBody.PageSize)
                 .ToListAsync();

            List<PendingStock.ResultItem> convertedData = new List<PendingStock.ResultItem>();
            if (data != null && data.Count > 0)
            {
                foreach (VPendingStock entity in data)
                {
                    PendingStock.ResultItem convrerted = new PendingStock.ResultItem();
                    // Copies the view row's properties onto a new result item, so the response
                    // shape comes from PendingStock.ResultItem and not from the view.
                    ConvertHelper.Reflection<PendingStock.ResultItem, VPendingStock>(convrerted, entity);
                    convertedData.Add(convrerted);
                }
            }

            return ConvertHelper.GetPageList<PendingStock.ResultItem>(convertedData, total, postBody.CurrentPage, postBody.PageSize);
        }

        [AdminAuthorizeFilter(Code.代工_待確認執行管理)]
        [HttpGet]
        public async Task<object> ConfirmStock([FromQuery] long stockId)
        {
            Velvevio.Debug.AppendLog("=================================== OemController.ConfirmStock ====================================", true);
            // Looks the stock up by StockId in the pending view and only among stock type 200. The
            // log entry below uses stock.Id from the view row.
            var stock = await _pendingStockRepo.ReadOnly().FirstOrDefaultAsync(r => r.EN_StockType == 200 && r.StockId == stockId);

            if (stock == null)
            {
                throw new CustomException<ApiStatus>((ApiStatus.ApiStatusEnum)404);
            }

            Velvevio.Debug.AppendLog(stock.ToJson(), true);

            // 待確認清消 is the fallback. A status outside the four handled below leaves it unchanged,
            // and the request then writes nothing but still returns Ok.
            EventType enEventType = EventType.待確認清消;

            if (stock.EN_StockStatus == (int)core.Enums.Stock.Status.已回收)
            {
                enEventType = EventType.已確認清消;
            }
            else if (stock.EN_StockStatus == (int)core.Enums.Stock.Status.維修待確認)
            {
                enEventType = EventType.已確認維修;
            }
            else if (stock.EN_StockStatus == (int)core.Enums.Stock.Status.報廢待確認)
            {
                enEventType = EventType.已確認報廢;
            }
            else if (stock.EN_StockStatus == (int)core.Enums.Stock.Status.租轉售待確認)
            {
                enEventType = EventType.已確認轉售出;
            }

            if (enEventType != EventType.待確認清消)
            {
                // Async flow must be enabled so that the ambient transaction follows the awaits.
                // If anything throws before Complete, disposing the scope rolls back every write
                // made inside it.
                using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    Velvevio.Debug.AppendLog(stock.PropertyNo + " => " + enEventType.ToString(), true);

                    // The memo drops the first three characters of the event name. For example,
                    // 已確認報廢 becomes 報廢, so the memo reads 已確認執行報廢.
                    await _stockEventLogRepo.AddAsync(new OemStockEventLog()
                    {
                        StockId = stock.Id,
                        EventDate = DateTime.Now,
                        Charge = 0,
                        EN_Type = (int)enEventType,
                        Memo = "已確認執行" + enEventType.ToString().Substring(3)
                    }, _admin.Id);

                    // For event value 200, the stock's last recycle may be flagged to begin
                    // cleaning. This requires a recycle that is not deleted and whose status is
                    // neither 已回收 nor 確認中止回收.
                    if ((int)enEventType == 200)
                    {
                        if (stock.LastRecycleId != null && stock.LastRecycleId > 0)
                        {
                            RecycleMain? recycleMainObj = await _recycleMainRepo.FirstOrDefaultAsync(r => r.Id == stock.LastRecycleId && r.DeleteDatetime == null);
                            if (recycleMainObj != null && recycleMainObj.EN_Status != (int)recycleEnum.Status.已回收 && recycleMainObj.EN_Status != (int)recycleEnum.Status.確認中止回收)
                            {
                                // recycleDetailIds and stockIds stay unexecuted queries, so the
                                // count below runs as one composed query that collects every stock
                                // attached to this recycle through its detail rows.
                                var recycleDetailIds = _recycleDetailRepo.ReadOnly()
                                    .Where(r => r.DeleteDatetime == null
                                        && r.RecycleId == recycleMainObj.Id
                                    ).Select(r => r.Id);

                                var stockIds = _recycleDetailStockRepo.ReadOnly()
                                    .Where(r => r.DeleteDatetime == null
                                        && recycleDetailIds.Contains(r.RecycleDetailId)
                                    ).Select(r => r.StockId);

                                // Counts the recycle's stocks whose last event value is still
                                // below 200.
                                var waitingNumber = await _pendingStockRepo.ReadOnly()
                                    .Where(r => stockIds.Contains(r.StockId) && r.EN_LastEventType < 200)
                                    .CountAsync();

                                // Only when no stock of the recycle is still waiting does the
                                // recycle get Is_BeginClean = 1 and a start date. A later call
                                // that finds it already in that state sets the date again.
                                if (waitingNumber == 0)
                                {
                                    Velvevio.Debug.AppendLog(recycleMainObj.RecycleNum + " Is_BeginClean", true);
                                    recycleMainObj.Is_BeginClean = 1;
                                    recycleMainObj.BeginCleanDate = DateTime.Now;
                                    await _recycleMainRepo.UpdateAsync(recycleMainObj, _admin.Id);
                                }
                            }
                        }
                    }

                    // Event value 1100 also records a 租轉售 status log through the stock service.
                    if ((int)enEventType == 1100)
                    {
                        List<Create> ltActLogs = new List<Create>();
                        ltActLogs.Add(new Create()
                        {
                            StockId = stock.Id,
                            Status = (short)core.Enums.Stock.Status.租轉售,
                            Memo = "輔具待確認執行-轉為已售出"
                        });
                        await _stockService.CreateLog(ltActLogs, _admin.Id);
                    }

                    // Event value 800 records a 報廢 status log the same way.
                    if ((int)enEventType == 800)
                    {
                        List<Create> ltActLogs = new List<Create>();
                        ltActLogs.Add(new Create()
                        {
                            StockId = stock.Id,
                            Status = (short)core.Enums.Stock.Status.報廢,
                            Memo = "輔具待確認執行-轉為報廢"
                        });
                        await _stockService.CreateLog(ltActLogs, _admin.Id);
                    }

                    // Commits the event log, any recycle update and any status log together.
                    tran.Complete();
                }
            }

            return Ok();
        }

        [AdminAuthorizeFilter(Code.系統管理員)]
        [HttpGet]
        public async Task<object> ReleaseStock([FromQuery] long stockId)
        {
            Velvevio.Debug.AppendLog("=================================== OemController.ConfirmStock ====================================", true);
            var stock = await _pendingStockRepo.ReadOnly().FirstOrDefaultAsync(r => r.EN_StockType == 200 && r.StockId == stockId);

            if (stock == null)
            {
                throw new CustomException<ApiStatus>((ApiStatus.ApiStatusEnum)404);
            }

            Velvevio.Debug.AppendLog(stock.ToJson(), true);

            // Always uses 不清消轉可租用, whatever the stock's current status. The action is limited to
            // the 系統管理員 permission code.
            EventType enEventType = EventType.不清消轉可租用;

            Velvevio.Debug.AppendLog(stock.PropertyNo + " => " + enEventType.ToString(), true);

            // The event log is added before the transaction scope opens, so only the status log
            // below is enlisted in that scope.
            await _stockEventLogRepo.AddAsync(new OemStockEventLog()
            {
                StockId = stock.Id,
                EventDate = DateTime.Now,
                Charge = 0,
                EN_Type = (int)enEventType,
                Memo = "已確認" + enEventType.ToString()
            }, _admin.Id);

            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                List<Create> ltActLogs = new List<Create>();
                // Moves the stock to 可租用 through the stock service's log.
                ltActLogs.Add(new Create()
                {
                    StockId = stock.Id,
                    Status = (short)core.Enums.Stock.Status.可租用,
                    Memo = "不需清洗-轉可租用"
                });
                await _stockService.CreateLog(ltActLogs, _admin.Id);

                tran.Complete();
            }

            return Ok();
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPost]
        public async Task<object> GetShipmentBill([FromBody] OemBill.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (運費) OemController.GetShipmentBill ====================================", true);

            // Same market resolution as GetPendingStock. The query object itself is changed before
            // it is passed to the service.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // The rows are returned unchanged. Filtering and totals come from the OEM service.
            List<OemBill.ResultItem> entities = await _oemService.GetShipmentBillList(postBody);

            return entities;
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPost]
        public async Task<object> GetCleanBill([FromBody] OemBill.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (清潔) OemController.GetCleanBill ====================================", true);

            // Same market resolution as the shipment bill.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // The rows are returned as the OEM service builds them.
            List<OemBill.ResultItem> entities = await _oemService.GetCleanBillList(postBody);

            return entities;
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPost]
        public async Task<object> GetRepairBill([FromBody] OemBill.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (維修) OemController.GetRepairBill ====================================", true);

            // Same market resolution as the shipment bill.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // Repair bills come back as RepairItem rows, a different shape from the shipment and
            // clean bills.
            List<OemBill.RepairItem> entities = await _oemService.GetRepairBillList(postBody);

            return entities;
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPatch]
        public async Task<IActionResult> UpdateVerified([FromBody] List<OemBill.UpdateVerified> postData)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (標記為已對帳) OemController.UpdateVerified ====================================", true);

            // Marks the posted bill rows as 已對帳. RestoreVerified below makes the same call with
            // 未對帳.
            await _oemService.ChangeVerified(postData, Verified.已對帳, _admin.Id);

            return Ok();
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPatch]
        public async Task<IActionResult> RestoreVerified([FromBody] List<OemBill.UpdateVerified> postData)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (恢復為未對帳) OemController.RestoreVerified ====================================", true);

            // Sets the posted bill rows back to 未對帳 through the same service method as
            // UpdateVerified.
            await _oemService.ChangeVerified(postData, Verified.未對帳, _admin.Id);

            return Ok();
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPost]
        public async Task<object> GetShipmentBillInvoice([FromBody] OemBill.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (請款發票-運費) OemController.GetShipmentBillInvoice ====================================", true);

            // The market resolved here is used both for the bill query and for the market record
            // below.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            List<OemBill.ResultItem> entities = await _oemService.GetShipmentBillList(postBody);
            // The invoice object is built from the bill rows plus the market's record.
            Market market = await _storeService.GetOneMarket(postBody.MarketId);

            // Building the invoice is synchronous and saves nothing.
            return _oemService.GetShipmentBillInvoiceObj(entities, market);
        }

        [AdminAuthorizeFilter(Code.代工_對帳報表)]
        [HttpPost]
        public async Task<object> GetCleanBillInvoice([FromBody] OemBill.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (請款發票-清潔) OemController.GetCleanBillInvoice ====================================", true);

            // Same market resolution as the shipment invoice.
            if (postBody.MarketId == -1)
            {
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            List<OemBill.ResultItem> entities = await _oemService.GetCleanBillList(postBody);
            Market market = await _storeService.GetOneMarket(postBody.MarketId);

            // Builds the invoice the same way as the shipment invoice, but from clean bill rows.
            return _oemService.GetCleanBillInvoiceObj(entities, market);
        }
    }
}
