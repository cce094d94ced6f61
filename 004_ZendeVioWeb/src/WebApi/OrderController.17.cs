/*
 * Works out how much takeback freight and floor fee change when an order is renewed, and returns
 * the same request object with those amounts filled in. It resets the request's renewal amounts to
 * zero and skips all further work for ship-to-store orders. Otherwise it collects the main order
 * and every sibling order that shares its number prefix. When the master order's shipping method
 * is 200 and it charges takeback freight, each product's detail rows across those orders are
 * merged into one, overlaid with the client's rows and grouped by end date. Those groups decide
 * the new freight and floor fee, and each client row receives the new amount minus what was
 * already charged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using NPOI.Util;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    #region 訂單詳情(續租)

    /// <summary>
    /// Changes orderObj in place and returns it, so the Details come back in the sorted order and
    /// any row the calculation does not touch keeps the zero set below.
    /// </summary>
    [HttpPost]
    [Route("[action]")]
    public async Task<ZendeVio.Web.Models.RenewOrder.Main> HandleRenewFreightage([FromBody] ZendeVio.Web.Models.RenewOrder.Main orderObj)
    {
        Velvevio.Debug.AppendLog("-------------------------- HandleRenewFreightage Start ------ShippingMethod: " + orderObj.EN_ShippingMethod + "--------------------");

        if (orderObj.Details != null && orderObj.Details.Count > 0)
        {
            // Sorting by start date, end date, then product name fixes the order of the returned
            // rows.
            orderObj.Details = orderObj.Details.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
            foreach (var item in orderObj.Details)
            {
                // Zeroing both fields first means that ship-to-store orders, or masters that
                // charge no takeback freight, return 0 for every row.
                item.RenewTakebackFreightage = 0;
                item.RenewTakebackFloorFee = 0;
            }

            if (ZendeVio.Core.Helpers.OrderHelper.IsShipToStore(orderObj.EN_ShippingMethod) == false)
            {
                #region ----- 找主訂單 -----

                var orderMain = await _orderService.CheckAndGetOrderMain(orderObj.Id);
                if (orderMain == null) throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFind);

                // For example, "A100#2" gives "A100", which then matches "A100", "A100#1" and
                // "A100#2". A number with no '#' is used whole.
                var mainOrderNum = orderMain.OrderNum.Split('#')[0];

                var mainOrderPrefix = mainOrderNum + "#";
                // Sorting by Id makes First() the earliest order in the family, and that order is
                // treated as the master.
                var ltOrderMains = await _orderMainRepo.ReadOnly().Where(o => o.OrderNum == mainOrderNum || o.OrderNum.StartsWith(mainOrderPrefix)).OrderBy(o => o.Id).ToListAsync();
                var masterOrder = ltOrderMains.First();

                #endregion

                #region ----- 處理自取運費更動 -----

                if (masterOrder.EN_ShippingMethod == 200 && masterOrder.IsChargeTakebackFreight == true)
                {
                    // Only rows that are not deleted and have buy type 100 are kept. The Contains
                    // over the in-memory Ids turns into a set filter in the query.
                    var ltDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_BuyType == 100 && ltOrderMains.Select(o => o.Id).Contains(r.OrderId)).ToListAsync();
                    // Merges each product's rows from all orders into one. For example, Id 5 (Jan
                    // 1–31) and Id 9 (Feb 1–28) become Id 9 for Jan 1–Feb 28, with the fees
                    // summed. The largest Id is kept so that a client row can be matched by Id.
                    ltDetailAll = ltDetailAll.GroupBy(o => o.ProductId).Select(g => new OrderDetail
                    {
                        Id = g.Max(o => o.Id),
                        ProductId = g.Key,
                        ProductName = g.First().ProductName,
                        StartDate = g.Min(o => o.StartDate),
                        EndDate = g.Max(o => o.EndDate),
                        DeliveryFreightage = g.Sum(o => o.DeliveryFreightage),
                        TakebackFreightage = g.Sum(o => o.TakebackFreightage),
                        TakebackFloorFee = g.Sum(o => o.TakebackFloorFee),
                        FreightTypeId = g.First().FreightTypeId
                    }).ToList();

                    Velvevio.Debug.AppendLog($"ltDetailAll: " + ltDetailAll.Count);

                    Velvevio.Debug.AppendLog($"--------------------------- ltMergeDetails Start ---------------------------");

                    List<ZendeVio.Web.Models.RenewOrder.Detail> ltMergeDetails = new();
                    foreach (var item in ltDetailAll)
                    {
                        Velvevio.Debug.AppendLog($"※{item.StartDate.Value.ToString("yyyy-MM-dd")} ~ {item.EndDate.Value.ToString("yyyy-MM-dd")}:::{item.DeliveryFreightage.ToString("0000")} + {item.TakebackFreightage.ToString("0000")} ======> {item.ProductName}");

                        var detail = new ZendeVio.Web.Models.RenewOrder.Detail();
                        ConvertHelper.Reflection(detail, item);

                        // A client row is matched only when its Id is the largest detail Id for
                        // that product.
                        var clientRecord = orderObj.Details.FirstOrDefault(o => o.Id == detail.Id);
                        if (clientRecord != null)
                        {
                            // The copy keeps the client's renewal fields, while the start date and
                            // the fees already charged come from the merged database row.
                            var recordExtend = clientRecord.Copy();
                            recordExtend.StartDate = item.StartDate;
                            recordExtend.TakebackFreightage = item.TakebackFreightage;
                            recordExtend.TakebackFloorFee = item.TakebackFloorFee;

                            // For renew status 100 the row ends on the requested renewal end date,
                            // so it groups with the other rows that have that new end date.
                            if (recordExtend.EN_RenewStatus == 100)
                            {
                                recordExtend.EndDate = clientRecord.RenewEndDate;

                                // Admin or Staff users set status 200 and Store users set 700. For
                                // any other user type the copied status is left as it is.
                                if (userObj!.enType == Core.Enums.User.Type.Admin || userObj.enType == Core.Enums.User.Type.Staff)
                                {
                                    recordExtend.EN_Status = 200;
                                }
                                else if (userObj.enType == Core.Enums.User.Type.Store)
                                {
                                    recordExtend.EN_Status = 700;
                                }
                            }

                            ltMergeDetails.Add(recordExtend);
                        }
                        else
                        {
                            ltMergeDetails.Add(detail);
                        }
                    }

                    Velvevio.Debug.AppendLog($"ltMergeDetails: " + ltMergeDetails.Count);

                    Velvevio.Debug.AppendLog($"--------------------------- ltMergeDetails End ---------------------------");

                    // 依結束日分組
                    var ltDetailDateGroups = ltMergeDetails.GroupBy(o => o.EndDate).Select(g => new
                    {
                        dd = g.Key,
                        list = g.OrderBy(o => o.ProductName).ToList()
                    }).OrderBy(o => o.dd).ToList();

                    // 取得運費編列
                    var ltFreights = await _freightService.GetFreight(userObj!.StoreId, userObj.MarketId);
                    // If no freight table comes back, the freight deltas stay 0, but the floor-fee
                    // step below still runs.
                    if (ltFreights != null)
                    {
                        // NotHaveFreight is raised only when there is at least one end-date group
                        // and the table has no entry with zero freightage.
                        foreach (var dateObj in ltDetailDateGroups)
                        {
                            // 依 0元
                            var min0 = ltFreights.Where(o => o.Freightage == 0).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            if (min0 == null) throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotHaveFreight);

                            var isBreak = false;
                            // Within each end-date group, which is sorted by product name, only
                            // the first row whose freight type matches the zero-freight entry
                            // receives that amount.
                            foreach (var item0 in dateObj.list)
                            {
                                if (isBreak == false)
                                {
                                    if (item0.FreightTypeId == min0.TypeId)
                                    {
                                        item0.RenewTakebackFreightage = min0.Freightage;
                                        isBreak = true;
                                    }
                                }
                            }
                        }

                        // Returns new minus already charged, e.g. 300 charged and 0 now gives
                        // -300. A client detail Id that is no merged Id keeps 0.
                        foreach (var item in orderObj.Details)
                        {
                            var renewDetail = ltMergeDetails.FirstOrDefault(o => o.Id == item.Id);
                            if (renewDetail == null) continue;
                            if (renewDetail.RenewTakebackFreightage != renewDetail.TakebackFreightage)
                            {
                                item.RenewTakebackFreightage = renewDetail.RenewTakebackFreightage - renewDetail.TakebackFreightage;
                            }
                        }
                    }

                    #region 查詢訂單收件地址紀錄

                    // The address lookup uses the master order only. It takes the first address
                    // that is not deleted and has type 100.
                    var takebackAddress = await _orderAddressRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Type == 100 && r.OrderId == masterOrder.Id).FirstOrDefaultAsync();

                    #endregion

                    // 有自取 + 有收件地址 + 收件地址樓層是電梯
                    if (takebackAddress != null && takebackAddress.EN_Elevator == 200)
                    {
                        // The floor fee is charged only for the freight type that the system
                        // config marks as the bed type.
                        var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

                        var floorFees = await _freightService.GetFloorFees(userObj.StoreId, userObj.MarketId);
                        // If there is no fee entry for that type, the fee becomes 0, and the check
                        // below then skips the surcharge.
                        var floorFee = floorFees.FirstOrDefault(o => o.TypeId == bedFreightTypeId)?.Fee ?? 0;

                        if (floorFee > 0)
                        {
                            #region 比對產品清單 (若自取有床組則加入費用)

                            // The group lists hold the same objects as ltMergeDetails, so a fee
                            // set here can be seen by the Id lookup further down. Each end-date
                            // group charges at most one bed row.
                            foreach (var ltMergeDetail in ltDetailDateGroups)
                            {
                                var check = ltMergeDetail.list.FirstOrDefault(o => o.FreightTypeId == bedFreightTypeId);
                                if (check != null)
                                {
                                    check.RenewTakebackFloorFee = floorFee;
                                }
                            }

                            #endregion
                        }
                    }

                    foreach (var item in orderObj.Details)
                    {
                        var renewDetail = ltMergeDetails.FirstOrDefault(o => o.Id == item.Id);
                        if (renewDetail == null) continue;
                        // Unlike the freight loop, this subtracts without checking for a
                        // difference. For example, a new fee of 500 with 500 already charged gives
                        // 0, 500 with 0 charged gives 500, and 0 with 500 charged gives -500.
                        item.RenewTakebackFloorFee = renewDetail.RenewTakebackFloorFee - renewDetail.TakebackFloorFee;
                    }
                }

                #endregion
            }
        }

        Velvevio.Debug.AppendLog("-------------------------- HandleRenewFreightage End --------------------------");

        // For ship-to-store orders, empty Details, or masters that do not qualify, the request
        // comes back with only its sorting and zeroed fields changed.
        return orderObj;
    }

    #endregion
}
