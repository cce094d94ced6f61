/*
 * Handles three order endpoints for the signed-in store: cancelling a new order, replacing its
 * contents, and listing its print records. Delete and update both load the live order and accept
 * it only while its status is Created and its owning store matches the caller's store. Update
 * checks the whole request before writing: items, tenant data, products on shelf, related
 * products, stock and zip code. Only then does it recalculate freight. Writes happen inside a
 * TransactionScope with async flow enabled, so the ambient transaction follows each await and
 * rolls back on dispose unless Complete is reached. Print reads the order first, then joins
 * packing and transfer records.
 */
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Interfaces;
using ZendeVio.Web.Models.Order.Input;
using ZendeVio.Core.Lib;
using ZendeVio.Core.Entities;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Models.ApiLog;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Enums.Store;
using ZendeVio.Web.Helpers.Orders;
using ZendeVio.Web.Models.Order.Output;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Web.Helpers.Order.TransformTo;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.APICaller.GoldenTax.WSZeroTaxB2S;
using Newtonsoft.Json;
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models.Order.Input;
using ZendeVio.Core.Models.Order.Output;
using ZendeVio.Core.Entities.Views;
using ZendeVio.Core.Models.Export.OrderDaily;
using ZendeVio.Core.Models.Extension;
using ZendeVio.Core.Models.AccountingItem;
using ZendeVio.Core.Models.StockService;
using ZendeVio.Core.Models.StockService.Input;
using ZendeVio.Core.Helpers;
using ZendeVio.Web.Models.Packing.Input;
using ZendeVio.Core.Models.APICaller.Notice;
using ZendeVio.Core.Models.Notice;
using ZendeVio.Core.Models.Notice.Input;
using ZendeVio.Core.Models.Packing;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Core.Models.Product;
using ZendeVio.Core.Models.Transfer;
using ZendeVio.Core.Models.Transfer.Input;
using ZendeVio.Core.Models.Log;
using ZendeVio.Core.Models.Category;
using ZendeVio.Web.Models.Frieght.Output.UseStore;
using ZendeVio.Core.Models.Sn;
using Microsoft.Extensions.Configuration;
using ZendeVio.Core.Models.Cart;
using ZendeVio.Core.Models.Account.Output;
using ZendeVio.Core.Models.Donee;
using ZendeVio.Core.Models.Store;
using ZendeVio.Core.Models.OrderSource;
using ZendeVio.Core.Models.Freight;
using ZendeVio.Core.Models.Inspection;
using ZendeVio.Core.Models.Series;
using ZendeVio.Web.Models.Inspection.Output;
using ZendeVio.Web.Models.Product.Output;
using ZendeVio.Core.Models.ProductAttr.ProductAttrItem;
using ZendeVio.Core.Models.Attachment;
using ZendeVio.Core.Enums.Attachment;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Enums.Stock;
using ZendeVio.Core.Helpers.Periods;
using ZendeVio.Core.Models.Product.Output;
using ZendeVio.Core.Models.Period;
using ZendeVio.Core.Models.WzOrderExport.Output;
using ZendeVio.Web.Models.Order.Output.Last;
using ZendeVio.Web.Models.OrderDetail;
using ZendeVio.Web.Models.Cart;
using ZendeVio.Core.Models.ProductRelation;
using ZendeVio.Core.Models.Freight.Input;
using ZendeVio.Core.Enums.Freight;
using ZendeVio.Core.Models.FreightArea.Input;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 刪除訂單資料
        /// </summary>
        /// <remarks>
        /// 欄位解釋：<br />
        ///     id: 訂單id<br />
        /// </remarks>
        [HttpDelete]
        public async Task<IActionResult> DeleteOrder([FromQuery] long id)
        {
            // When no user comes back, the whole block is skipped and the action still answers Ok
            // without touching any data.
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                var storeId = userObj.StoreId;
                // Soft-deleted orders (DeleteDatetime set) are treated as missing, so deleting the
                // same id twice gives DataNotFound the second time.
                var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
                if (orderMainObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
                }

                // Only orders still in Created status can be deleted. Any later status is refused
                // with Unauthorized, not with a status-specific error.
                if (orderMainObj.EN_Status != (short)OrderMain.Status.Created)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Unauthorized);
                }

                // Ownership is checked after the status check, so a foreign order that has moved
                // past Created also reports Unauthorized.
                if (orderMainObj.OwnerStoreId != storeId)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Unauthorized);
                }

                // Details, addresses and the main row are marked deleted as one unit; if any call
                // throws, Complete is never reached and all three roll back together.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // Only rows not already marked deleted are collected, so earlier soft deletes
                    // keep their original delete stamp.
                    var ltOrderDetails = await _orderDetailRepo
                        .Where(r => r.OrderId == orderMainObj.Id && r.DeleteDatetime == null)
                        .ToListAsync();
                    // The negated user id is passed to every repository write in this file, the
                    // same way each time.
                    await _orderDetailRepo.MarkDeleteRangeAsync(ltOrderDetails, -userObj.Id);

                    var ltOrderAddresss = await _orderAddressRepo
                        .Where(r => r.OrderId == orderMainObj.Id && r.DeleteDatetime == null)
                        .ToListAsync();
                    await _orderAddressRepo.MarkDeleteRangeAsync(ltOrderAddresss, -userObj.Id);

                    // The main row is marked last, after its children, all inside the same scope.
                    await _orderMainRepo.MarkDeleteAsync(orderMainObj, -userObj.Id);

                    // Without Complete the scope's dispose rolls everything back even though no
                    // exception occurred.
                    tran.Complete();
                }
            }

            return Ok();
        }

        /// <summary>
        /// 修改訂單
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> UpdateOrder([FromBody] UpdateOrder patchBody)
        {
            var userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                long storeId = userObj.StoreId;
                long marketId = userObj.MarketId;
                // The order is found by the id in the body, and the same id is later used to find
                // the address and detail rows to replace.
                var orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
                if (orderMainObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
                }

                if (orderMainObj.EN_Status != (short)OrderMain.Status.Created)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Unauthorized);
                }

                if (orderMainObj.OwnerStoreId != storeId)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Unauthorized);
                }

                #region 檢核
                // An empty or null detail list is logged and rejected before any product lookup
                // happens.
                if (patchBody.Details.List == null || patchBody.Details.List.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyCart, 品項不可為空");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }

                // Tenant name and mobile are required only when the stored order is rented for
                // self; the rental target itself is never changed by this endpoint.
                if (orderMainObj.EN_RentedFor == (short)OrderMain.RentedFor.Self)
                {
                    if (patchBody.TenantName == null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyTenant, 無承租人資料-TenantName");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyTenant);
                    }

                    if (patchBody.TenantMobile == null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyTenant, 無承租人資料-TenantMobile");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyTenant);
                    }
                }

                #region 錯誤檢核

                // Collects every quantity this request will need, main items first and related
                // items after, and is merged per product further down.
                var ltRequiredQtys = new List<ProductQtyItem>();

                var productMainIds = patchBody.Details.List.Select(x => (long)x.ProductId).ToList();
                // This lookup passes -1 and the OnShelf status; every requested main product must
                // appear in the result or the request fails with NotExistProduct.
                var ltProductMain = await _productService.GetList(productMainIds, -1, ZendeVio.Core.Enums.Product.Status.OnShelf);
                if (ltProductMain == null || ltProductMain.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyCart, 檢查是否上架，產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }

                foreach (var detailItem in patchBody.Details.List)
                {
                    var productObj = ltProductMain.FirstOrDefault(o => o.Id == detailItem.ProductId);
                    if (productObj == null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.NotExistProduct, NotExistProduct: " + detailItem.ProductId + ", " + detailItem.ProductCode);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                    }

                    ltRequiredQtys.Add(new ProductQtyItem
                    {
                        ProductId = detailItem.ProductId,
                        SeatWidthAttrId = detailItem.SeatWidthAttrId,
                        Qty = detailItem.Qty,
                        ProductCode = detailItem.ProductCode,
                        ProductType = detailItem.EN_ProductType
                    });
                }

                var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                var relationProductIds = new List<long>();
                // Related products are looked up for the main products within the caller's store.
                var ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);
                if (ltRelationAll == null)
                {
                    // With no relations found, any supplies or additions with BuyQty above zero
                    // are an error; gifts and bundles are not counted here. For example, one item
                    // with supplies BuyQty 2 sums to 2, which is above 0, so the request throws.
                    if (patchBody.Details.List.Sum(o => o.ltRelationsSupplies.Sum(c => c.BuyQty) + o.ltRelationsAdditions.Sum(d => d.BuyQty)) > 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.RelationErrorCart, 關聯商品錯誤（無關連商品）");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                    }
                }
                else
                {
                    foreach (var item in patchBody.Details.List)
                    {
                        // Each item adds the related product ids and required quantities it
                        // derives from the full relation list; the wheelchair category id is
                        // passed to the quantity step.
                        relationProductIds.AddRange(item.GetRelationProductIds(ltRelationAll));
                        ltRequiredQtys.AddRange(item.GetltRequiredQtys(ltRelationAll, wheelchairCateId));
                    }
                    relationProductIds = relationProductIds.Distinct().ToList();
                }

                // Merges entries for the same product by summing Qty and keeping the first entry's
                // other fields. Main items were added first, so their fields win. Example: main
                // product 5 x2 and a related product 5 x1 become one entry, product 5 x3.
                ltRequiredQtys = ltRequiredQtys.GroupBy(o => o.ProductId)
                    .Select(g => new ProductQtyItem
                    {
                        ProductId = g.Key,
                        SeatWidthAttrId = g.First().SeatWidthAttrId,
                        Qty = g.Sum(o => o.Qty),
                        ProductCode = g.First().ProductCode,
                        ProductType = g.First().ProductType
                    }).ToList();

                var dcAvailableQtys = new Dictionary<long, int>(); //單次訂單可空購數量總和
                // Main and related ids are merged without duplicates so product, stock and
                // reservation data are each fetched in one call.
                var productIdsAll = new List<long>();
                productIdsAll.AddRange(productMainIds);
                productIdsAll.AddRange(relationProductIds);
                productIdsAll = productIdsAll.Distinct().ToList();


                // This second lookup is limited to the caller's store, and its product data is
                // what pricing and availability use below.
                var ltProductAll = await _productService.GetList(productIdsAll, storeId);
                if (ltProductAll == null || ltProductAll.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyCart, 產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }
                // Only stock in ReadyToUse status for this store is counted toward availability.
                var ltAvailableStockAll = await _stockService.GetStocks(productIdsAll, ZendeVio.Core.Enums.Stock.Status.ReadyToUse, storeId);
                // The current order's id is passed along with the product ids when reserved order
                // details are fetched.
                var ltReservedOrderDetailsAll = await _orderService.GetReservedOrderDetails(productIdsAll, orderMainObj.Id);
                foreach (var detailItem in patchBody.Details.List)
                {
                    var productObj = ltProductAll.FirstOrDefault(o => o.Id == detailItem.ProductId);
                    if (productObj == null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.NotExistProduct, NotExistProduct: " + detailItem.ProductId + ", " + detailItem.ProductCode);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                    }
                    // Price fields on each incoming detail are filled from the store product
                    // before the rows are built, so the stored prices come from this lookup.
                    detailItem.SetttingPrice(productObj);
                    // Adds this item's availability to the shared dcAvailableQtys dictionary,
                    // using relations, usable stock and reservations. The stock check below reads
                    // from it.
                    detailItem.SetdcAvailableQtys(productObj, dcAvailableQtys, ltRelationAll, ltAvailableStockAll, ltReservedOrderDetailsAll);
                }   
                foreach (var item in ltRequiredQtys)
                {
                    // Each required product is written to the exception log with its required and
                    // available counts, even when the check passes.
                    await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", " " + item.ProductId + ", " + item.ProductCode + ":::" + item.enProductType + ", required: " + item.Qty + ", Stock: " + dcAvailableQtys[item.ProductId]);

                    // Only main-product entries are compared with availability; related items are
                    // logged but never block the update.
                    if (item.enProductType == ZendeVio.Core.Enums.Product.ProductType.主商品 && dcAvailableQtys[item.ProductId] < item.Qty)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.EmptyStock, EmptyStock: " + item.ProductId + ", required: " + item.Qty + ", Stock: " + dcAvailableQtys[item.ProductId]);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                    }
                }
                // A zip code is required only for the Country shipping method; the other methods
                // skip this check.
                if (patchBody.EN_ShippingMethod == (short)OrderMain.ShippingMethod.Country)
                {
                    if (patchBody.Delivery.ZipCode == null || patchBody.Delivery.ZipCode.Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.UpdateOrder", "ASE.ZipCodeError, 請選擇縣市");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ZipCodeError);
                    }
                }
                #endregion

                #endregion

                #region 重算運費
                // Freight is recalculated from the request for the caller's store and market
                // before the transaction opens.
                var freightageObj = await patchBody.HandleFreightage(_freightService, storeId, marketId);
                // The area comes from the first freight detail with a positive delivery charge. If
                // the detail list is null or no charge is above zero, -1 is used.
                var freightAreaId = freightageObj.ltDetailItems?.FirstOrDefault(x => x.DeliveryFreightage > 0)?.DeliveryAreaId ?? -1;
                #endregion

                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // These fields are overwritten with the request values as given, so a null in
                    // the body replaces a stored value.
                    orderMainObj.StoreOtherFee = patchBody.StoreOtherFee;
                    orderMainObj.TenantName = patchBody.TenantName;
                    orderMainObj.TenantMobile = patchBody.TenantMobile;
                    orderMainObj.TenantRelation = patchBody.TenantRelation;
                    orderMainObj.EN_ShippingMethod = patchBody.EN_ShippingMethod;
                    orderMainObj.Remark = patchBody.Remark;
                    await _orderMainRepo.UpdateAsync(orderMainObj, -userObj.Id);

                    Velvevio.Debug.AppendLog("=== OrderAddress, 先刪再重新加入 ===", true);
                    // Existing addresses are soft-deleted and a new set is created, not edited in
                    // place.
                    var ltOrderAddresss = await _orderAddressRepo
                        .Where(r => r.OrderId == patchBody.Id && r.DeleteDatetime == null)
                        .ToListAsync();
                    await _orderAddressRepo.MarkDeleteRangeAsync(ltOrderAddresss, -userObj.Id);

                    // Receiver and mobile are set for every shipping method; the branches below
                    // fill in only the store and address fields.
                    var input = new DeliveryObj
                    {
                        OrderId = orderMainObj.Id,
                        Receiver = patchBody.Delivery.Receiver,
                        Mobile = patchBody.Delivery.Mobile
                    };

                    // Only the Store method keeps a real store id. Country, DirectSale and Other
                    // set StoreId to -1, and only Country also copies the address fields and the
                    // freight area.
                    if (patchBody.EN_ShippingMethod == (short)OrderMain.ShippingMethod.Store)
                    {
                        input.StoreId = patchBody.Delivery.StoreId;
                    }
                    else if (patchBody.EN_ShippingMethod == (short)OrderMain.ShippingMethod.Country)
                    {
                        input.StoreId = -1;
                        input.ZipCode = patchBody.Delivery.ZipCode;
                        input.County = patchBody.Delivery.County;
                        input.City = patchBody.Delivery.City;
                        input.Address = patchBody.Delivery.Address;
                        input.FreightAreaId = freightAreaId;
                    }
                    else if (patchBody.EN_ShippingMethod == (short)OrderMain.ShippingMethod.DirectSale)
                    {
                        input.StoreId = -1;
                    }
                    else if (patchBody.EN_ShippingMethod == (short)OrderMain.ShippingMethod.Other)
                    {
                        input.StoreId = -1;
                    }
                    // The address rows are built from the filled input and then added in one
                    // batch.
                    var ltOrderAddresss2 = _orderService.CreateDeliveryAddress(input);
                    await _orderAddressRepo.AddRangeAsync(ltOrderAddresss2, -userObj.Id);

                    Velvevio.Debug.AppendLog("=== OrderDetail, 先刪再重新加入 ===", true);
                    // Existing detail rows are soft-deleted and every detail, main and related, is
                    // inserted again from the request.
                    var ltOrderDetails = await _orderDetailRepo
                        .Where(r => r.OrderId == patchBody.Id && r.DeleteDatetime == null)
                        .ToListAsync();
                    await _orderDetailRepo.MarkDeleteRangeAsync(ltOrderDetails, -userObj.Id);

                    foreach (var item in patchBody.Details.List)
                    {

                        #region 處理主商品
                        Velvevio.Debug.AppendLog("===== " + item.ProductId + ", " + item.ProductCode + " x " + item.Qty, true);
                        // OriginalId and ParentProductId are -1, which marks this as a main
                        // detail. Related rows are built later from the returned main row.
                        var mainOrderDetailObj = new OrderDetail
                        {
                            OrderId = orderMainObj.Id,
                            OriginalId = -1L,
                            ParentProductId = -1L,
                            ProductId = item.ProductId,
                            ProductCode = item.ProductCode,
                            ProductName = item.ProductName,
                            CoverImage = item.CoverImage,
                            FreightTypeId = item.FreightTypeId,
                            EN_PeriodType = item.EN_PeriodType,
                            UnitPrice = item.UnitPrice,
                            Qty = item.Qty,
                            StartDate = item.StartDate,
                            EndDate = item.EndDate,
                            ConsumableFee = item.ConsumableFee,
                            Deposit = item.Deposit,
                            DepositRefund = 0,
                            DeliveryFreightage = item.DeliveryFreightage,
                            TakebackFreightage = item.TakebackFreightage,
                            EN_Status = (userObj.Type == (short)User.UserType.Store ? (short)OrderDetail.Status.Created : (short)OrderDetail.Status.NotCreateOrder),
                            EN_RenewStatus = (short)OrderDetail.RenewStatus.None,
                            EN_ShipPlace = (userObj.Type == (short)User.UserType.Store ? item.EN_ShipPlace : (short)OrderDetail.ShipPlace.Agent),
                            EN_BuyType = item.EN_BuyType,
                            SeatWidthAttrId = item.SeatWidthAttrId,
                        };

                        // Home users are charged 10% of the unit price, rounded half away from
                        // zero. For example, 1234 gives 123.4 and becomes 123, while 1235 gives
                        // 123.5 and becomes 124.
                        if (userObj.Type == (short)User.UserType.HomeUser)
                        {
                            mainOrderDetailObj.Cost = (int)Math.Round(item.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                        }
                        else if (userObj.Type == (short)User.UserType.Store && orderMainObj.EN_RentedFor == (short)OrderMain.RentedFor.Self)
                        {
                            mainOrderDetailObj.Cost = item.Cost;
                        }
                        // The entity returned by AddAsync replaces the local one, and that
                        // returned row is what the relation helper receives as mainOrderDetailObj.
                        mainOrderDetailObj = await _orderDetailRepo.AddAsync(mainOrderDetailObj, -userObj.Id);

                        #endregion

                        #region 處理加購、配件

                        // Walks every BuyType value except Package. Gift, Suite, Buy and Add each
                        // take their matching relation list from the item; any other value leaves
                        // the list null.
                        foreach (BuyType enBuyType in Enum.GetValues(typeof(BuyType)))
                        {
                            if (enBuyType != BuyType.Package)
                            {
                                List<ListItem> ltCartRelations = null;
                                if (enBuyType == BuyType.Gift)
                                {
                                    ltCartRelations = item.ltRelationsGifts;
                                }
                                if (enBuyType == BuyType.Suite)
                                {
                                    ltCartRelations = item.ltRelationsBundles;
                                }
                                if (enBuyType == BuyType.Buy)
                                {
                                    ltCartRelations = item.ltRelationsSupplies;
                                }
                                if (enBuyType == BuyType.Add)
                                {
                                    ltCartRelations = item.ltRelationsAdditions;
                                }
                                // A new helper is built for each buy type with a fresh empty stock
                                // log list. It gets the main detail, the full relation list and
                                // the wheelchair category id to build the related rows.
                                var tranCreateHelper = new RelationCreate
                                {
                                    enBuyType = enBuyType,
                                    userObj = userObj,
                                    orderMainObj = orderMainObj,
                                    mainOrderDetailObj = mainOrderDetailObj,
                                    WheelchairCateId = wheelchairCateId,
                                    ltRelationsAll = ltRelationAll,
                                    ltCartRelations = ltCartRelations,
                                    ltCreateStockLogs = new List<ZendeVio.Core.Models.StockService.Input.Create>()
                                };
                                var ltOrderDetails2 = tranCreateHelper.GetCreateOrderDetails();
                                // Nothing is inserted when the helper returns null or an empty
                                // list.
                                if (ltOrderDetails2 != null && ltOrderDetails2.Count > 0)
                                {
                                    await _orderDetailRepo.AddRangeAsync(ltOrderDetails2, -userObj.Id);
                                }
                            }
                        }
                        #endregion
                    }

                    // The main row update, address replacement and detail replacement commit
                    // together only here; any earlier exception rolls all of them back.
                    tran.Complete();
                }
            }
            return Ok();
        }

        /// <summary>
        /// [測試中]列印
        /// </summary>
        [HttpGet]
        public async Task<object> GetPrint([FromQuery] long orderId)
        {
            Velvevio.Debug.AppendLog("===== GetPrint =====", true);
            Velvevio.Debug.AppendLog("orderId: " + orderId, true);

            // The order must be found through the user-based query; otherwise DataNotFound is
            // thrown before any print data is read.
            var orderMainObj = await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(r => r.Id == orderId);
            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataNotFound);
            }

            // Packing results come first and transfer results are appended after them, so the list
            // keeps that order.
            var ltRes = await _packingService.GetOneByOrderId(orderId);
            ltRes.AddRange(await _transferService.GetOneByOrder(orderId));

            return ltRes;
        }
    }
}
