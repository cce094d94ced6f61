/*
 * Recomputes the takeback (return) freight owed when rental lines of an order are renewed, writing
 * each request line's extra charge into RenewTakebackFreightage. The request lines are sorted and
 * zeroed first, and pricing goes further only when the request is not in-store pickup and return
 * and the linked main order uses home delivery. It then merges the main-product rental lines of
 * every linked order by product and overlays the renewed dates from the request. It groups the
 * merged lines by return date and prices each date from the freight table of the user's store and
 * market. The difference between that price and the takeback freight already charged is copied
 * back onto the matching request lines.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NPOI.Util;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Order;
using ZendeVio.Web.Models;
using Velvevio;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    #region 訂單修改
    // File: Web/Controllers/WebApi/OrderController.cs
    // Method: HandleRenewFreightage
    [NonAction]
    public async Task<RenewOrder.Main> HandleRenewFreightage(RenewOrder.Main orderObj, Core.Models.User userObj)
    {
        Debug.AppendLog($"-------------------------- HandleRenewFreightage Start ------ShippingMethod: {orderObj.EN_ShippingMethod}--------------------", true);

        // A null or empty detail list skips all work, and the request is returned unchanged.
        if (orderObj.Details != null && orderObj.Details.Count > 0)
        {
            // 先順序明細
            orderObj.Details = orderObj.Details.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();

            // Every line starts at 0, so any line the pricing below never reaches, including every
            // line of a store-pickup order, reports no extra takeback charge.
            foreach (var detail in orderObj.Details)
            {
                // 初始化取貨費用為 0
                detail.RenewTakebackFreightage = 0M;
            }

            // 如果是送取型，則需要重新計算取貨費用
            if (orderObj.EN_ShippingMethod != (int)Core.Enums.OrderMain.ShippingMethod.到店自取及歸還)
            {
                OrderMain? mainOrderObj = await _orderService.CheckAndGetOrderMain(orderObj.Id);
                // A missing order stops the call with NotFound before anything is priced.
                if (mainOrderObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                // The part before '#' is the shared order number, so that number and the ones
                // that start with it and '#' are every linked order. Sorting by Id makes the first
                // entry the one with the lowest Id, which is treated as the main order.
                string mainOrderNum = mainOrderObj.OrderNum.Split('#')[0];
                string mainOrderPrefix = mainOrderNum + "#";
                // The trailing '#' keeps the match exact: a base of "A100" matches "A100" and
                // "A100#1" but not "A1000".
                List<OrderMain> ltOrderMains = await _orderMainRepo.ReadOnly()
                    .Where(o => o.OrderNum == mainOrderNum || o.OrderNum.StartsWith(mainOrderPrefix))
                    .OrderBy(o => o.Id)
                    .ToListAsync();

                // The loaded order's own number satisfies one of the two conditions, so First has
                // a row. This order's shipping method, not the requested one, decides whether
                // pricing goes on.
                OrderMain orderMainObj = ltOrderMains.First();
                // 主訂單為送取時，依所有訂單的明細重新計算取貨費用
                if (orderMainObj.EN_ShippingMethod == (int)Core.Enums.OrderMain.ShippingMethod.到府收送)
                {
                    // 取出所有訂單蒐集成的明細
                    List<OrderDetail>? ltDetailTemp = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品 && ltOrderMains.Select(o => o.Id).Contains(r.OrderId)).ToListAsync();
                    // Lines of one product across linked orders collapse into one. For example, Id
                    // 101 with takeback 300 and Id 205 with takeback 0 give one line with Id 205,
                    // the earliest start, the latest end and takeback 300. The name and freight
                    // type come from the group's first line.
                    ltDetailTemp = ltDetailTemp.GroupBy(o => o.ProductId).Select(g => new OrderDetail
                    {
                        Id = g.Max(o => o.Id),
                        ProductId = g.Key,
                        ProductName = g.First().ProductName,
                        StartDate = g.Min(o => o.StartDate),
                        EndDate = g.Max(o => o.EndDate),
                        DeliveryFreightage = g.Sum(o => o.DeliveryFreightage),
                        TakebackFreightage = g.Sum(o => o.TakebackFreightage),
                        FreightTypeId = g.First().FreightTypeId,
                    }).ToList();

                    Debug.AppendLog($"ltDetailAll: {ltDetailTemp.Count}", true);

                    Debug.AppendLog("--------------------------- ltMergeDetails Start ---------------------------", true);
                    List<RenewOrder.Detail> ltMergeDetails = new List<RenewOrder.Detail>();
                    foreach (OrderDetail detailAll in ltDetailTemp)
                    {
                        // ※2024-11-12 ~ 2024-11-20:::0500 + 0000 ======> 長型滑輪-鋁合金矽膠
                        string itemText = $"※{detailAll.StartDate.Value.ToString("yyyy-MM-dd")} ~ {detailAll.EndDate.Value.ToString("yyyy-MM-dd")}" +
                                          $":::{detailAll.DeliveryFreightage.ToString("0000")} + {detailAll.TakebackFreightage.ToString("0000")}" +
                                          $" ======> {detailAll.ProductName}";
                        Debug.AppendLog(itemText, true);

                        // 明細反射
                        RenewOrder.Detail detail = new RenewOrder.Detail();
                        // Fills a new request-shaped detail from the merged line. It is used as it
                        // stands when the request has no line with that Id.
                        ConvertHelper.Reflection<RenewOrder.Detail, OrderDetail>(detail, detailAll);

                        // Only a request line whose Id equals the group's highest Id matches. A
                        // request line carrying an older Id of the same product finds no merged
                        // line here.
                        RenewOrder.Detail? existingDetail = orderObj.Details.FirstOrDefault(o => o.Id == detail.Id);

                        if (existingDetail != null)
                        {
                            // The request line's values are kept, but the start date and the
                            // charged takeback freight come from the merged group. The difference
                            // worked out below is therefore measured against the product's
                            // takeback freight summed across the linked orders.
                            var newn = existingDetail.Copy();
                            newn.StartDate = detailAll.StartDate;
                            newn.TakebackFreightage = detailAll.TakebackFreightage;

                            if (newn.EN_RenewStatus == (int)Core.Enums.OrderDetail.RenewStatus.續租)
                            {
                                // A renewed line's return date becomes the requested new end date,
                                // so it is grouped and priced under the new return day.
                                newn.EndDate = existingDetail.RenewEndDate;
                                // Direct customers and channel referrals get 待確認, and channel
                                // users get 已確認. Any other user type keeps the line's current
                                // status.
                                if (userObj.enType == Core.Enums.User.Type.直客 || (int)userObj.enType == (int)Core.Enums.User.Type.通路轉介)
                                {
                                    // 明細狀態：業務簽核
                                    newn.EN_Status = (int)Core.Enums.OrderDetail.Status.待確認;
                                }
                                else if ((int)userObj.enType == (int)Core.Enums.User.Type.通路)
                                {
                                    // 明細狀態：等待外務簽核
                                    newn.EN_Status = (int)Core.Enums.OrderDetail.Status.已確認;;
                                }
                            }
                            
                            ltMergeDetails.Add(newn);
                            
                        }
                        else
                        {
                            ltMergeDetails.Add(detail);
                        }
                    }

                    Debug.AppendLog($"ltMergeDetails: {ltMergeDetails.Count}", true);
                    Debug.AppendLog("--------------------------- ltMergeDetails End ---------------------------", true);

                    // 計算費用
                    var ItemList = ltMergeDetails
                        .GroupBy(o => o.EndDate) // 先對明細根據 EndDate 分組
                        .Select(g => new
                        {
                            // g.Key 是當前群組的 EndDate 值
                            dd = g.Key,
                            // g 是當前群組的所有明細
                            list = g.OrderBy(o => o.ProductName).ToList() // 再依 ProductName 對明細排序
                        }).OrderBy(o => o.dd).ToList();
                    
                    // 計算費用
                    var ltFreight = await _freightService.GetFreight(userObj.StoreId, userObj.MarketId);
                    // 回收地址所在的運費區域
                    long takebackAreaId = orderObj.Delivery?.FreightAreaId ?? await _freightService.GetFreightAreaId(orderObj.Delivery?.ZipCode);
                    // With no freight table the merged lines are not priced, and every request
                    // line keeps 0.
                    if(ltFreight != null)
                    {
                        // Each distinct return date is priced once. Of the rates of the takeback
                        // area for the freight types returned that day, the highest Freightage wins.
                        foreach (var dateObj in ItemList)
                        {
                            // 1. 使用 FirstOrDefault 直接取得運費資料，若無資料就返回 null
                            Core.Models.Freight.Output? freigt = ltFreight
                                .Where(o => o.AreaId == takebackAreaId && dateObj.list.Any(d => d.FreightTypeId == o.TypeId))
                                .OrderByDescending(o => o.Freightage)
                                .FirstOrDefault();

                            // A return date with no rate for the takeback area and that day's
                            // freight types fails the whole call with NotFound.
                            if (freigt == null)
                            {
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                            }
                            
                            // 2. 將運費塞入第一筆符合運費類型的明細
                            bool found = false;
                            // Suppose a day holds types A and B, with rates 300 and 500 in the
                            // area. Then 500 is chosen and written only to the first type-B line
                            // in ProductName order.
                            foreach(RenewOrder.Detail detail in dateObj.list)
                            {
                                if(!found && detail.FreightTypeId == freigt.TypeId)
                                {
                                    detail.RenewTakebackFreightage = freigt.Freightage;
                                    // The flag stops later lines of the same type on that day from
                                    // also taking the rate, so each return date is charged once.
                                    found = true;
                                }
                            }
                        }
                        
                        foreach (RenewOrder.Detail item in orderObj.Details)
                        {
                            // A request line Id may be absent from the merged lines; such a line keeps 0.
                            RenewOrder.Detail? detailAll = ltMergeDetails.FirstOrDefault(o => o.Id == item.Id);

                            // For example, a charged takeback of 300 and a new day rate of 500 put
                            // 200 on the request line. Equal values leave the request line at 0.
                            if (detailAll != null && detailAll.RenewTakebackFreightage != detailAll.TakebackFreightage)
                            {
                                // A merged line that got no rate above keeps whatever
                                // RenewTakebackFreightage it already held, and its difference is
                                // taken from that value.
                                item.RenewTakebackFreightage = detailAll.RenewTakebackFreightage - detailAll.TakebackFreightage;
                            }
                        }
                    }
                }
            }
        }

        Debug.AppendLog($"-------------------------- HandleRenewFreightage End --------------------------", true);
        // The same instance passed in is returned, with Details reordered and
        // RenewTakebackFreightage filled in.
        return orderObj;
    }


    #endregion
}
