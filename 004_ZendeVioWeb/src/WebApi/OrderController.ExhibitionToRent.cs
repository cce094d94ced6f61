/*
 * Cancels a store's live exhibition-rental orders whose details hold any of the given stock ids,
 * then cancels any order header left with no active details. The first pass cancels each matched
 * detail and every detail whose OriginalId points to it. The second pass checks each matched
 * header and, once it is cancelled, also checks the mains returned for its order number. Both
 * passes write through the injected repositories and log to Velvevio.Debug.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Web.Controllers;
using ZendeVio.Core;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Models.Order;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 更改門市展示出租中轉客人租用 (Admin 專用)
        /// 門市展示轉客人租用
        /// </summary>
        [NonAction]
        public async Task ChangeStoreExhibition_Rent(int storeId, List<OrderDetailStock> ltNewOrderDetailStocks, User userObj)
        {
            // A null or empty stock list returns before any query, so nothing is logged or
            // changed.
            if (ltNewOrderDetailStocks == null || ltNewOrderDetailStocks.Count <= 0) return;

            //門市展示出租中 & 狀態 != 取消
            var ltRetOrder = await _orderMainRepo.Where(r => r.DeleteDatetime == null && r.OwnerStoreId == storeId && r.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.門市展示 && r.EN_Status != (int)Core.Enums.OrderMain.Status.訂單中止)
                                                                                                .Join(_orderDetailRepo.Where(r => r.DeleteDatetime == null),
                                                                                                main => main.Id,
                                                                                                detail => detail.OrderId,
                                                                                                (main, detail) => new { main, detail })
                                                                                                .Join(_orderDetailStockRepo.Where(r => r.DeleteDatetime == null && ltNewOrderDetailStocks.Select(o => o.StockId).Contains(r.StockId)),
                                                                                                obj => obj.detail.Id,
                                                                                                stock => stock.OrderDetailId,
                                                                                                (obj, stock) => new { obj.main, obj.detail, stock }).ToListAsync();


            Velvevio.Debug.AppendLog("==============================================", true);
            Velvevio.Debug.AppendLog(ltRetOrder.ToJson(), true);
            Velvevio.Debug.AppendLog("==============================================", true);
            // The joins yield one row per matching stock record, so a detail or main linked to
            // several listed stocks appears more than once here.
            foreach (var item in ltRetOrder)
            {
                item.detail.EN_Status = (int)Core.Enums.OrderDetail.Status.訂單中止; //取消
                // Cancellations are saved before the second pass, because the active-detail counts
                // there must read these updated statuses to decide whether a main can close.
                await _orderDetailRepo.UpdateAsync(item.detail,-userObj.Id);

                Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL<< " + item.detail.ToJson(), true);

                // Details that reference this one through OriginalId are cancelled together with
                // it.
                var ltSubOrderDetail = await _orderDetailRepo.Where(r => r.OriginalId == item.detail.Id).ToListAsync();
                if(ltSubOrderDetail != null && ltSubOrderDetail.Count > 0)
                {
                    foreach (var dt in ltSubOrderDetail)
                    {
                        dt.EN_Status = (int)Core.Enums.OrderDetail.Status.訂單中止;
                    }
                    await _orderDetailRepo.UpdateRangeAsync(ltSubOrderDetail,-userObj.Id);

                    Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL (Sub)<< " + ltSubOrderDetail.ToJson(), true);
                }
            }

            // Holds ids of mains already handled, since ltGroupFirstRet can repeat a main and
            // group lookups can return mains seen before.
            List<long> ltProcessedIds = new List<long>();
            var ltGroupFirstRet = ltRetOrder.Select(r => r.main).ToList();
            foreach (var eo in ltGroupFirstRet)
            {
                // Skips a main cancelled earlier or already reached as a group member.
                if (ltProcessedIds.Contains(eo.Id)) continue;

                //有在群組裡面的不執行
                if (await _orderDetailRepo.Where(r => r.DeleteDatetime == null
                                                && r.OrderId.Equals(eo.Id)
                                                && r.EN_Status != (int)Core.Enums.OrderDetail.Status.訂單中止)
                                                .CountAsync() == 0)
                {
                    //門市展示出租中取消
                    eo.EN_Status = (int)Core.Enums.OrderMain.Status.訂單中止;
                    // Appends the note on a new line, for example remark "A" becomes
                    // "A\r\n門市展示轉客人租用", while a null or empty remark becomes just the note.
                    eo.Remark = String.IsNullOrEmpty(eo.Remark) ? "門市展示轉客人租用" : eo.Remark + "\r\n門市展示轉客人租用";
                    await _orderMainRepo.UpdateAsync(eo,-userObj.Id);

                    Velvevio.Debug.AppendLog(">>UPDATE ORDER MAIN<< " + eo.ToJson(), true);

                    // Only cancelled mains are marked here, so a main that still has active
                    // details is re-counted each time it repeats in the list.
                    ltProcessedIds.Add(eo.Id);

                    // Group mains are found by this order's OrderNum; the result may include eo
                    // itself, which the processed check then skips.
                    var ltGroupOrderMain = await _orderService.GetGroupOrderMains(eo.OrderNum);
                    foreach (var main in ltGroupOrderMain)
                    {
                        if (ltProcessedIds.Contains(main.Id)) continue;

                        // Each group member closes only when none of its own details are still
                        // active.
                        if (await _orderDetailRepo.Where(r => r.DeleteDatetime == null
                                                        && r.OrderId == main.Id
                                                        && r.EN_Status != (int)Core.Enums.OrderDetail.Status.訂單中止)
                                                        .CountAsync() == 0)
                        {
                            main.EN_Status = (int)Core.Enums.OrderMain.Status.訂單中止;
                            main.Remark = String.IsNullOrEmpty(main.Remark) ? "門市展示轉客人租用" : main.Remark + "\r\n門市展示轉客人租用";
                            await _orderMainRepo.UpdateAsync(main, -userObj.Id);

                            Velvevio.Debug.AppendLog(">>UPDATE ORDER MAIN<< " + main.ToJson(), true);
                        }

                        // Group members are marked even when left open, so a member with active
                        // details that appears later in ltGroupFirstRet is skipped at the top of
                        // the outer loop.
                        ltProcessedIds.Add(main.Id);
                    }
                }
            }
        }
    }
}
