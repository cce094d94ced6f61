/*
 * Adds detail lines to an order, then places them on the order's packing records inside one
 * ambient transaction. The order service creates the details. The top-level details are grouped by
 * start date. For each date, the code finds or creates up to two packing records for the order:
 * one `CarryBed.OnlyWheelchair` record for items whose freight type is not the configured bed
 * type, and one `CarryBed.WithBed` record for bed items. Each top-level detail and its child
 * details get `PackingDetail` rows pointing at the matching record. The touched packing records
 * are returned.
 */
using ZendeVio.Core.SeedWork;
using ZendeVio.Core.Enums.Packing;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Pages;
using ZendeVio.Core.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Velvevio;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using ZendeVio.Core.Middlewares;
using System.Diagnostics;
using System.Transactions;

namespace ZendeVio.Admin.WebApi;

public class OrderController : BaseApiController
{
    /// <summary>
    /// 單親送貨單建立子預約單
    /// </summary>
    /// <param name="postBody"></param>
    /// <returns></returns>
    /// <exception cref="CustomException{ApiStatus}"></exception>
    [HttpPost("{action}")]
    public async Task<List<PackingMain>> AppendDetail(OrderDetailPostModel postBody)
    {

        Debug.AppendLog("===== AppendDetail =====", true);
        // The details are created before the transaction scope below is opened, so this call is
        // not enlisted in it.
        var list = await _orderService.CreateDetail(postBody, _admin.Id);
        Debug.AppendLog($"建立子項目: \r\n{list.ToJson()}\r\n");
        var mainObj = await _orderService.CheckAndGetOrderMain(postBody.OrderId);
        var ltPackingMain = new List<PackingMain>();

        if (mainObj != null)
        {
            // With async flow enabled, the ambient transaction follows the awaits below. Disposing
            // the scope without `Complete` rolls back every enlisted write.
            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            try
            {
                Debug.AppendLog("Begin TransactionScope", true);

                var ltDateObjs = list.Where(o => o.ParentProductId == -1).GroupBy(o => o.StartDate.Value)
                    .Select(g => new { dd = g.Key, list = g.OrderBy(o => o.ProductName).ToList() })
                    .OrderBy(o => o.dd).ToList();

                Debug.AppendLog($"ltDateObjs: \r\n{ltDateObjs.ToJson()}\r\n");

                var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

                foreach (var dateObj in ltDateObjs)
                {
                    PackingMain packingMain = null;
                    // An existing wheelchair record for this order and date is reused. If its
                    // `EN_Status` is at most 200, it is moved to `PartialReel`. A higher status
                    // throws `BadParameters`, which aborts the whole scope.
                    if (dateObj.list.Any(o => o.FreightTypeId != bedFreightTypeId))
                    {
                        packingMain = (await _packingMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null
                        && r.OrderMainId == mainObj.Id
                        && r.ScheduleDate == dateObj.dd
                        && r.Is_CarryBed == (int)CarryBed.OnlyWheelchair));

                        if (packingMain == null)
                        {
                            packingMain = await _packingService.Create(mainObj.Id, dateObj.dd, CarryBed.OnlyWheelchair, _admin.Id);
                        }
                        else
                        {
                            if (packingMain.EN_Status <= 200)
                            {
                                packingMain.EN_Status = (int)PackingStatus.PartialReel;

                                await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);
                            }
                            else
                            {
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.BadParameters);
                            }
                        }

                        ltPackingMain.Add(packingMain);
                        Debug.AppendLog($"packingMain: \r\n{packingMain.ToJson()}\r\n");
                    }

                    PackingMain packingMainForBed = null;
                    // Mirrors the block above for bed items, using the `WithBed` record for the
                    // same order and date.
                    if (dateObj.list.Any(o => o.FreightTypeId == bedFreightTypeId))
                    {
                        packingMainForBed = await _packingMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null
                        && r.OrderMainId == mainObj.Id
                        && r.ScheduleDate == dateObj.dd
                        && r.Is_CarryBed == (int)CarryBed.WithBed);

                        if (packingMainForBed == null)
                        {
                            packingMainForBed = await _packingService.Create(mainObj.Id, dateObj.dd, CarryBed.WithBed, _admin.Id);
                        }
                        else
                        {
                            if (packingMainForBed.EN_Status <= 200)
                            {
                                packingMainForBed.EN_Status = (int)PackingStatus.PartialReel;

                                await _packingMainRepo.UpdateAsync(packingMainForBed, _admin.Id);
                            }
                            else
                            {
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.BadParameters);
                            }
                        }

                        ltPackingMain.Add(packingMainForBed);
                        Debug.AppendLog($"packingMainForBed: \r\n{packingMainForBed.ToJson()}\r\n");
                    }

                    var x = new List<PackingDetail>();

                    foreach (var orderDetail in dateObj.list)
                    {
                        Debug.AppendLog($"orderDetail: {orderDetail.ProductCode}");

                        //一般
                        long tmpPackingId = -1;
                        //床類
                        if (orderDetail.FreightTypeId == bedFreightTypeId)
                        {
                            if (packingMainForBed == null)
                            {
                                Debug.AppendLog($"品項為床，但無床的出貨單!", true);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.BadParameters);
                            }

                            tmpPackingId = packingMainForBed.Id;
                        }
                        else
                        {
                            if (packingMain == null)
                            {
                                Debug.AppendLog($"品項為一般品，但無一般品的出貨單!", true);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.BadParameters);
                            }

                            tmpPackingId = packingMain.Id;
                        }

                        orderDetail.EN_Status = (int)DetailStatus.Format;

                        x.Add(new()
                        {
                            PackingId = tmpPackingId,
                            OrderDetailId = orderDetail.Id,
                            ProductId = orderDetail.ProductId,
                            Qty = orderDetail.Qty,
                            ParentProductId = orderDetail.ParentProductId
                        });

                        // Children are matched by `ParentProductId` equal to this detail's
                        // `ProductId` across the whole list, not just this date. Each child is put
                        // on the parent's packing record, whatever the child's own freight type.
                        var tmp = list.Where(o => o.ParentProductId == orderDetail.ProductId).ToList();

                        if (tmp != null && tmp.Count > 0)
                        {
                            foreach (var o in tmp)
                            {
                                o.EN_Status = (int)DetailStatus.Format;
                                x.Add(new PackingDetail
                                {
                                    PackingId = tmpPackingId,
                                    OrderDetailId = o.Id,
                                    ProductId = o.ProductId,
                                    Qty = o.Qty, 
                                    ParentProductId = o.ParentProductId
                                });
                            }
                        }
                    }

                    await _packingDetailRepo.AddRangeAsync(x, _admin.Id);
                }

                // Saves the status changes for every created detail, including any child whose
                // parent matched nothing and so got no packing row.
                await _orderDetailRepo.UpdateRangeAsync(list, _admin.Id);

                // Marks the scope to commit. The commit takes effect when `tran` is disposed at
                // the end of the `if` block.
                tran.Complete();
            }
            catch (Exception ex)
            {
                // Logs and rethrows with the original stack trace. Because `Complete` was never
                // reached, the scope rolls back on dispose.
                Debug.AppendLog(ex.ToString(), true);
                throw;
            }
            Debug.AppendLog("tran.Complete()", true);
        }

        Debug.AppendLog(ltPackingMain.ToJson(), true);
        Debug.AppendLog("----- AppendDetail End -----", true);

        // Holds at most one wheelchair record and one bed record per start date, in date order.
        return ltPackingMain;
    }
}
