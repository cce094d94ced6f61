/*
 * Serves the admin order endpoints: reading one order's main record, editing it, and moving an
 * order and its detail lines between statuses. GetMain copies the order onto a FullItem, attaches
 * the 回收 delivery data, and takes the original shipping method from the master order when the
 * order points to one. Update either changes only the memo, once every qualifying packing has been
 * received, or rewrites the fields, soft-deletes and rebuilds the addresses, may advance the
 * status, saves, and then refreshes freight. The transition actions set the main status and the
 * status of every non-deleted detail line. TransToShip also builds packings for each start date,
 * split by the bed freight type, inside a TransactionScope.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.OrderMain.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using static ZendeVio.Core.Enums.Packing;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.OrderMain;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Admin.WebApi
{
    public partial class OrderController : BaseApiController
    {
        #region 查詢 Query
        /// <summary>
        /// 訂單明細(detail)
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 暫存. Admin.(5100)
        /// - 已結帳. 店家.(5200)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<dynamic> GetMain([FromQuery] long id)
        {
            // The order comes from the order service, not the repository the other actions use,
            // and its fields are copied onto the FullItem by matching names through
            // ConvertHelper.Reflection.
            OrderMain entity = await _orderService.CheckAndGetOrderMain(id);
            FullItem detail = new FullItem();
            ConvertHelper.Reflection(detail, entity);
            // Takeback holds the delivery object for the order's 回收 type address, looked up by
            // order id.
            detail.Takeback = await _orderService.GetDeliveryObj(entity.Id, Core.Enums.OrderAddress.Type.回收);
            detail.Details = new DetailCharge();

            // 原出貨方式
            detail.EN_OriginalShippingMethod = entity.EN_ShippingMethod;
            // An OriginalId above zero marks an order derived from another one. The shipping
            // method reported as original then comes from the master order found by the shared
            // OrderNum. If no master is found, the order's own method set above is kept.
            if (entity.OriginalId > 0)
            {
                OrderMain master = await _orderService.GetMasterOrderMain(entity.OrderNum);
                if (master != null)
                {
                    detail.EN_OriginalShippingMethod = master.EN_ShippingMethod;
                }
            }

            // The result is returned as dynamic, so the FullItem's own shape is what gets
            // serialized.
            return detail;
        }
        #endregion

        #region 修改 Update
        /// <summary>
        /// 更新訂單明細(detail)
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 暫存. Admin.(5100)
        /// - 已結帳. 店家.(5200)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            try
            {
                // Only rows with a null DeleteDatetime match, so a soft-deleted order is reported
                // as NotFound just like a missing one.
                OrderMain entity = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
                if (entity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                // 檢查是否有貨件單已收貨
                List<PackingMain> ltPackingMain = await _packingMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderMainId == entity.Id && r.EN_Type == 100 && r.EN_Status != 500).ToListAsync();
                // Packings with EN_Type 100 and any status other than 500 are checked. The lock
                // needs at least one such packing, each with a ReceivedDate. For example, two
                // packings with one received gives false and the full update runs. No packings
                // gives a count of zero, so the full update also runs.
                bool allPackingMainIsReceived = ltPackingMain.Count > 0 && ltPackingMain.All(p => p.ReceivedDate != null);
                // On this path only Memo changes. Addresses, invoice fields, status and freight
                // are left exactly as stored.
                if (allPackingMainIsReceived)
                {
                    // 只能改備註
                    entity.Memo = patchBody.Memo;

                    await _orderMainRepo.UpdateAsync(entity, _admin.Id);
                    return Ok();
                }

                // 寫入
                ConvertHelper.Reflection(entity, patchBody);
                // Reflection skips enum-typed fields: shipping method, pay method and payment status are
                // copied here, as the status flow and the freight refresh below read them.
                entity.EN_ShippingMethod = (int)patchBody.EN_ShippingMethod;
                entity.EN_PayMethod = (int)patchBody.EN_PayMethod;
                entity.EN_PaymentStatus = (int)patchBody.EN_PaymentStatus;

                // New address rows are collected here and added in one call after the old ones are
                // soft-deleted. In the 續租 branch the list stays empty unless the invoice address
                // below is added.
                List<OrderAddress> ltAddress = new List<OrderAddress>();

                // The order's non-deleted addresses are loaded once. Whichever branch runs marks
                // some or all of them deleted before any replacements are added.
                List<OrderAddress> ltOrderAddress = await _orderAddressRepo.Where(r => r.DeleteDatetime == null && r.OrderId == entity.Id).ToListAsync();
                // For 續租 only the invoice addresses are marked deleted. The delivery addresses
                // stay, and no new delivery address is built.
                if (patchBody.EN_ShippingMethod == Core.Enums.OrderMain.ShippingMethod.續租)
                {
                    // 僅刪除原發票地址
                    await _orderAddressRepo.MarkDeleteRangeAsync(ltOrderAddress.Where(o => o.EN_Type == (int)Core.Enums.OrderAddress.Type.發票), _admin.Id);
                }
                else
                {
                    // 刪除原物流地址
                    await _orderAddressRepo.MarkDeleteRangeAsync(ltOrderAddress, _admin.Id);

                    // 收貨地址
                    DeliveryObj deliveryObj = new DeliveryObj()
                    {
                        OrderId = entity.Id,
                        Receiver = patchBody.Delivery.Receiver,
                        Mobile = patchBody.Delivery.Mobile,
                        Phone = patchBody.Delivery.Phone
                    };
                    // For 到店自取及歸還 the store is the order's OwnerStoreId when the order's source is
                    // 通路. Otherwise it is the store sent in the request.
                    if (patchBody.EN_ShippingMethod == Core.Enums.OrderMain.ShippingMethod.到店自取及歸還) // 門市自取
                    {
                        if (entity.EN_Source == (int)Core.Enums.OrderMain.Source.通路) // 預排單
                        {
                            deliveryObj.StoreId = entity.OwnerStoreId;
                        }
                        else
                        {
                            deliveryObj.StoreId = patchBody.Delivery.StoreId;
                        }
                    }
                    else if (patchBody.EN_ShippingMethod == Core.Enums.OrderMain.ShippingMethod.到府收送) // 貨運寄送
                    {
                        // For 到府收送 the freight area is resolved from the request's zip code.
                        // StoreId is set to -1 and the address fields come from the request. Any
                        // other shipping method reaches CreateDeliveryAddress with only the
                        // receiver and phone fields set.
                        long freightAreaId = await _freightService.GetFreightAreaId(patchBody.Delivery.ZipCode);
                        deliveryObj.StoreId = -1;
                        deliveryObj.ZipCode = patchBody.Delivery.ZipCode;
                        deliveryObj.County = patchBody.Delivery.County;
                        deliveryObj.City = patchBody.Delivery.City;
                        deliveryObj.Address = patchBody.Delivery.Address;
                        deliveryObj.FreightAreaId = freightAreaId;
                    }
                    ltAddress = _orderService.CreateDeliveryAddress(deliveryObj);
                }

                // 是客人下單時，發票地址
                if (entity.EN_Source != (int)Core.Enums.OrderMain.Source.通路)
                {
                    // Only orders whose source is not 通路 get an invoice address, built from
                    // patchBody.Invoice with type 發票 and StoreId -1. A 通路 order's old addresses
                    // are still deleted above, so after a 續租 update it is left with no invoice
                    // address.
                    OrderAddress storeInvoiceAddress = new OrderAddress();
                    ConvertHelper.Reflection(storeInvoiceAddress, patchBody.Invoice);
                    storeInvoiceAddress.OrderId = entity.Id;
                    storeInvoiceAddress.EN_Type = (int)Core.Enums.OrderAddress.Type.發票;
                    storeInvoiceAddress.StoreId = -1;
                    ltAddress.Add(storeInvoiceAddress);
                }

                // 儲存物流地址
                await _orderAddressRepo.AddRangeAsync(ltAddress, _admin.Id);

                // 發票
                entity.EN_InvoiceType = patchBody.Invoice.EN_InvoiceType;
                entity.InvoiceTaxNo = patchBody.Invoice.InvoiceTaxNo;
                entity.InvoiceTitle = patchBody.Invoice.InvoiceTitle;
                entity.EN_BillType = patchBody.Invoice.EN_BillType;

                // 狀態流轉 - 已付訂金 -> 尾款待繳
                if (entity.EN_PaymentStatus == (int)Core.Enums.OrderMain.PaymentStatus.已付款 && entity.EN_Status == (int)Core.Enums.OrderMain.Status.待付款)
                {
                    entity.EN_Status = (int)Core.Enums.OrderMain.Status.待確認;
                }

                // The freight refresh runs after this save. It receives the same entity, which
                // already holds the new shipping method.
                await _orderMainRepo.UpdateAsync(entity, _admin.Id);

                // 刷新運費
                await _freightService.UpdateOrderDetailsFreightage(entity, _admin.Id);
            }
            catch (Exception ex)
            {
                // The full exception is logged, then rethrown with `throw;`, so the caller still
                // sees the original stack trace.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                throw;
            }

            return Ok();
        }
        #endregion

        #region 狀態流轉
        /// <summary>
        /// 狀態 -> 報價
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 暫存. Admin.(5100)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpPatch]
        public async Task<IActionResult> TransToOrder([FromQuery] long id)
        {
            // A missing or soft-deleted order raises NotFound before any status is written.
            OrderMain mainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (mainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // The main row is saved before the details are loaded. The two updates are separate
            // calls, not wrapped in a transaction.
            mainObj.EN_Status = (int)Core.Enums.OrderMain.Status.待付款;
            await _orderMainRepo.UpdateAsync(mainObj, _admin.Id);

            // Every non-deleted detail line becomes 已確認, and all of them are saved in one range
            // update.
            List<OrderDetail> details = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
            foreach (OrderDetail detail in details)
            {
                detail.EN_Status = (int)Core.Enums.OrderDetail.Status.已確認;
            }
            await _orderDetailRepo.UpdateRangeAsync(details, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 狀態 -> 詢價
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 已結帳. 店家.(5200)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<IActionResult> TransToInquiry([FromQuery] long id)
        {
            // Same lookup and NotFound rule as TransToOrder.
            OrderMain mainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (mainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // Moves the main row to 詢問中, then moves every non-deleted detail line back to 待確認.
            mainObj.EN_Status = (int)Core.Enums.OrderMain.Status.詢問中;
            await _orderMainRepo.UpdateAsync(mainObj, _admin.Id);

            List<OrderDetail> details = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
            foreach (OrderDetail detail in details)
            {
                detail.EN_Status = (int)Core.Enums.OrderDetail.Status.待確認;
            }
            await _orderDetailRepo.UpdateRangeAsync(details, _admin.Id);

            return Ok();
        }


        /// <summary>
        /// 狀態 -> 備貨
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 已結帳. 店家.(5200)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<List<PackingMain>> TransToShip([FromQuery] long id)
        {
            Velvevio.Debug.AppendLog("===== TransToShip =====", true);
            Velvevio.Debug.AppendLog($"id: {id}", true);

            // Collects every packing created in the loop. It is returned to the caller and logged
            // as JSON.
            List<PackingMain> ltPackingMain = new List<PackingMain>();

            OrderMain mainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (mainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaited repository calls. If Complete is not reached because an exception is thrown,
            // disposing the scope rolls back every packing and status write made inside it.
            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                Velvevio.Debug.AppendLog($"Begin TransactionScope", true);
                try
                {
                    // 訂單明細
                    List<OrderDetail> ltDetailAll = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();

                    // Only top-level lines, those with ParentProductId -1, are grouped, by
                    // StartDate. Reading `.Value` throws if such a line has no StartDate. Groups
                    // are ordered by date and lines by ProductName. For example, three top lines
                    // on two dates give two groups.
                    var ltDateObjs = ltDetailAll.Where(o => o.ParentProductId == -1).GroupBy(o => o.StartDate!.Value).Select(g => new { dd = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }).OrderBy(o => o.dd).ToList();

                    // The bed freight type id decides which lines go to the bed packing.
                    long bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

                    // 建立出貨單
                    foreach (var dateObj in ltDateObjs)
                    {
                        PackingMain? packingMain = null;
                        // For each date, a normal packing is created only if some line is not bed,
                        // and a bed packing only if some line is bed. So a date with one bed line
                        // and one other line gets two packings.
                        if (dateObj.list.Any(o => o.FreightTypeId != bedFreightTypeId))
                        {
                            packingMain = await _packingService.Create(mainObj.Id, dateObj.dd, CarryBed.否, _admin.Id);
                            ltPackingMain.Add(packingMain);
                        }

                        PackingMain? bedPackingMain = null;
                        if (dateObj.list.Any(o => o.FreightTypeId == bedFreightTypeId))
                        {
                            bedPackingMain = await _packingService.Create(mainObj.Id, dateObj.dd, CarryBed.是, _admin.Id);
                            ltPackingMain.Add(bedPackingMain);
                        }

                        // 建立出貨單明細
                        List<PackingDetail> details = new List<PackingDetail>();
                        foreach (OrderDetail orderDetail in dateObj.list)
                        {
                            // The packing is chosen by the line's freight type. The null checks
                            // throw Shipment_PackingError when the matching packing for that type
                            // was not created, which also rolls back the scope.
                            long packingId = -1;
                            if (orderDetail.FreightTypeId == bedFreightTypeId)
                            {
                                if (bedPackingMain == null)
                                {
                                    Velvevio.Debug.AppendLog($"品項為床，但無床的出貨單!", true);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                                }
                                packingId = bedPackingMain.Id;
                            }
                            else
                            {
                                if (packingMain == null)
                                {
                                    Velvevio.Debug.AppendLog($"品項為一般品，但無一般品的出貨單!", true);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                                }
                                packingId = packingMain.Id;
                            }

                            // 狀態變更 備貨
                            orderDetail.EN_Status = (int)Core.Enums.OrderDetail.Status.已出貨;

                            details.Add(new PackingDetail
                            {
                                PackingId = packingId,
                                OrderDetailId = orderDetail.Id,
                                ProductId = orderDetail.ProductId,
                                Qty = orderDetail.Qty,
                                ParentProductId = orderDetail.ParentProductId,
                            });

                            // 配件
                            List<OrderDetail> ltAccessory = ltDetailAll.Where(o => o.ParentProductId == orderDetail.ProductId).ToList();
                            if (ltAccessory != null && ltAccessory.Count() > 0)
                            {
                                foreach (OrderDetail accessory in ltAccessory)
                                {
                                    // 狀態變更 備貨
                                    accessory.EN_Status = (int)Core.Enums.OrderDetail.Status.已出貨;

                                    details.Add(new PackingDetail
                                    {
                                        PackingId = packingId,
                                        OrderDetailId = accessory.Id,
                                        ProductId = accessory.ProductId,
                                        Qty = accessory.Qty,
                                        ParentProductId = accessory.ParentProductId,
                                    });
                                }
                            }
                        }
                        // The packing details are saved once per date group, after all lines and
                        // accessories of that date are added.
                        await _packingDetailRepo.AddRangeAsync(details, _admin.Id);

                        packingMain = null;
                    }

                    // 更新訂單
                    await _orderDetailRepo.UpdateRangeAsync(ltDetailAll, _admin.Id);

                    // 更新訂單
                    mainObj.EN_Status = (int)Core.Enums.OrderMain.Status.已出貨;
                    await _orderMainRepo.UpdateAsync(mainObj, _admin.Id);

                    // Complete only votes to commit. The commit itself happens when the using
                    // block disposes the scope.
                    tran.Complete();
                }
                catch (Exception ex)
                {
                    Velvevio.Debug.AppendLog(ex.ToString(), true);
                    throw;
                }
                // Reached only on success, because the catch rethrows.
                Velvevio.Debug.AppendLog($"tran.Complete()", true);
            }

            Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltPackingMain), true);
            Velvevio.Debug.AppendLog($"----- TransToShip End -----", true);
            return ltPackingMain;
        }

        /// <summary>
        /// 狀態 -> 續租
        /// </summary>
        /// <remarks>
        /// 所需權限
        /// - 已結帳. 店家.(5200)
        /// </remarks>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpGet]
        public async Task<IActionResult> TransToRenew([FromQuery] long id)
        {
            OrderMain mainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (mainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // There is no catch here. Any exception leaves Complete uncalled, and disposing the
            // scope rolls back the main and detail updates.
            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // 母單狀態 -> 續租
                mainObj.EN_Status = (int)Core.Enums.OrderMain.Status.使用中;
                await _orderMainRepo.UpdateAsync(mainObj, _admin.Id);


                // 訂單明細
                List<OrderDetail> details = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
                // A line with OriginalId above zero came from an earlier line. That earlier line,
                // if not soft-deleted, becomes 轉續租 and is saved right away, one query and one
                // update per such line.
                foreach (OrderDetail item in details)
                {
                    // 修改原訂單明細狀態為 -> 續租
                    item.EN_Status = (int)Core.Enums.OrderDetail.Status.使用中;

                    // 續訂時原品項狀態 -> 取消續租
                    if (item.OriginalId > 0)
                    {
                        OrderDetail? originalDetail = await _orderDetailRepo.Where(r => r.Id == item.OriginalId && r.DeleteDatetime == null).FirstOrDefaultAsync();
                        if (originalDetail != null)
                        {
                            originalDetail.EN_Status = (int)Core.Enums.OrderDetail.Status.轉續租;
                            await _orderDetailRepo.UpdateAsync(originalDetail, _admin.Id);
                        }
                    }
                }
                // The renewed lines' 使用中 status is saved in one range update, after all the
                // original lines are handled.
                await _orderDetailRepo.UpdateRangeAsync(details, _admin.Id);

                tran.Complete();
            }


            return Ok();
        }
        #endregion
    }
}
