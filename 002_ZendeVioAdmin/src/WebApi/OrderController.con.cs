using System.Security.Claims;
using System.Text.Json;
using System.Transactions;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Models.OrderMain.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Freight;
using ZendeVio.Core.Models.OrderDetail;
using ZendeVio.Core.Models.OrderDetailStockService;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Core.Models.StockService;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ZendeVio.Admin.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 訂單管理-暫緩出貨通知
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單管理_查詢)]
        [HttpGet]
        public async Task<IActionResult> PauseOrder([FromQuery] long id)
        {
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            var ltDetailAll = await _orderDetailRepo.Where(r => (r.OrderId == orderMainObj.Id) && r.DeleteDatetime == null).ToListAsync();
            var packings = await _packingMainRepo.Where(o => o.DeleteDatetime == null && o.EN_Type == (int)PackingType.訂單 && o.OrderMainId == id).ToListAsync();
            var ltPackingDetails = await _packingDetailRepo.Where(r => r.DeleteDatetime == null && packings.Select(o => o.Id).Contains(r.PackingId) && ltDetailAll.Select(o => o.Id).Contains(r.OrderDetailId)).ToListAsync();
            await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
            await _packingMainRepo.MarkDeleteRangeAsync(packings, _admin.Id);

            // 刪除 自取的出庫紀錄
            var ltOrderDetailStocks = await _orderDetailStockRepo.Where(r => (ltDetailAll.Select(o => o.Id).Contains(r.OrderDetailId)) && (r.DeleteDatetime == null)).ToListAsync();
            if (ltOrderDetailStocks != null && ltOrderDetailStocks.Count > 0)
            {
                List<Core.Models.StockService.Input.Create> ltInput = new();
                foreach (var item in ltOrderDetailStocks)
                {
                    ltInput.Add(new()
                    {
                        StockId = item.StockId,
                        Status = (short)Core.Enums.Stock.Status.待通知,
                        Memo = "訂單管理-轉待通知訂單",
                        OrderMainId = null,
                        OrderDetailId = null,
                        StoreId = -1,
                    });
                }
                _ = await _stockService.CreateLog(ltInput, _admin.Id);

                //刪除原本訂單的自取
                await _orderDetailStockRepo.MarkDeleteRangeAsync(ltOrderDetailStocks, _admin.Id);
            }

            // 原本訂單商品狀態 刪除
            foreach (var item in ltDetailAll)
            {
                item.EN_Status = (int)Core.Enums.OrderDetail.DetailStatus.庫存刪除;
            }
            await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, _admin.Id);
            orderMainObj.EN_Status = (int)Core.Enums.OrderMain.MainStatus.暫緩出貨通知;
            await _orderMainRepo.UpdateAsync(orderMainObj, _admin.Id);

            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 訂單管理-還原訂單
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單管理_查詢)]
        [HttpGet]
        public async Task<IActionResult> RestoreOrder([FromQuery] long id)
        {
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);
            // 刪除的訂單 恢復狀態為待通知
            var ltDetailAll = await _orderDetailRepo.Where(r => (r.OrderId == orderMainObj.Id) && r.DeleteDatetime == null).ToListAsync();

            foreach (var item in ltDetailAll)
            {
                item.EN_Status = (int)DetailStatus.待通知;
            }
            await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, _admin.Id);

            if (orderMainObj.EN_Source == (int)OrderMain.Source.廠商 || orderMainObj.EN_Source == (int)OrderMain.Source.平台)
            {
                if (orderMainObj.EN_PaymentStatus == (short)Core.Enums.OrderMain.PaymentStatus.已付款)
                {
                    orderMainObj.EN_Status = (int)MainStatus.進貨完成;
                }
                else
                {
                    orderMainObj.EN_Status = (int)MainStatus.待處理;
                }
            }
            else
            {
                orderMainObj.EN_Status = (int)MainStatus.進貨完成;
            }
            await _orderMainRepo.UpdateAsync(orderMainObj, _admin.Id);

            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 訂單管理-刪除作廢(狀態改為9999)
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單管理_查詢)]
        [HttpGet]
        public async Task<IActionResult> ClosedOrder([FromQuery] long id)
        {
            Velvevio.Debug.AppendLog("==================== ClosedOrder ====================", true);
            Velvevio.Debug.AppendLog("OrderMain: " + id.ToString(), true);
            var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
            }
            List<OrderMain> ltOrderMainAll = await _orderService.GetGroupOrderMains(orderMainObj.OrderNum);
            var orderIds = ltOrderMainAll.Select(o => o.Id).ToList();

            /// <summary>
            /// 100:長租
            /// 200:短租
            /// 300:購買
            /// 400:舊新品
            /// </summary>
            var ltRentBuyType = new List<int> { (int)Core.Enums.Order.RentBuyType.長租, (int)Core.Enums.Order.RentBuyType.購買, (int)Core.Enums.Order.RentBuyType.舊新品 };

            var hasRentBuy = await _orderDetailRepo.Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId) && r.EN_Status != (short)DetailStatus.訂單刪除 && ltRentBuyType.Contains(r.EN_BuyType)).CountAsync();

            if (hasRentBuy > 0)
            {
                Velvevio.Debug.AppendLog("" + _orderDetailRepo.Where(r => r.DeleteDatetime == null && orderIds.Contains(r.OrderId) && r.EN_Status != (short)DetailStatus.訂單刪除 && ltRentBuyType.Contains(r.EN_BuyType)).ToQueryString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.訂單管理_刪除作廢_租賃或購買出貨);
            }


            /// <summary>
            /// 100:未付款(一律未付款)
            /// 300:已付款
            /// </summary>
            if (orderMainObj.EN_Source != (int)OrderMain.Source.ERP)
            {
                var ltPaymentStatus = ltOrderMainAll.GroupBy(o => o.EN_PaymentStatus).Select(g => new { status = g.Key, count = g.Count() }).ToList();
                if (ltPaymentStatus.Count > 1)
                {
                    Velvevio.Debug.AppendLog("PaidError: ");
                    Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltPaymentStatus), false);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.訂單管理_刪除作廢_支付方式不同);
                }
                if (ltPaymentStatus.Count == 1 && ltPaymentStatus[0].status != (short)PaymentStatus.已付款)
                {
                    Velvevio.Debug.AppendLog("PaidError,  PaymentStatus: " + ltPaymentStatus[0].status);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.訂單管理_刪除作廢_支付方式不同);
                }
            }

            var ltOrderContracts = await _orderService.GetOrderContracts(orderIds);
            if (ltOrderContracts == null || ltOrderContracts.Count == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.訂單管理_刪除作廢_存在合約);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            foreach (var item in ltOrderMainAll)
            {
                item.EN_Status = (int)MainStatus.訂單刪除;
                Velvevio.Debug.AppendLog(JsonHelper.ToJson(item));
                await _orderMainRepo.UpdateAsync(item, _admin.Id);
            }
            tran.Complete();

            return Ok();
        }

        /// <summary>
        /// 刪除訂單
        /// </summary>
        [AdminAuthorizeFilter(Code.訂單管理_刪除, Code.訂單管理_查詢)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var entity = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
            }

            using TransactionScope tran = new(TransactionScopeAsyncFlowOption.Enabled);

            var packings = await _packingMainRepo.Where(r => r.DeleteDatetime == null && r.EN_Type == (int)PackingType.訂單 && r.OrderMainId == id).ToListAsync();
            var ltPackingDetails = await _packingDetailRepo.Where(r => r.DeleteDatetime == null && packings.Select(p => p.Id).Contains(r.PackingId)).ToListAsync();
            await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
            await _packingMainRepo.MarkDeleteRangeAsync(packings, _admin.Id);

            var recycleMains = await _recycleMainRepo.Where(r => r.DeleteDatetime == null && r.OrderMainId == entity.Id).ToListAsync();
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


            await _orderMainRepo.MarkDeleteAsync(entity, _admin.Id);

            tran.Complete();

            return Ok();
        }

        [AdminAuthorizeFilter(Code.訂單管理_刪除, Code.訂單管理_查詢)]
        [HttpPost]
        public async Task<object?> Calculate([FromBody] CalculateOrder patchBody)
        {
            var mainObj = await _orderService.CheckAndGetOrderMain(patchBody.Id);
            if (mainObj != null)
            {
                var returnData = new Core.Models.OrderMain.FullItem();
                ConvertHelper.Reflection(returnData, patchBody);
                Velvevio.Debug.AppendLog("======================== OrderController.Calculate ========================", true);
                Velvevio.Debug.AppendLog("ZipCode: " + returnData.Delivery.ZipCode, true);

                var freightOrder = new Order()
                {
                    EN_ShippingMethod = returnData.EN_ShippingMethod,
                    ZipCode = returnData.Delivery.ZipCode,
                };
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

                return returnData;
            }

            return null;
        }

    }
}
