/*
 * When stock items go out on a new rental, this finds store-display orders at the same store whose
 * details still hold any of that stock, and converts those details to the display state. A detail
 * whose linked stock all left is updated in place. A detail whose stock only partly left is split:
 * a new detail carries the moved stock, and the remainder keeps the rest. Parents are handled
 * before children so that split children can point at the split parent through an id map. Parent
 * and child statuses are then synced per order, and each affected order main and its group orders
 * are refreshed once through `UpdateOrderMainEntity`.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using JsonHelper = ZendeVio.Core.Helpers.JsonHelper;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;
using Microsoft.Extensions.Configuration;
using ZendeVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NPOI.HPSF;
using NPOI.XWPF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.Formula.Functions;
using NPOI.POIFS.Properties;
using static NPOI.POIFS.Crypt.CryptoFunctions;
using NPOI.SS.Formula;
using User = ZendeVio.Core.Models.User;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using Stock = ZendeVio.Core.Entities.Stock;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    /// <summary>
    /// 新租借帶走的庫存：其原保留明細轉成「展示」（整筆或拆出部分），並同步父子明細狀態。
    /// </summary>
    [NonAction]
    public async Task AutoConvertReservedItemsToDisplayedAsync(long storeId, List<OrderDetailStock> ltNewOrderDetailStocks = null, User userObj = null)
    {
        // Null or empty input does nothing; no query runs.
        if (ltNewOrderDetailStocks != null && ltNewOrderDetailStocks.Count > 0)
        {
            // Three-way join: non-deleted display orders of this store that are not aborted, then
            // their live details, then the live detail-stock links whose StockId is among the new
            // rental's stocks. It yields one row per matching link, so the same detail or main can
            // appear several times.
            var orderMainsOrigin = await _orderMainRepo.Where(r =>
                                    r.DeleteDatetime == null && // avoid querying deleted data
                                    r.OwnerStoreId == storeId &&
                                    r.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.門市展示 &&
                                    r.EN_Status != (int)Core.Enums.OrderMain.Status.訂單中止
                                ).Join(_orderDetailRepo.Where(r => r.DeleteDatetime == null),
                        main => main.Id, detail => detail.OrderId, (main, detail) => new { main = main, detail = detail })
                        .Join(_orderDetailStockRepo.Where(r =>
                                    r.DeleteDatetime == null &&
                                    ltNewOrderDetailStocks.Select(o => o.StockId).Contains(r.StockId)
                            ), obj => obj.detail.Id, stock => stock.OrderDetailId,
                               (obj, stock) => new { main = obj.main, detail = obj.detail, stock = stock })
                        .ToListAsync();
            Velvevio.Debug.AppendLog($@"==============================================");
            Velvevio.Debug.AppendLog(JsonHelper.ToJson(orderMainsOrigin));
            Velvevio.Debug.AppendLog($@"==============================================");
            // Duplicate detail ids, from several matching stocks on one detail, collapse here.
            var affectedDetailIds = orderMainsOrigin.Select(x => x.detail.Id).Distinct().ToList();

            // Loads every live stock link of the affected details, not only the transferred ones,
            // so the loop can separate stock that moved from stock that stays.
            List<OrderDetailStock> ods = await _orderDetailStockRepo.Where(r => affectedDetailIds.Contains(r.OrderDetailId) && r.DeleteDatetime == null).ToListAsync();
            var ltStockId = ods.Select(r => r.StockId).Distinct().ToList();
            // An empty id list skips the service call, and a null result from the service becomes
            // an empty list.
            List<Stock> transferredStocks = ltStockId.Count > 0 ? await _stockService.GetStockByIds(ltStockId) ?? new List<Stock>() : new List<Stock>();

            var newRentDetailIds = ltNewOrderDetailStocks.Select(o => o.OrderDetailId).Distinct().ToList();
            var newRentDetails = newRentDetailIds.Count > 0
                                    ? await _orderDetailRepo.ReadOnly()
                                            .Where(r => newRentDetailIds.Contains(r.Id) && r.DeleteDatetime == null)
                                            .ToListAsync()
                                    : new List<OrderDetail>();
            // The display end date is the earliest StartDate among the new rental's details,
            // falling back to DateTime.Now when none has one. Example: starts on the 3rd and the
            // 5th give the 3rd.
            var rentEndDate = newRentDetails.Where(r => r.StartDate.HasValue).Select(r => r.StartDate.Value).DefaultIfEmpty(DateTime.Now).Min();
            // parent 先處理 — 「原始 id → 子拆出 id」，供 child 指回新 parent 的 ParentOrderDetailId
            var orderDetails = orderMainsOrigin.GroupBy(x => x.detail.Id)
                                    .Select(g => new { detail = g.First().detail })
                                    .OrderBy(x => x.detail.ParentProductId == -1 ? 0 : 1)   // parent/單品(-1)先處理，保證可映射
                                    .ThenBy(x => x.detail.Id)
                                    .ToList();
            // Filled only for split parents (ParentProductId == -1). A parent updated in place
            // keeps its id and needs no entry.
            var detailIdMap = new Dictionary<long, long>();   // 原始 detail.Id -> 子拆出來的新 detail.Id
            foreach (var item in orderDetails)
            {
                // Per detail, linked stocks are divided into transferred and remaining. Both lists
                // are filtered through transferredStocks, so a link whose stock the service did
                // not return falls in neither.
                var odsStockIds = ods.Where(o => o.OrderDetailId == item.detail.Id).Select(o => o.StockId).ToList();
                var transferredStockIds = transferredStocks.Where(s => odsStockIds.Contains(s.Id) && ltNewOrderDetailStocks.Any(n => n.StockId == s.Id)).Select(s => s.Id).ToList();
                var remainingStockIds = transferredStocks.Where(s => odsStockIds.Contains(s.Id) && !transferredStockIds.Contains(s.Id)).Select(s => s.Id).ToList();

                if (transferredStockIds.Count == 0)
                {
                    Velvevio.Debug.AppendLog($">>SKIP ORDER DETAIL (nothing transferred)<< {JsonHelper.ToJson(item.detail)}");
                    continue;
                }

                // No stock stays behind, so the detail itself becomes the display record and no
                // split is needed.
                if (remainingStockIds.Count == 0)
                {
                    // 整筆全轉讓 → 直接把明細「保留」→「展示」
                    item.detail.EndDate = rentEndDate;
                    item.detail.EN_Status = 9999; // 展示
                    // If the parent was split earlier in this loop, the child follows the split
                    // parent. Otherwise the parent link is left unchanged.
                    if (item.detail.ParentProductId != -1 && detailIdMap.TryGetValue(item.detail.ParentOrderDetailId, out var newParentOrderDetailId))
                        item.detail.ParentOrderDetailId = newParentOrderDetailId; // 指向新 parent
                    await _orderDetailRepo.UpdateAsync(item.detail, -userObj.Id);
                    Velvevio.Debug.AppendLog($">>UPDATE ORDER DETAIL (all transferred)<< {JsonHelper.ToJson(item.detail)}");
                    continue;
                }
                // 部分件被轉讓：
                // 轉讓件應放入展示，剩餘件保持租借
                var split = new OrderDetail();
                // Copies the original's fields onto the new detail. Resetting Id makes the save
                // insert a new row, and OriginalId records the source detail.
                ConvertHelper.Reflection(split, item.detail, null);
                split.Id = 0;
                split.OriginalId = item.detail.Id;
                // Example: Qty 5 with 2 transferred stocks gives a split with Qty 2, and the
                // original is reduced to Qty 3.
                split.Qty = transferredStockIds.Count;
                split.EndDate = rentEndDate;
                split.EN_Status = 9999;                             // (展示)
                split.ModifierId = null;
                split.ModifyDatetime = null;
                if (item.detail.ParentProductId != -1 && detailIdMap.TryGetValue(item.detail.ParentOrderDetailId, out var sid)) // 子隨父拆出：指向新 parent 明細
                    split.ParentOrderDetailId = sid;
                // The entity returned by AddAsync supplies the new Id used by the map and by the
                // stock relinking.
                split = await _orderDetailRepo.AddAsync(split, -userObj.Id);
                // This relies on the ordering above: the parent's entry exists before any of its
                // children are visited.
                if (item.detail.ParentProductId == -1) detailIdMap[item.detail.Id] = split.Id; // 供隨後 child 指向新 parent
                Velvevio.Debug.AppendLog($">>ADD ORDER DETAIL (split-out transferred)<< {JsonHelper.ToJson(split)}");

                // remainder 應保持租借；不能全塞 (展示) EndDate
                item.detail.Qty = item.detail.Qty - transferredStockIds.Count;
                // The remainder keeps its own status and EndDate; only Qty shrinks.
                await _orderDetailRepo.UpdateAsync(item.detail, -userObj.Id);
                Velvevio.Debug.AppendLog($">>UPDATE ORDER DETAIL (remain displaying, Qty-={transferredStockIds.Count})<< {JsonHelper.ToJson(item.detail)}");

                // 轉讓的 stock 重新綁到 split
                var pulled = ods.Where(o => o.OrderDetailId == item.detail.Id && transferredStockIds.Contains(o.StockId)).ToList();
                // Moves the transferred stock links onto the split so that each stock is tied to
                // the detail whose quantity counts it.
                foreach (var o in pulled) o.OrderDetailId = split.Id;
                if (pulled.Count > 0)
                {
                    await _orderDetailStockRepo.UpdateRangeAsync(pulled, -userObj.Id);
                    Velvevio.Debug.AppendLog($">>UPDATE ODS (re-link {pulled.Count} stock to new detail {split.Id})<<");
                }

            }
            // Status sync works on every live detail of each touched order, not only the converted
            // ones.
            var touchedOrderMainIds = orderMainsOrigin.Select(o => o.main.Id).Distinct().ToList();
            if (touchedOrderMainIds.Count > 0)
            {
                // Order 有依存 OrderDetail，需要更新狀態
                var siblingDetails = await _orderDetailRepo.Where(r =>
                                        r.DeleteDatetime == null &&
                                        touchedOrderMainIds.Contains(r.OrderId)
                                    ).ToListAsync();
                // First pass: an in-use parent is closed when it has children and all of them are
                // closed. A parent with no children is left as is.
                var parentsToClose = new List<OrderDetail>();
                foreach (var orderId in touchedOrderMainIds)
                {
                    var byOrder = siblingDetails.Where(o => o.OrderId == orderId).ToList();
                    // parent 的所有 children 都已展示 → parent 也轉展示
                    var activeParents = byOrder.Where(o => o.ParentProductId == -1 && o.EN_Status == (int)Core.Enums.OrderDetail.Status.使用中).ToList();
                    foreach (var parent in activeParents)
                    {
                        var children = byOrder.Where(o => o.ParentOrderDetailId == parent.Id).ToList();
                        // The status compared here is the 已結案 enum value, not the 9999 written
                        // above, so details converted in this call count only if their statuses
                        // match.
                        if (children.Count > 0 && children.All(c => c.EN_Status == (int)Core.Enums.OrderDetail.Status.已結案))
                        {
                            parent.EN_Status = (int)Core.Enums.OrderDetail.Status.已結案;
                            parentsToClose.Add(parent);
                            Velvevio.Debug.AppendLog($">>UPDATE ORDER DETAIL (Parent auto-close)<< {JsonHelper.ToJson(parent)}");
                        }
                    }
                }
                if (parentsToClose.Count > 0)
                    await _orderDetailRepo.UpdateRangeAsync(parentsToClose, -userObj.Id);

                // 反向：parent 已展示時，把其下尚未展示的 children 也轉「展示」
                var childrenToDisplay = new List<OrderDetail>();
                // Reverse pass over the same in-memory list, so parents closed in the first pass
                // also pull their unclosed children to 已結案.
                foreach (var orderId in touchedOrderMainIds)
                {
                    var byOrder = siblingDetails.Where(o => o.OrderId == orderId).ToList();
                    var displayedParents = byOrder.Where(o => o.ParentProductId == -1 && o.EN_Status == (int)Core.Enums.OrderDetail.Status.已結案).ToList();
                    foreach (var parent in displayedParents)
                    {
                        var children = byOrder.Where(o => o.ParentOrderDetailId == parent.Id && o.EN_Status != (int)Core.Enums.OrderDetail.Status.已結案).ToList();
                        foreach (var child in children)
                        {
                            child.EN_Status = (int)Core.Enums.OrderDetail.Status.已結案;
                            childrenToDisplay.Add(child);
                            Velvevio.Debug.AppendLog($">>UPDATE ORDER DETAIL (child follow parent close)<< {JsonHelper.ToJson(child)}");
                        }
                    }
                }
                if (childrenToDisplay.Count > 0)
                    await _orderDetailRepo.UpdateRangeAsync(childrenToDisplay, -userObj.Id);

            }
            // Ensures each order main, including those reached through a group, is refreshed at
            // most once.
            var processedGroupOrderIds = new List<long>();
            foreach (var item in orderMainsOrigin)
            {
                if (processedGroupOrderIds.Contains(item.main.Id)) { continue; }
                // Rows repeat per matching link, so the processed check above stops a main from
                // being updated twice.
                var rt = await UpdateOrderMainEntity(item.main, userObj);
                // On a false result the main is not recorded. A later row of the same main retries
                // it, and its group orders are skipped for now.
                if (rt == false) { continue; }
                processedGroupOrderIds.Add(item.main.Id);

                // Related orders sharing this OrderNum are refreshed as well, skipping any that
                // were already handled.
                var ltGroupOrderMain = await _orderService.GetGroupOrderMains(item.main.OrderNum);
                foreach (var groupMain in ltGroupOrderMain)
                {
                    if (processedGroupOrderIds.Contains(groupMain.Id)) { continue; }
                    await UpdateOrderMainEntity(groupMain, userObj);
                    processedGroupOrderIds.Add(groupMain.Id);
                }
            }
        }
    }
}
