/*
 * Edits an existing recycle order from a PATCH body. It loads the live recycle main record and
 * blocks market-bound admins once a schedule date is set. Then, inside one ambient transaction, it
 * replaces the recycle delivery address, updates the apply date and memo, and reconciles detail
 * and detail-stock rows against the body. Detail quantities are recounted from the surviving stock
 * links; if no link survives, the details and main record are soft-deleted. Finally the order's
 * market, the new zip code and the requested products are passed to UpdateRecycleFreightage.
 */
using System.Text.Json;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Admin.Models.Oem.Regular;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace ZendeVio.Admin.WebApi;

public partial class OemController : BaseApiController
{

    [HttpPatch("Recycle")]
    public async Task<IActionResult> UpdateRecycle([FromBody] UpdateObj patchBody)
    {
        Velvevio.Debug.AppendLog("=============== OemController.UpdateRecycle ===============", true);
        // Only undeleted rows of the recycle order type match, so the id of a record of another
        // type also ends in DataNotFound.
        var recycleMain = await _recycleMainRepo.Where(r => r.DeleteDatetime == null && r.EN_Type == (short)OemOrderTypeEnum.Recycle && r.Id == patchBody.Id).FirstOrDefaultAsync();
        
        if (recycleMain == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.DataNotFound); //404
        }

        // A positive market id marks an admin bound to a member market; such admins may edit only
        // while ScheduleDate is null, while others skip the check.
        var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
        if (memberMarketId > 0)
        {
            if (recycleMain.ScheduleDate != null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.OnlyScheduleDateNotNull); //836
            }
        }
        
        var ltRecycleDetails = await _recycleDetailRepo.Where(r => r.DeleteDatetime == null && r.RecycleId == recycleMain.Id).ToListAsync();

        // The inner join attaches each link's stock Status and drops links whose stock is deleted;
        // this list is loaded once and used as a snapshot throughout.
        var ltRecycleDetailStocks = await _recycleDetailStockRepo.Where(r => r.DeleteDatetime == null && ltRecycleDetails.Select(o => o.Id).Contains(r.RecycleDetailId))
            .Join(_stockRepo.Where(r => r.DeleteDatetime == null), detailStock => detailStock.StockId, stock => stock.Id, (_detailStock, _stock) => new { detailStock = _detailStock, status = _stock.Status })
            .ToListAsync();
        
        Velvevio.Debug.AppendLog("ltRecycleDetailStocks: " + JsonHelper.ToJson(ltRecycleDetailStocks), true);
        
        try
        {
            // Enabled flow lets the ambient transaction follow the awaits below; without it the
            // repository calls after the first await could run outside the scope.
            using (var trans = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                //先刪除再新增
                var oldDelivery = await _oemDeliveryService.GetDeliveryObj(recycleMain.OrderMainId, ZendeVio.Core.Enums.OrderAddress.Type.Recycle);

                // An Id above zero means an address exists; it is soft-deleted and a new row is
                // added rather than edited in place.
                if (oldDelivery.Id > 0)
                {
                    await _orderAddressRepo.MarkDeleteByIdAsync(oldDelivery.Id, _admin.Id);
                }

                // Delivery must be present in the body, otherwise this throws inside the scope and
                // every write is rolled back.
                var idx = new OemOrderAddress { OrderId = recycleMain.OrderMainId , EN_Type = (short)ZendeVio.Core.Enums.OrderAddress.Type.Recycle , Receiver = patchBody.Delivery.Receiver , Mobile = patchBody.Delivery.Mobile, ZipCode = patchBody.Delivery.ZipCode , County = patchBody.Delivery.County , City = patchBody.Delivery.City , Address = patchBody.Delivery.Address};
                idx = await _orderAddressRepo.AddAsync(idx, _admin.Id);

                recycleMain.ApplyDate = patchBody.ApplyDate;
                recycleMain.Memo = patchBody.Memo;

                recycleMain = await _recycleMainRepo.UpdateAsync(recycleMain, _admin.Id);
                
                //reCal recycleDetail

                if (patchBody.Details != null && patchBody.Details.Count > 0)
                {
                    
                    Velvevio.Debug.AppendLog(JsonHelper.ToJson(patchBody.Details), true);
                    
                    
                    // 以現有的作計算 1. 找不到的要刪除 2 現有的修改Qty
                    foreach (var detailObj in ltRecycleDetails)
                    {
                        // Existing recycle details are matched by comparing the body's
                        // OrderDetailId with the recycle detail Id; body entries with no matching
                        // row are not inserted here.
                        var insertDetail = patchBody.Details.FirstOrDefault(o => o.OrderDetailId == detailObj.Id);
                        if (insertDetail == null) //表示新的沒有 要刪除
                        {
                            await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltRecycleDetailStocks.Where(o=>o.detailStock.RecycleDetailId == detailObj.Id).Select(o=>o.detailStock).ToList(),_admin.Id);
                            await _recycleDetailRepo.MarkDeleteAsync(detailObj, _admin.Id);
                        }
                        else
                        {
                            
                            //1.刪除 2.庫存變回來 staff
                            if (insertDetail.Stocks == null || insertDetail.Stocks.Count == 0) //現有都要刪除
                            {
                                await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltRecycleDetailStocks.Where(o=>o.detailStock.RecycleDetailId == detailObj.Id).Select(o=>o.detailStock).ToList(),_admin.Id);
                            }
                            else
                            {
                                var ltOldStocks = ltRecycleDetailStocks.Where(o => o.detailStock.RecycleDetailId == detailObj.Id);

                                foreach (var stockObj in ltOldStocks)
                                {
                                    // A link survives only when its stock is listed in the body
                                    // and that stock's status is Staff; listed stocks in any other
                                    // status are removed, and unlisted new stocks are not added.
                                    var newIt = insertDetail.Stocks.FirstOrDefault(o => o.Id == stockObj.detailStock.StockId);
                                    if (newIt == null) //在新的detailStock找不到 表示需要刪除
                                    {
                                        await  _recycleDetailStockRepo.MarkDeleteAsync(stockObj.detailStock,_admin.Id);
                                    }
                                    else
                                    {
                                        if(stockObj.status != (short)OemStockStatusEnum.Staff)
                                        {
                                            await _recycleDetailStockRepo.MarkDeleteAsync(stockObj.detailStock,_admin.Id);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // After the reload only surviving details remain, so the quantity recount
                    // below ignores the ones just removed.
                    ltRecycleDetails = await _recycleDetailRepo.Where(r => r.DeleteDatetime == null && r.RecycleId == recycleMain.Id).ToListAsync(); //要重抓一次 上面的MarkDelete會把原來的物件disabled

                    var ltCurrentDetailStocks = await _recycleDetailStockRepo.Where(r => r.DeleteDatetime == null && ltRecycleDetails.Select(o=>o.Id).Contains(r.RecycleDetailId)).ToListAsync(); //要重抓一次 上面的MarkDelete會把原來的物件disabled
                    if( ltCurrentDetailStocks != null && ltCurrentDetailStocks.Count > 0) //表示現在有出租明細
                    {
                        foreach(var item in ltRecycleDetails)
                        {
                            // Example: a detail with three live links gets Qty 3; a detail with
                            // none gets Qty 0 but stays, as long as some other detail still has
                            // links.
                            item.Qty = ltCurrentDetailStocks.Where(o=>o.RecycleDetailId == item.Id).Count();
                            await _recycleDetailRepo.UpdateAsync(item,_admin.Id);
                        }
                    }
                    else // 表示單品跟組合包的Stocks已經全部刪除 ，維修明細也要刪除
                    {
                       // No live link remains under any detail, so the whole order is
                       // soft-deleted.
                       await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                       await _recycleMainRepo.MarkDeleteAsync(recycleMain, _admin.Id);
                    }

                    // Product ids come from every order detail id in the body, including details
                    // whose recycle row was removed above.
                    var sourceTypes = await _orderDetailRepo
                        .Where(r => patchBody.Details.Select(o=>o.OrderDetailId).Contains(r.Id))
                        .Select(r => r.ProductId)
                        .ToListAsync();

                    var curMain = await _oemService.CheckAndReadOemOrderMain(recycleMain.OrderMainId);
                    
                    // Runs with the zip code of the address added above, even when the main record
                    // was just soft-deleted in the else branch.
                    await UpdateRecycleFreightage(curMain.OemMarketId, idx.ZipCode, sourceTypes, recycleMain);

                }
                else //前端如果沒有傳keyItems來 ，就全部刪除
                {
                    Velvevio.Debug.AppendLog("patchBody.Details == null, Remove All.", true);
                    // A null or empty Details list removes every link, detail and the main record.
                    await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltRecycleDetailStocks.Select(o=>o.detailStock).ToList(),_admin.Id);
                    await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                    
                    await _recycleMainRepo.MarkDeleteAsync(recycleMain, _admin.Id);
                }
                
                // Commits only when every step above has finished; an exception leaves the scope
                // without Complete and rolls back.
                trans.Complete();
            }
        }
        catch (Exception ex)
        {
            // The DataNotFound and OnlyScheduleDateNotNull checks run before this try, so only
            // failures inside the transaction are logged here; the bare rethrow keeps the stack
            // trace.
            Velvevio.Debug.AppendLog(ex.ToString(), true);
            throw;
        }


        return Ok();
    }
}
