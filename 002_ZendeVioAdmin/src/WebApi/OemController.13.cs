/*
 * Handles a PATCH that edits one default-type recycle request. It loads the live recycle main
 * record, its details, and their stock links joined with each stock's status. Then, inside one
 * ambient transaction, it replaces the recycle delivery address, updates the apply date and memo,
 * and trims details and stock links to what the body still lists. Afterwards it recounts detail
 * quantities from the surviving links and either recalculates freight or mark-deletes the whole
 * request when nothing is left. Every query skips rows whose DeleteDatetime is set, so the
 * mark-delete calls act as removals for later reads.
 */
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Entities;
using Velvevio;
using Su.HttpRequest;
using ZendeVio.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Admin.Models.Oem.Recycle;
using Su.MyAttribute;
using Su.Http;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        [HttpPatch]
        public async Task<IActionResult> UpdateRecycle(long id, [FromBody] UpdateObj patchBody)
        {
            // Log banner that opens this request's debug trace, so later AppendLog lines in this
            // method can be grouped.
            Debug.AppendLog("=============== OemController.UpdateRecycle ===============");

            //// 1) Query Recycle data
            var recycleMain = await _recycleMainRepo
                .Where(r =>
                    r.DeleteDatetime == null &&
                    r.EN_Type == (int)OemEnum.RecycleType.Default &&
                    r.Id == patchBody.Id)
                .FirstOrDefaultAsync();

            //// 1.1) Check if Recycle data not found
            if (recycleMain == null)
            {
                // Missing, mark-deleted, or non-default-type records all end here, before any
                // write or transaction starts.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecycleNotFound);
            }

            //// 2) Check if member market and Schedule
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // A positive market id means the admin belongs to a member market. Such admins cannot
            // change a recycle once it has a ScheduleDate, while other admins skip this check.
            if (memberMarketId > 0) // Not OEM company
            {
                if (recycleMain.ScheduleDate != null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ForbiddenToUpdateRecycle);
                }
            }

            //// 3) Query recycle details, stocks
            /// 3.1) recycle details
            var ltRecycleDetails = await _recycleDetailRepo
                .Where(r => 
                    r.DeleteDatetime == null && 
                    r.RecycleId == recycleMain.Id)
                .ToListAsync();

            /// 3.2) recycle stocks
            ///     Status? [100:Upload,200:NotMatch,400:Match]
            var ltRecycleDetailStocks = await _recycleDetailStockRepo
                .Where(r =>
                    r.DeleteDatetime == null &&
                    ltRecycleDetails.Select(o => o.Id).Contains(r.RecycleDetailId))
                .Join(_stockRepo.Where(r => r.DeleteDatetime == null),
                    detailStock => detailStock.StockId,
                    stock => stock.Id,
                    (_detailStock, _stock) => new { detailStock = _detailStock, status = _stock.Status })
                .ToListAsync();

            // Logs the joined pairs so each link's stock status is visible in the trace.
            Debug.AppendLog("ltRecycleDetailStocks: " + JsonHelper.ToJson(ltRecycleDetailStocks));

            //// 4) Transaction
            try
            {
                // Async flow must be enabled so the ambient transaction follows the awaits below.
                // If Complete is not reached, disposing the scope rolls back every write made
                // inside it.
                using var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                //// 4.1) Get previous member delivery data to check
                var deliveryObj = await _oemDeliveryService.GetDeliveryObj(recycleMain.OrderMainId, OrderAddress.Type.RecycleAddress);

                // An Id of 0 means no earlier recycle address exists, so there is nothing to
                // retire before the insert.
                if (deliveryObj.Id > 0) // Exist Recycle Address data
                {
                    await _orderAddressRepo.MarkDeleteByIdAsync(deliveryObj.Id, _admin.Id);
                }

                /// 4.1.1) Insert Delivery info to OemOrderAddress table
                var newObj = new OemOrderAddress()
                {
                    OrderId = recycleMain.OrderMainId,
                    EN_Type = (int)OrderAddress.Type.RecycleAddress,
                    Receiver = patchBody.Delivery.Receiver,
                    Mobile = patchBody.Delivery.Mobile,
                    ZipCode = patchBody.Delivery.ZipCode,
                    County = patchBody.Delivery.County,
                    City = patchBody.Delivery.City,
                    Address = patchBody.Delivery.Address
                };
                // Keeps the returned entity so its ZipCode can later drive the freight
                // calculation.
                newObj = await _orderAddressRepo.AddAsync(newObj, _admin.Id);

                /// 4.2) Update Recycle Main data
                recycleMain.ApplyDate = patchBody.ApplyDate;
                recycleMain.Memo = patchBody.Memo;

                // Reassigned from the repository result, so later steps and the freight call use
                // the updated entity.
                recycleMain = await _recycleMainRepo.UpdateAsync(recycleMain, _admin.Id);

                /// 4.3) Update Recycle Details, Recycle Detail Stocks data
                if (patchBody.Details != null && patchBody.Details.Count > 0)
                {
                    // Logs the requested details before they are matched by Id against the stored
                    // ones.
                    Debug.AppendLog(JsonHelper.ToJson(patchBody.Details));
                    // This pass only marks rows deleted and never adds details or stock links, so
                    // the body can shrink the request but not grow it.
                    foreach (var detailObj in ltRecycleDetails)
                    {
                        // A stored detail whose Id is absent from the body is treated as removed
                        // by the client.
                        var item2 = patchBody.Details.FirstOrDefault(o => o.Id == detailObj.Id);
                        /// Remove in RecycleDetail and RecycleDetailStock if not item2
                        if (item2 == null)
                        {
                            // The detail's stock links are deleted before the detail itself, so no
                            // live link points at a deleted detail.
                            await _recycleDetailStockRepo.MarkDeleteRangeAsync(
                                ltRecycleDetailStocks.Where(o => o.detailStock.RecycleDetailId == detailObj.Id)
                                .Select(o => o.detailStock).ToList(), _admin.Id);
                            // The continue after this skips the per-stock checks for this detail.
                            await _recycleDetailRepo.MarkDeleteAsync(detailObj, _admin.Id);
                            continue;
                        }

                        /// ----------- RecycleDetail has "Stocks" -------------
                        if (item2.Stocks == null || item2.Stocks.Count == 0)
                        {
                            /// Remove all RecycleDetailStock data, [Status not 400] will not record in RecycleDetailStock
                            await _recycleDetailStockRepo.MarkDeleteRangeAsync(
                                ltRecycleDetailStocks.Where(o => o.detailStock.RecycleDetailId == detailObj.Id)
                                .Select(o => o.detailStock).ToList(), _admin.Id);
                        }
                        else
                        {
                            // Filters the links loaded before the transaction, so links deleted
                            // earlier in this pass are not revisited.
                            foreach (var stockObj in ltRecycleDetailStocks.Where(o => o.detailStock.RecycleDetailId == detailObj.Id))
                            {
                                // Stock links are matched to the body by serial number, not by Id.
                                var item3 = item2.Stocks.FirstOrDefault(o => o.Sn == stockObj.detailStock.Sn);
                                /// Remove RecycleDetailStock if item3 is not found
                                if (item3 == null)
                                {
                                    // The serial is no longer listed, so its link is dropped.
                                    await _recycleDetailStockRepo.MarkDeleteAsync(stockObj.detailStock, _admin.Id);
                                    continue;
                                }

                                // A listed serial is still dropped unless its stock is Matched.
                                // For example, with serials A (Matched), B (NotMatch) and C
                                // (Matched) stored and the body listing A and B, only A survives:
                                // B fails this status check and C is unlisted.
                                if (stockObj.status != (int)OemEnum.Status.Matched)
                                {
                                    await _recycleDetailStockRepo.MarkDeleteAsync(stockObj.detailStock, _admin.Id);
                                }
                            }
                        }
                    }

                    /// 4.4) Recount recycle detail quantities, remove all details and the main data if no stock is left
                    ltRecycleDetails = await _recycleDetailRepo
                        .Where(r => r.DeleteDatetime == null && r.RecycleId == recycleMain.Id).ToListAsync();

                    // Re-reads after the deletes above, so the counts reflect only surviving
                    // links.
                    var ltNewRecycleDetailStocks = await _recycleDetailStockRepo
                        .Where(r => r.DeleteDatetime == null &&
                        ltRecycleDetails.Select(o => o.Id).Contains(r.RecycleDetailId)).ToListAsync();

                    // Continuing the example, the detail's Qty becomes 1, and a detail with no
                    // surviving links gets Qty 0 while other details keep stock.
                    if (ltNewRecycleDetailStocks != null && ltNewRecycleDetailStocks.Count > 0)
                    {
                        foreach (var item in ltRecycleDetails)
                        {
                            item.Qty = ltNewRecycleDetailStocks.Where(o => o.RecycleDetailId == item.Id).Count();
                            await _recycleDetailRepo.UpdateAsync(item, _admin.Id);
                        }
                    }
                    else
                    {
                        // When no detail has any live link left, the details and the main record
                        // are mark-deleted together.
                        await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id); // No stock
                        await _recycleMainRepo.MarkDeleteAsync(recycleMain, _admin.Id);
                    }

                    /// 4.5) Postage (get new postage)
                    /// 4.5.1) Get OrderDetail ProductId
                    var ltProductId = await _orderDetailRepo
                            .Where(r => patchBody.Details.Select(o => o.OrderDetailId).Contains(r.Id))
                            .Select(r => r.ProductId).ToListAsync();

                    //// B. Get OemMainOrder data
                    var orderMainObj = await _oemService.CheckAndReadOemOrderMain(recycleMain.OrderMainId);

                    /// 4.5.2)
                    await UpdateRecycleFreightage(orderMainObj.OemMarketId, newObj.ZipCode, ltProductId, recycleMain);
                }
                else /// -------------------------* patchBody.Details == null *-------------------------
                {
                    // A null or empty Details list is read as a request to drop the whole recycle
                    // request.
                    Debug.AppendLog("patchBody.Details == null, Remove All.");
                    // Links go first, then details, then the main record, mirroring the order used
                    // for a single removed detail.
                    await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltRecycleDetailStocks.Select(o => o.detailStock).ToList(), _admin.Id);
                    await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                    await _recycleMainRepo.MarkDeleteAsync(recycleMain, _admin.Id);
                }

                // Commits everything written above, including the address replacement and freight
                // update.
                transactionScope.Complete();
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the scope is disposed without Complete and the caller
                // still sees the original exception.
                Debug.AppendLog(ex.ToString());
                throw;
            }

            // Success returns an empty 200 with no body, even when the request was fully deleted.
            return Ok();
        }

    }
}
