/*
 * Admin actions that move an order through its lifecycle. PauseOrder stops one order: it removes
 * its rental packings, returns the units tied to its details to the rentable state with a stock
 * log, and marks the details and the order as stopped. RestoreOrder reopens an order by resetting
 * its statuses, and ClosedOrder stops every order sharing an order number once checks pass. Delete
 * marks an order and its related records deleted, and Calculate recomputes freight without saving.
 * Each writing action runs its writes in a TransactionScope that commits only at Complete.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Transactions;
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.OrderMain.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Freight;
using static ZendeVio.Core.Models.OrderDetail;
using static ZendeVio.Core.Models.OrderMain;
using static ZendeVio.Core.Models.StockService;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using Order = ZendeVio.Core.Models.Freight.Order;

namespace ZendeVio.Admin.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 訂單管理-暫緩出貨通知
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<IActionResult> PauseOrder([FromQuery] long id)
        {
            // A deleted order counts as not found.
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            // Everything from here to Complete runs in the ambient transaction.
            // TransactionScopeAsyncFlowOption.Enabled keeps that transaction attached across the
            // awaits, and an exception before Complete rolls it back.
            var ltDetailAll = await _orderDetailRepo.Where(r => (r.OrderId == orderMainObj.Id) && r.DeleteDatetime == null).ToListAsync();
            // Only rental-type packings of this order are removed; packings of other types stay.
            var packings = await _packingMainRepo.Where(o => o.DeleteDatetime == null && o.EN_Type == (int)Core.Enums.Packing.Type.租賃 && o.OrderMainId == id).ToListAsync();
            // A packing line must belong to one of those packings and also to a live detail of
            // this order.
            var ltPackingDetails = await _packingDetailRepo.Where(r => r.DeleteDatetime == null && packings.Select(o => o.Id).Contains(r.PackingId) && ltDetailAll.Select(o => o.Id).Contains(r.OrderDetailId)).ToListAsync();
            await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
            await _packingMainRepo.MarkDeleteRangeAsync(packings, _admin.Id);

            // 刪除 自取的出庫紀錄
            var ltOrderDetailStocks = await _orderDetailStockRepo.Where(r => (ltDetailAll.Select(o => o.Id).Contains(r.OrderDetailId)) && (r.DeleteDatetime == null)).ToListAsync();
            // When no units are attached, no stock log is written and only the statuses change.
            if (ltOrderDetailStocks != null && ltOrderDetailStocks.Count > 0)
            {
                List<Core.Models.StockService.Input.Create> ltInput = new();
                foreach (var item in ltOrderDetailStocks)
                {
                    // Each unit goes back to 可租用 with no order links and StoreId -1, recorded with
                    // the given memo.
                    ltInput.Add(new()
                    {
                        StockId = item.StockId,
                        Status = (short)Core.Enums.Stock.Status.可租用,
                        Memo = "訂單管理-轉待通知訂單",
                        OrderMainId = null,
                        OrderDetailId = null,
                        StoreId = -1,
                    });
                }
                // The log entries are written before the links are marked deleted, inside the same
                // transaction.
                await _stockService.CreateLog(ltInput, _admin.Id);

                //刪除原本訂單的自取
                await _orderDetailStockRepo.MarkDeleteRangeAsync(ltOrderDetailStocks, _admin.Id);
            }

            // 原本訂單商品狀態 刪除
            foreach (var item in ltDetailAll)
            {
                // Details stay live with status 訂單中止, so RestoreOrder can still find them.
                item.EN_Status = (int)Core.Enums.OrderDetail.Status.訂單中止;
            }
            await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, _admin.Id);
            orderMainObj.EN_Status = (int)Core.Enums.OrderMain.Status.訂單中止;
            await _orderMainRepo.UpdateAsync(orderMainObj, _admin.Id);

            // Without Complete, disposing the scope at the end of the method rolls every write
            // back.
            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 訂單管理-還原訂單
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<IActionResult> RestoreOrder([FromQuery] long id)
        {
            // Only statuses are reset here; the packings and unit links that PauseOrder removed
            // are not recreated.
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);
            // 刪除的訂單 恢復狀態為待通知
            var ltDetailAll = await _orderDetailRepo.Where(r => (r.OrderId == orderMainObj.Id) && r.DeleteDatetime == null).ToListAsync();

            foreach (var item in ltDetailAll)
            {
                // Every live detail returns to 已確認, whatever status it had before.
                item.EN_Status = (int)Core.Enums.OrderDetail.Status.已確認;
            }
            await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, _admin.Id);

            // For 通路 and 直客 orders the new status depends on payment: 已付款 gives 待出貨, and anything
            // else gives 待付款. Orders from any other source go straight to 待出貨.
            if (orderMainObj.EN_Source == (int)Core.Enums.OrderMain.Source.通路 || orderMainObj.EN_Source == (int)Core.Enums.OrderMain.Source.直客)
            {
                if (orderMainObj.EN_PaymentStatus == (short)Core.Enums.OrderMain.PaymentStatus.已付款)
                {
                    orderMainObj.EN_Status = (int)Core.Enums.OrderMain.Status.待出貨;
                }
                else
                {
                    orderMainObj.EN_Status = (int)Core.Enums.OrderMain.Status.待付款;
                }
            }
            else
            {
                orderMainObj.EN_Status = (int)Core.Enums.OrderMain.Status.待出貨;
            }
            await _orderMainRepo.UpdateAsync(orderMainObj, _admin.Id);

            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 訂單管理-刪除作廢(狀態改為9999)
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<IActionResult> ClosedOrder([FromQuery] long id)
        {
            // Logged before any checks, so refused attempts also appear in the debug log.
            Velvevio.Debug.AppendLog("==================== ClosedOrder ====================", true);
            Velvevio.Debug.AppendLog("OrderMain: " + id.ToString(), true);
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // Closing applies to every order that GetGroupOrderMains returns for this order
            // number, not only the one given.
            List<OrderMain> ltOrderMainAll = await _orderService.GetGroupOrderMains(orderMainObj.OrderNum);
            var orderIds = ltOrderMainAll.Select(o => o.Id).ToList();

            /// <summary>
            /// 100:長租
            /// 200:短租
            /// 300:購買
            /// 400:舊新品
            /// </summary>
            var ltRentBuyType = new List<int> { (int)Core.Enums.OrderDetail.BuyType.租借_主產品, (int)Core.Enums.OrderDetail.BuyType.加購, (int)Core.Enums.OrderDetail.BuyType.加租_配件耗材 };

            // Any live, not yet stopped detail in the group whose buy type is 租借_主產品, 加購 or
            // 加租_配件耗材 blocks closing.
            var hasRentBuy = await _orderDetailRepo.Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId) && r.EN_Status != (short)Core.Enums.OrderDetail.Status.訂單中止 && ltRentBuyType.Contains(r.EN_BuyType)).CountAsync();

            if (hasRentBuy > 0)
            {
                // Logs the SQL of the blocking query before refusing.
                Velvevio.Debug.AppendLog("" + _orderDetailRepo.Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId) && r.EN_Status != (short)Core.Enums.OrderDetail.Status.訂單中止 && ltRentBuyType.Contains(r.EN_BuyType)).ToQueryString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAllowDeleteOrder);
            }


            /// <summary>
            /// 100:未付款(一律未付款)
            /// 300:已付款
            /// </summary>
            if (orderMainObj.EN_Source != (int)Core.Enums.OrderMain.Source.匯入)
            {
                // For orders not from 匯入, payment statuses are grouped across the group. Three
                // orders all 已付款 give one group and pass. Two paid and one unpaid give two groups
                // and are refused, and so is a single group that is not 已付款.
                var ltPaymentStatus = ltOrderMainAll.GroupBy(o => o.EN_PaymentStatus).Select(g => new { status = g.Key, count = g.Count() }).ToList();
                if (ltPaymentStatus.Count > 1)
                {
                    Velvevio.Debug.AppendLog("PaidError: ");
                    Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltPaymentStatus), false);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAllowDeleteOrder);
                }
                if (ltPaymentStatus.Count == 1 && ltPaymentStatus[0].status != (short)Core.Enums.OrderMain.PaymentStatus.已付款)
                {
                    Velvevio.Debug.AppendLog("PaidError,  PaymentStatus: " + ltPaymentStatus[0].status);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAllowDeleteOrder);
                }
            }

            // The group must have at least one order contract; none, or a null result, refuses
            // closing.
            var ltOrderContracts = await _orderService.GetOrderContracts(orderIds);
            if (ltOrderContracts == null || ltOrderContracts.Count == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAllowDeleteOrder);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            // All checks run before the transaction starts, so a refusal writes nothing. Each
            // order in the group is logged and saved with status 訂單中止.
            foreach (var item in ltOrderMainAll)
            {
                item.EN_Status = (int)Core.Enums.OrderMain.Status.訂單中止;
                Velvevio.Debug.AppendLog(JsonHelper.ToJson(item));
                await _orderMainRepo.UpdateAsync(item, _admin.Id);
            }
            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 刪除訂單
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            // A missing or already deleted order is refused with NotFound.
            var entity = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            // Child records are marked deleted before the order itself: rental packings and their
            // lines, recycle records, addresses and details.
            var packings = await _packingMainRepo.Where(r => r.DeleteDatetime == null && r.EN_Type == (int)Core.Enums.Packing.Type.租賃 && r.OrderMainId == id).ToListAsync();
            var ltPackingDetails = await _packingDetailRepo.Where(r => r.DeleteDatetime == null && packings.Select(p => p.Id).Contains(r.PackingId)).ToListAsync();
            await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
            await _packingMainRepo.MarkDeleteRangeAsync(packings, _admin.Id);

            var recycleMains = await _recycleMainRepo.Where(r => r.DeleteDatetime == null && r.OrderMainId == entity.Id).ToListAsync();
            // Recycle lines are read only when the order has recycle headers.
            if (recycleMains.Count > 0)
            {
                var ltRecycleDetails = await _recycleDetailRepo.Where(r => r.DeleteDatetime == null && recycleMains.Select(m => m.Id).Contains(r.RecycleId)).ToListAsync();
                await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                await _recycleMainRepo.MarkDeleteRangeAsync(recycleMains, _admin.Id);
            }

            var ltOrderAddress = await _orderAddressRepo.Where(r => (r.OrderId == entity.Id) && r.DeleteDatetime == null).ToListAsync();
            await _orderAddressRepo.MarkDeleteRangeAsync(ltOrderAddress, _admin.Id);

            var ltOrderDetails = await _orderDetailRepo.Where(r => (r.OrderId == entity.Id) && r.DeleteDatetime == null).ToListAsync();
            await _orderDetailRepo.MarkDeleteRangeAsync(ltOrderDetails, _admin.Id);


            // The order row is marked last, inside the same transaction as its children.
            await _orderMainRepo.MarkDeleteAsync(entity, _admin.Id);

            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// Recomputes freight for an edited order and returns the edited data with the updated
        /// freight; nothing is saved. Returns null when CheckAndGetOrderMain finds no order.
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpPost]
        public async Task<object?> Calculate([FromBody] CalculateOrder patchBody)
        {
            var mainObj = await _orderService.CheckAndGetOrderMain(patchBody.Id);
            if (mainObj != null)
            {
                var returnData = new Core.Models.OrderMain.FullItem();
                ConvertHelper.Reflection(returnData, patchBody);
                // Reflection skips enum-typed fields; the shipping method decides whether freight applies.
                returnData.EN_ShippingMethod = (int)patchBody.EN_ShippingMethod;
                Velvevio.Debug.AppendLog("======================== OrderController.Calculate ========================", true);
                Velvevio.Debug.AppendLog("ZipCode: " + returnData.Delivery.ZipCode, true);

                // Freight is worked out from the shipping method, the delivery zip code and each
                // detail's freight type, freight amounts and dates.
                var freightOrder = new Order()
                {
                    EN_ShippingMethod = returnData.EN_ShippingMethod,
                    ZipCode = returnData.Delivery.ZipCode,
                };
                // With no detail list, no detail items are copied and nothing is updated
                // afterwards.
                if (returnData.Details.List != null)
                {
                    freightOrder.ltDetailItems = returnData.Details.List.Select(o => new Order.DetailItem()
                    {
                        ProductId = o.ProductId,
                        ProductName = o.ProductName,
                        FreightTypeId = o.FreightTypeId,
                        DeliveryFreightage = o.DeliveryFreightage,
                        TakebackFreightage = o.TakebackFreightage,
                        StartDate = o.StartDate,
                        EndDate = o.EndDate,
                    }).ToList();
                }

                // Stays -1 when the order has no owner store or GetOne finds none. Otherwise the
                // store's market is passed to the freight service.
                long marketId = -1;
                if (mainObj.OwnerStoreId > 0)
                {
                    var s = await _storeService.GetOne(mainObj.OwnerStoreId);
                    if (s != null)
                    {
                        marketId = s.MarketId;
                    }
                }

                freightOrder = await _freightService.HandleOrderFreightage(freightOrder, mainObj.OwnerStoreId, marketId);
                if (returnData.Details.List != null)
                {
                    foreach (var cartItem in returnData.Details.List)
                    {
                        if (freightOrder.ltDetailItems != null)
                        {
                            // Results are matched back by ProductId. If two lines share a product,
                            // both take the freight of the first matching result.
                            Order.DetailItem? newFreight = freightOrder.ltDetailItems.FirstOrDefault(o => o.ProductId == cartItem.ProductId);
                            if (newFreight != null)
                            {
                                cartItem.DeliveryFreightage = newFreight.DeliveryFreightage;
                                cartItem.TakebackFreightage = newFreight.TakebackFreightage;
                            }
                        }
                    }
                }

                Velvevio.Debug.AppendLog("-------------------------- OrderController.Calculate End --------------------------", true);

                // Only returnData is changed; this method does not update the stored order.
                return returnData;
            }

            return null;
        }

    }
}
