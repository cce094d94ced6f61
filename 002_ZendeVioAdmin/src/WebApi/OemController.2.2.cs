/*
 * Serves admin web API actions for OEM work: freight for a recycle order, stock item lookup and
 * history, the queue of asset stock waiting for confirmation, confirming or releasing such stock,
 * and bill reports and invoices. Most actions check access through AdminAuthorizeFilter, write a
 * banner with Velvevio.Debug.AppendLog, and hand the work to injected repositories and services.
 * Several list and report actions read a MarketId of -1 as the operator's own market, which
 * _adminService resolves before any query runs. ConfirmStock and ReleaseStock add an
 * OemStockEventLog row and then change the stock status through _stockService.CreateLog. All
 * writes record _admin.Id as the acting user.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.FilterAttr;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.ProductAttributes;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.OemStockService.Input;
using ZendeVio.Core.Models.OemStockService.Query;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// Method to Update RecycleMain Freightage
        /// </summary>
        private async Task UpdateRecycleFreightage(long marketId, string zipCode, List<long> productIds, RecycleMain recycleMain) {
            // These defaults stay in place when the zip code is empty or no freights come back. In
            // that case the recycle order is still saved with type and area -1 and a freightage of
            // 0.
            long freightTypeId = -1, freightAreaId = -1;
            decimal freightage = 0;
            // A freight lookup happens only when a non-empty zip code is given. A null or empty
            // zip clears any freight stored earlier.
            if (zipCode != null && zipCode.Length > 0) {
                // Soft-deleted products are left out. Ids that match no product simply add no
                // freight type.
                var ltProducts = await _productMainRepo
                    .Where(r => r.DeleteDatetime == null && productIds.Contains(r.Id))
                    .ToListAsync();

                // Get Freights
                var freights = await _oemService.GetFreights(marketId);
                // A null or empty freight list is not an error. The defaults above are kept and no
                // exception is thrown.
                if (freights != null && freights.Count > 0) {
                    Velvevio.Debug.AppendLog(freights.ToJson(), isFile: true);
                    // The rate is picked from the freights for this zip whose TypeId matches the
                    // freight type of any product, taking the most expensive one. For example,
                    // type A at 100 and type B at 150 for the zip, with products of both types,
                    // gives type B at 150.
                    var dt = freights
                        .Where(o => o.Zip == zipCode && ltProducts.Select(x => x.FreightTypeId).Contains(o.TypeId))
                        .OrderByDescending(o => o.Freightage)
                        .FirstOrDefault();
                    // Freights exist, but none fits both the zip and a product freight type, so
                    // the order is rejected as CannotDeliver rather than saved with default
                    // values.
                    if (dt == null) {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CannotDeliver);
                    }
                    freightTypeId = dt.TypeId;
                    freightAreaId = dt.AreaId;
                    freightage = dt.Freightage;
                }
            }
            // The three fields are assigned on every path, so a freight saved earlier is always
            // overwritten, even by the defaults.
            recycleMain.FreightTypeId = freightTypeId;
            recycleMain.FreightAreaId = freightAreaId;
            recycleMain.Freightage = freightage;
            await _recycleMainRepo.UpdateAsync(recycleMain, _admin.Id);
        }

        #region 回收單權限分界點
        //===================================== WhiteLine (回收單權限分界點 OwnerId(MemberId)) ============================
        
        /// <summary>
        /// 取得此回收單的預估運費
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_Recycle)]
        [HttpPost]
        public async Task<decimal> HandleRecycleFreightage([FromBody] Recycle.RecycleFreightage postBody) {
            Velvevio.Debug.AppendLog("=============== OemController.HandleRecycleFreightage ===============", isFile: true);
            // The service computes the estimate from the market, zip and product ids, and this
            // action returns that value unchanged.
            decimal freightage = await _oemService.HandleRecycleFreightage(postBody.MarketId, postBody.ZipCode, postBody.ProductIds);
            return freightage;
        }
        #endregion


        #region 庫存總覽
        /// <summary>
        /// 取代 OemController.StockController.GetStockItem
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_StockOverview, Auth.Code.Oem_WarehouseOperate)]
        [HttpGet]
        public async Task<dynamic> GetStockItrm([FromQuery] long id) {
            // A soft-deleted stock row counts as not found.
            var stock = await _stockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (stock == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The stock's product must also exist and not be deleted. If it is missing, the call
            // fails with NotFound even though the stock row was found.
            var produtct = await _productMainRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == stock.ProductId && r.DeleteDatetime == null);
            if (produtct == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The full attribute list is loaded and the seat width name is looked up in memory.
            var ltAttributes = await _productService.GetProductAttributes();
            var seatWidthValue = "";
            // A null, zero or negative SeatWidthAttrId, or an id not in the attribute list, leaves
            // seatWidth as an empty string instead of null.
            if (stock.SeatWidthAttrId != null && stock.SeatWidthAttrId > 0) {
                var seatWidthAttribute = ltAttributes.FirstOrDefault(o => o.Id == stock.SeatWidthAttrId);
                if (seatWidthAttribute != null) {
                    seatWidthValue = seatWidthAttribute.Name;
                }
            }

            // The result is an anonymous object, so these member names are the JSON field names
            // that clients receive.
            return new {
                productName = produtct.Name,
                productCode = produtct.ProductCode,
                propertyNo = stock.PropertyNo,
                seatWidthAttrId = stock.SeatWidthAttrId,
                coverImage = stock.CoverImage,
                seatWidth = seatWidthValue
            };
        }
        #endregion

        #region 庫存總覽 (細項)
        /// <summary>
        /// 細項-狀態履歷
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_StockRepair, Auth.Code.Oem_Transfer, Auth.Code.Oem_WarehouseOperate, Auth.Code.Oem_StockOverview, Auth.Code.Oem_StockAsset)]
        [HttpGet]
        public async Task<dynamic> GetStockHistory([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long stockId) {
            // Paging and the stock id are passed to _stockService.GetHistory without any checks
            // here.
            var result = await _stockService.GetHistory(currentPage, pageSize, stockId);
            return result;
        }
        #endregion


        #region 輔具待確認狀態
        /// <summary>
        /// 輔具待確認狀態
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_PendingStock)]
        [HttpPost]
        public async Task<dynamic> GetPendingStock([FromBody] PendingStock.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== OemController.GetPendingStock ====================================", isFile: true);
            // -1 means no market was chosen, so the operator's market is used. If the lookup
            // itself returns -1, the filter below matches every market.
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // Stock whose last event is one of these three types is pending no matter what its
            // dates are.
            List<int> ltEventTypes = new() { (int)Core.Enums.Oem.Stock.EventType.RecycleSelfClean, (int)Core.Enums.Oem.Stock.EventType.AdminRecycle, (int)Core.Enums.Oem.Stock.EventType.RecycleReceived };
            // Only asset-type stock qualifies. A plain Recycle event counts only after a received
            // date is set. The three-key ordering keeps the rows in a fixed order, so pages stay
            // consistent.
            var query = _pendingStockRepo.ReadOnly()
                .Where(r => (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
                    && r.EN_StockType == (int)Core.Enums.Oem.Stock.Type.Asset
                    && r.EN_LastEventType != null
                    && (
                        ltEventTypes.Contains((int)r.EN_LastEventType) || (r.EN_LastEventType == (int)Core.Enums.Oem.Stock.EventType.Recycle && r.LastRecycleReceivedDate != null)
                    )
                )
                .OrderBy(o => o.ProductId)
                .ThenBy(o => o.SeatWidthAttrId)
                .ThenBy(o => o.PropertyNo);

            // The generated SQL is logged for tracing.
            Velvevio.Debug.AppendLog(query.ToQueryString(), isFile: true);
            // The total counts the whole filtered set before paging, and this count runs
            // synchronously.
            int total = query.Count();
            // CurrentPage starts at 1. For example, page 3 with a page size of 20 skips 40 rows
            // and takes the next 20.
            List<VPendingStock> entities = await query
                .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                .Take(postBody.PageSize)
                .ToListAsync();

            List<PendingStock.ResultItem> result = new();
            // Each view row becomes one ResultItem, and the query order is kept.
            if (entities != null && entities.Count > 0) {
                foreach (var entity in entities) {
                    PendingStock.ResultItem dt = new();
                    dt.Reflection(entity);
                    result.Add(dt);
                }
            }
            // The page of items is wrapped together with the full total and the paging values.
            var pageResult = ConvertHelper.GetPageList(result, total, postBody.CurrentPage, postBody.PageSize);
            return pageResult;
        }

        /// <summary>
        /// Confirm Stock Item
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_PendingStock)]
        [HttpGet]
        public async Task<dynamic> ConfirmStock([FromQuery] long stockId) {
            Velvevio.Debug.AppendLog("=================================== OemController.ConfirmStock ====================================", isFile: true);
            // The pending row is looked up by StockId and must be asset-type stock.
            var stock = await _pendingStockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.EN_StockType == (int)Core.Enums.Oem.Stock.Type.Asset && r.StockId == stockId);
            if (stock == null) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            Velvevio.Debug.AppendLog(stock.ToJson(), isFile: true);
            // PendingStock works as a "no action" value. A status other than the four mapped below
            // keeps it, and the method returns Ok without writing anything. The mapping is Store
            // to Store, UnderRepair to RepairFinish, Scrapping to ConfirmScrapping, and
            // UnderMaintenance to BackStock.
            Core.Enums.Oem.Stock.EventType enEventType = Core.Enums.Oem.Stock.EventType.PendingStock;
            if (stock.EN_StockStatus == (int)Core.Enums.Oem.Stock.Status.Store) {
                enEventType = Core.Enums.Oem.Stock.EventType.Store;
            }
            else if (stock.EN_StockStatus == (int)Core.Enums.Oem.Stock.Status.UnderRepair) {
                enEventType = Core.Enums.Oem.Stock.EventType.RepairFinish;
            }
            else if (stock.EN_StockStatus == (int)Core.Enums.Oem.Stock.Status.Scrapping) {
                enEventType = Core.Enums.Oem.Stock.EventType.ConfirmScrapping;
            }
            else if (stock.EN_StockStatus == (int)Core.Enums.Oem.Stock.Status.UnderMaintenance) {
                enEventType = Core.Enums.Oem.Stock.EventType.BackStock;
            }

            if (enEventType != Core.Enums.Oem.Stock.EventType.PendingStock) {
                // Async flow is enabled so that the awaited repository calls join the ambient
                // transaction. If an exception is thrown before Complete, disposing the scope
                // rolls back every write below.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled)) {
                    Velvevio.Debug.AppendLog($"{stock.PropertyNo} => {enEventType.ToString()}", isFile: true);
                    // The memo uses the event type name with its first three characters removed,
                    // so a name shorter than three characters would make Substring throw.
                    await _stockEventLogRepo.AddAsync(new OemStockEventLog() {
                        StockId = stock.Id,
                        EventDate = DateTime.Now,
                        Charge = 0, // 點交數量
                        EN_Type = (int)enEventType,
                        Memo = $"已確認執行{enEventType.ToString().Substring(3)}"
                    }, _admin.Id);

                    // Only a Store event can start cleaning on the recycle order the stock last
                    // belonged to.
                    if ((int)enEventType == (int)Core.Enums.Oem.Stock.EventType.Store) {
                        // 有入庫就改變 OemRecycleMain.is_BeginClean
                        if (stock.LastRecycleId != null && stock.LastRecycleId > 0) {
                            // Get RecycleMain
                            var recycleMainObj = await _recycleMainRepo.FirstOrDefaultAsync(r => r.Id == stock.LastRecycleId && r.DeleteDatetime == null);
                            // Recycle orders that are cancelled or finished are left as they are.
                            if (recycleMainObj != null && recycleMainObj.EN_Status != (short)Core.Enums.Oem.Recycle.Status.Cancelled && recycleMainObj.EN_Status != (short)Core.Enums.Oem.Recycle.Status.Finished) {
                                // recycleDetailIds and stockIds stay IQueryables. They are
                                // composed into one query that runs at CountAsync, not as separate
                                // round trips.
                                var recycleDetailIds = _recycleDetailRepo.ReadOnly()
                                    .Where(r => r.DeleteDatetime == null && r.RecycleId == recycleMainObj.Id)
                                    .Select(r => r.Id);
                                var stockIds = _recycleDetailStockRepo.ReadOnly()
                                    .Where(r => r.DeleteDatetime == null && recycleDetailIds.Contains(r.RecycleDetailId))
                                    .Select(r => r.StockId);
                                // Counts the order's stock items whose last event type has a
                                // numeric value below Store. This relies on the event type enum
                                // being ordered by progress.
                                var c1 = await _pendingStockRepo.ReadOnly()
                                    .Where(r => stockIds.Contains(r.StockId) && r.EN_LastEventType < (int)Core.Enums.Oem.Stock.EventType.Store)
                                    .CountAsync();
                                // A count of zero means every item of the recycle order has
                                // reached Store or a later event, so the order is flagged to begin
                                // cleaning and the flag date is set.
                                if (c1 == 0) {
                                    // Update recycleMain
                                    Velvevio.Debug.AppendLog($"{recycleMainObj.RecycleNum} Is_BeginClean", isFile: true);
                                    recycleMainObj.Is_BeginClean = 1;
                                    recycleMainObj.BeginCleanDate = DateTime.Now;
                                    await _recycleMainRepo.UpdateAsync(recycleMainObj, _admin.Id);
                                }
                            }
                        }
                    }

                    // BackStock also writes a status log that moves the stock to Sale.
                    if ((int)enEventType == (int)Core.Enums.Oem.Stock.EventType.BackStock) {
                        var postStockLog = new List<Create>(){ new Create() {
                            StockId = stock.Id,
                            Status = (short)Core.Enums.Oem.Stock.Status.Sale,
                            Memo = "輔具待確認執行-轉為已售出"
                        } };
                        await _stockService.CreateLog(postStockLog, _admin.Id);
                    }
                    // ConfirmScrapping also writes a status log that moves the stock to Scrap.
                    if ((int)enEventType == (int)Core.Enums.Oem.Stock.EventType.ConfirmScrapping) {
                        var postStockLog = new List<Create>(){ new Create() {
                            StockId = stock.Id,
                            Status = (short)Core.Enums.Oem.Stock.Status.Scrap,
                            Memo = "輔具待確認執行-轉為報廢"
                        } };
                        await _stockService.CreateLog(postStockLog, _admin.Id);
                    }

                    // Complete commits the event log, the recycle flag and the status log
                    // together. Without this call, all of them are rolled back when the scope is
                    // disposed.
                    tran.Complete();
                }
            }
            // Ok is returned both when work was done and when the status had no mapping.
            return Ok();
        }

        /// <summary>
        /// Release Stock
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.WebSys_PlatformMgmt)]
        [HttpGet]
        public async Task<dynamic> ReleaseStock([FromQuery] long stockId) {
            Velvevio.Debug.AppendLog("=================================== OemController.ConfirmStock ====================================", isFile: true);
            // The lookup matches ConfirmStock: asset-type stock only, looked up by StockId, with
            // NotFound when there is no row.
            var stock = await _pendingStockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.EN_StockType == (int)Core.Enums.Oem.Stock.Type.Asset && r.StockId == stockId);
            if (stock == null) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            Velvevio.Debug.AppendLog(stock.ToJson(), isFile: true);
            Core.Enums.Oem.Stock.EventType enEventType = Core.Enums.Oem.Stock.EventType.Release;
            Velvevio.Debug.AppendLog($"{stock.PropertyNo} => {enEventType.ToString()}", isFile: true);
            // The Release event log is written before the TransactionScope opens, so it is not
            // part of the transaction that changes the status below.
            await _stockEventLogRepo.AddAsync(new OemStockEventLog() {
                StockId = stock.Id,
                EventDate = DateTime.Now,
                Charge = 0, // 點交數量
                EN_Type = (int)enEventType,
                Memo = $"已確認{enEventType.ToString()}"
            }, _admin.Id);

            // 釋出狀態轉換_調回 可租用
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled)) {
                // Released stock goes straight back to Rentable through a status log, without
                // cleaning.
                var postStockLog = new List<Create>(){ new Create() {
                    StockId = stock.Id,
                    Status = (short)Core.Enums.Oem.Stock.Status.Rentable,
                    Memo = "不需清洗-轉可租用"
                } };
                await _stockService.CreateLog(postStockLog, _admin.Id);

                // Commits the status change. If CreateLog throws, the status change is rolled back
                // but the event log above remains.
                tran.Complete();
            }

            return Ok();
        }
        #endregion


        #region 對帳報表
        /// <summary>
        /// 代工_運輸
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPost]
        public async Task<dynamic> GetShipmentBill([FromBody] Report.OemBill.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (運費) OemController.GetShipmentBill ====================================", isFile: true);
            // A MarketId of -1 is replaced by the operator's market before the shipment bill list
            // is queried.
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            // The bill list comes from _oemService and is returned as it is.
            var result = await _oemService.GetShipmentBillList(postBody);
            return result;
        }

        /// <summary>
        /// 代工_清潔
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPost]
        public async Task<dynamic> GetCleanBill([FromBody] Report.OemBill.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (清潔) OemController.GetCleanBill ====================================", isFile: true);
            // The same -1 market substitution applies to the cleaning bill.
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            var result = await _oemService.GetCleanBillList(postBody);
            return result;
        }

        /// <summary>
        /// 代工_維修
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPost]
        public async Task<dynamic> GetRepairBill([FromBody] Report.OemBill.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (維修) OemController.GetRepairBill ====================================", isFile: true);
            // The same -1 market substitution applies to the repair bill.
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            var result = await _oemService.GetRepairBillList(postBody);
            return result;
        }

        /// <summary>
        /// 已對帳
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPatch]
        public async Task<IActionResult> UpdateVerified([FromBody] List<Report.OemBill.UpdateVerified> postData) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (標記為已對帳) OemController.UpdateVerified ====================================", isFile: true);
            // Marking bills as verified and restoring them both go through ChangeVerified. Only
            // the Verified value differs: Yes here, No in RestoreVerified.
            await _oemService.ChangeVerified(postData, Core.Enums.Report.Verified.Yes, _admin.Id);
            return Ok();
        }

        /// <summary>
        /// 恢復為未對帳
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPatch]
        public async Task<IActionResult> RestoreVerified([FromBody] List<Report.OemBill.UpdateVerified> postData) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (恢復為未對帳) OemController.RestoreVerified ====================================", isFile: true);
            await _oemService.ChangeVerified(postData, Core.Enums.Report.Verified.No, _admin.Id);
            return Ok();
        }
        #endregion

        #region 對帳報表 - 請款發票
        /// <summary>
        /// 代工_運輸
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPost]
        public async Task<dynamic> GetShipmentBillInvoice([FromBody] Report.OemBill.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (請款發票-運費) OemController.GetShipmentBillInvoice ====================================", isFile: true);
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            // The invoice reuses the shipment bill list built from the same query.
            var entities = await _oemService.GetShipmentBillList(postBody);
            // The market is loaded after the -1 substitution, so the invoice carries the market
            // the bills were filtered by.
            var market = await _storeService.GetOneMarket(postBody.MarketId);
            return _oemService.GetShipmentBillInvoiceObj(entities, market);
        }

        /// <summary>
        /// 代工_清潔
        /// </summary>
        [AdminAuthorizeFilter(Auth.Code.Oem_BillReports)]
        [HttpPost]
        public async Task<dynamic> GetCleanBillInvoice([FromBody] Report.OemBill.Query postBody) {
            Velvevio.Debug.AppendLog("=================================== 代工_對帳報表 (請款發票-清潔) OemController.GetCleanBillInvoice ====================================", isFile: true);
            if (postBody.MarketId == -1) {
                // Check And Get Operator's MarketId
                postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            // The cleaning invoice is built the same way, from the cleaning bill list and the
            // resolved market.
            var entities = await _oemService.GetCleanBillList(postBody);
            var market = await _storeService.GetOneMarket(postBody.MarketId);
            return _oemService.GetCleanBillInvoiceObj(entities, market);
        }
        #endregion
    }
}
