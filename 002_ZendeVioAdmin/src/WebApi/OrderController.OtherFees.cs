/*
 * Admin order endpoints covering payment-record deletion, market and store lookups, extra order
 * charges (OrderOther), print data, appended order details, order-scoped product lookup and
 * payment-status counts. Each action requires the 訂單_訂單管理 code through AdminAuthorizeFilter.
 * Lookups skip rows whose DeleteDatetime is set, and an unknown id throws CustomException with
 * InvalidParameter. Deletes are soft, made through MarkDelete calls stamped with the admin id. For
 * a Type.運費 charge, the order's 出貨 OrderAddress row is soft-deleted and a new row is added, and
 * OrderAddressId links the charge to it; -1 means no linked address.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using Su = ZendeVio.Core.Su;
using AEnum = ZendeVio.Core.Enums;
using AEx = ZendeVio.Core.Middlewares;
using AModel = ZendeVio.Admin.Models;
using AIn = ZendeVio.Core.Interfaces;
using AM = ZendeVio.Core.Models;
using AE = ZendeVio.Core.Entities;
using AF = ZendeVio.Admin.Filters;
using AI = ZendeVio.Admin.Interfaces;
using AH = ZendeVio.Core.Helpers;
using ACNST = ZendeVio.Core.Constants;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Enums.OrderAddress;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using ZendeVio.Core.Entities;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Constants;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Services;
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.OrderMain.Input;
using ZendeVio.Admin.WebApi;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderOther = ZendeVio.Core.Entities.OrderOther;

namespace ZendeVio.Admin.WebApi
{
    public partial class OrderController : BaseApiController
    {
        #region OrderPaymentRecord

        /// <summary>
        /// Soft-deletes one payment record. Because the lookup ignores rows already stamped with
        /// DeleteDatetime, deleting the same id twice fails with InvalidParameter on the second
        /// call rather than succeeding again.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpDelete]
        public async Task<IActionResult> DeletePaymentRecord([FromQuery] long id)
        {
            var entity = await _orderPaymentRecordRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<AEnum.ApiStatus>(AEnum.ApiStatus.ApiStatusEnum.InvalidParameter);
            await _orderPaymentRecordRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion


        #region Market

        /// <summary>
        /// Passes the store service's market list straight through with the flag set to true;
        /// nothing is filtered or reshaped here.
        /// </summary>
        [AdminAuthorizeFilter(
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理
        )]
        [HttpGet]
        public async Task<object> GetMarketList()
        {
            var ltRes = await _storeService.GetMarketList(true);
            return ltRes;
        }

        /// <summary>
        /// Returns the stores of the given market as the store service builds them; marketId is not
        /// checked in this action.
        /// </summary>
        [AdminAuthorizeFilter(
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理,
            AEnum.Auth.Code.訂單_訂單管理
        )]
        [HttpGet]
        public async Task<object> GetMarketStoreList([FromQuery] long marketId)
        {
            var ltRes = await _storeService.GetMarketStoreList(marketId);
            return ltRes;
        }

        #endregion


        #region OrderOther

        /// <summary>
        /// Reads one live charge, maps it to the output item, then adds creator and modifier
        /// display names and the delivery object resolved from OrderAddressId. That id is -1 for
        /// charges saved without an address, and whatever the order service returns for it is
        /// passed through.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpGet]
        public async Task<object> GetOther([FromQuery] long id)
        {
            var entity = await _orderOtherRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<AEnum.ApiStatus>(AEnum.ApiStatus.ApiStatusEnum.InvalidParameter);
            var res = AH.ConvertHelper.Reflection<OrderOther, AModel.OrderOther.Output.Item>(entity);
            // Reflection skips enum-typed fields: they are copied here.
            res.EN_Type = (AEnum.OrderOther.Type) entity.EN_Type;
            res.EN_BillingTarget = (AEnum.OrderOther.BillingTarget) entity.EN_BillingTarget;
            res.EN_PaymentStatus = (AEnum.OrderMain.PaymentStatus) entity.EN_PaymentStatus;
            res.EN_ShippingMethod = (AEnum.OrderOther.ShippingMethod) entity.EN_ShippingMethod;
            res.EN_Verified = (AEnum.Report.Verified) entity.EN_Verified;
            res.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            res.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            var deliveryObj = await _orderService.GetDeliveryObj(entity.OrderAddressId);
            res.Delivery = deliveryObj;
            return res;
        }

        /// <summary>
        /// Creates an extra charge. For Type.運費 it first replaces the order's shipping address,
        /// because the new address Id must exist before the charge row can point to it.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpPost]
        public async Task<IActionResult> CreateOther([FromBody] AModel.OrderOther.Input.Create postBody)
        {
            var mainObj = await _orderService.CheckAndGetOrderMain(postBody.OrderId);
            OrderAddress deliveryObj = null;
            if (postBody.EN_Type == AEnum.OrderOther.Type.運費)
            {
                // Every live 出貨 address of the order is soft-deleted, so after this call the
                // address built below is the order's only live 出貨 row.
                var orgs = await _orderAddressRepo.Where(r =>
                    r.OrderId == mainObj.Id && r.EN_Type == (short) AEnum.OrderAddress.Type.出貨 &&
                    r.DeleteDatetime == null).ToListAsync();
                if (orgs.Count > 0)
                {
                    await _orderAddressRepo.MarkDeleteRangeAsync(orgs, _admin.Id);
                }

                // Delivery is read without a null check, so a 運費 request must include a Delivery
                // object.
                deliveryObj = new OrderAddress
                {
                    OrderId = mainObj.Id,
                    EN_Type = (short) AEnum.OrderAddress.Type.出貨,
                    Receiver = postBody.Delivery.Receiver,
                    Mobile = postBody.Delivery.Mobile,
                    Phone = postBody.Delivery.Phone
                };
                // The two store methods set only StoreId. The two home-address methods set StoreId
                // to -1 and fill the address. Any other shipping method matches neither branch and
                // saves just receiver, mobile and phone.
                if (postBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.到府改到店 ||
                    postBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.配送到店)
                {
                    deliveryObj.StoreId = (long) postBody.Delivery.StoreId;
                }
                else if (postBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.到店改到府 ||
                         postBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.更換回收地址)
                {
                    deliveryObj.StoreId = -1;
                    deliveryObj.ZipCode = postBody.Delivery.ZipCode;
                    deliveryObj.County = postBody.Delivery.County;
                    deliveryObj.City = postBody.Delivery.City;
                    deliveryObj.Address = postBody.Delivery.Address;
                    // The freight area is derived from the posted zip code, so it follows the new
                    // address and not the order's original one.
                    deliveryObj.FreightAreaId = await _freightService.GetFreightAreaId(postBody.Delivery.ZipCode);
                }

                deliveryObj = await _orderAddressRepo.AddAsync(deliveryObj, _admin.Id);
            }

            var entity = new OrderOther();
            AH.ConvertHelper.Reflection(entity, postBody);
            // Reflection skips enum-typed fields: they are copied here.
            entity.EN_Type = (int) postBody.EN_Type;
            entity.EN_BillingTarget = (int) postBody.EN_BillingTarget;
            entity.EN_PaymentStatus = (int) postBody.EN_PaymentStatus;
            entity.EN_ShippingMethod = (int) postBody.EN_ShippingMethod;
            // -1 is the no-address marker. UpdateOther and DeleteOther only touch address rows
            // when OrderAddressId is greater than zero.
            if (deliveryObj != null)
            {
                entity.OrderAddressId = deliveryObj.Id;
            }
            else
            {
                entity.OrderAddressId = -1;
            }

            await _orderOtherRepo.AddAsync(entity, _admin.Id);
            return Ok();
        }

        /// <summary>
        /// Updates a charge. The address branch is chosen by the type already stored on the entity,
        /// read before the patch values are copied onto it.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpPatch]
        public async Task<IActionResult> UpdateOther([FromBody] AModel.OrderOther.Input.Update patchBody)
        {
            var entity = await _orderOtherRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<AEnum.ApiStatus>(AEnum.ApiStatus.ApiStatusEnum.InvalidParameter);
            OrderAddress deliveryObj = null;
            if (entity.EN_Type == (short) AEnum.OrderOther.Type.運費)
            {
                // Only the address this charge links to is soft-deleted; any other 出貨 rows of the
                // order are left as they are.
                if (entity.OrderAddressId > 0)
                {
                    await _orderAddressRepo.MarkDeleteByIdAsync(entity.OrderAddressId, _admin.Id);
                }

                // The order is resolved from the stored OrderId, so a patch body cannot move the
                // charge to another order.
                var mainObj = await _orderService.CheckAndGetOrderMain(entity.OrderId);
                deliveryObj = new OrderAddress
                {
                    OrderId = mainObj.Id,
                    EN_Type = (short) AEnum.OrderAddress.Type.出貨,
                    Receiver = patchBody.Delivery.Receiver,
                    Mobile = patchBody.Delivery.Mobile,
                    Phone = patchBody.Delivery.Phone
                };
                if (patchBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.到府改到店 ||
                    patchBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.配送到店)
                {
                    deliveryObj.StoreId = (long) patchBody.Delivery.StoreId;
                }
                else if (patchBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.到店改到府 ||
                         patchBody.EN_ShippingMethod == AEnum.OrderOther.ShippingMethod.更換回收地址)
                {
                    deliveryObj.StoreId = -1;
                    deliveryObj.ZipCode = patchBody.Delivery.ZipCode;
                    deliveryObj.County = patchBody.Delivery.County;
                    deliveryObj.City = patchBody.Delivery.City;
                    deliveryObj.Address = patchBody.Delivery.Address;
                    deliveryObj.FreightAreaId = await _freightService.GetFreightAreaId(patchBody.Delivery.ZipCode);
                }

                await _orderAddressRepo.AddAsync(deliveryObj, _admin.Id);
            }

            // Patch values overwrite the loaded entity in place, and the enum fields are then set
            // from the patch before UpdateAsync saves the row.
            AH.ConvertHelper.Reflection(entity, patchBody);
            entity.EN_Type = (int) patchBody.EN_Type;
            entity.EN_BillingTarget = (int) patchBody.EN_BillingTarget;
            entity.EN_PaymentStatus = (int) patchBody.EN_PaymentStatus;
            entity.EN_ShippingMethod = (int) patchBody.EN_ShippingMethod;
            // When the stored type is not 運費, OrderAddressId becomes -1. This unlinks any earlier
            // address id without deleting that address row.
            if (deliveryObj != null)
            {
                entity.OrderAddressId = deliveryObj.Id;
            }
            else
            {
                entity.OrderAddressId = -1;
            }

            await _orderOtherRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        /// <summary>
        /// Soft-deletes a charge. A 運費 charge with a linked address also has its shipping address
        /// reset to the customer's address on the order.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpDelete]
        public async Task<IActionResult> DeleteOther([FromQuery] long id)
        {
            var entity = await _orderOtherRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<AEnum.ApiStatus>(AEnum.ApiStatus.ApiStatusEnum.InvalidParameter);
            // Charges of other types, or 運費 charges saved with -1, skip the address work and are
            // only soft-deleted.
            if (entity.EN_Type == (short) AEnum.OrderOther.Type.運費 && entity.OrderAddressId > 0)
            {
                await _orderAddressRepo.MarkDeleteByIdAsync(entity.OrderAddressId, _admin.Id);
                var mainObj = await _orderService.CheckAndGetOrderMain(entity.OrderId);
                // Every address field is copied from the customer address kept on the order
                // (its Tenant fields), so the rebuilt delivery row is the customer's home address.
                var newObj = new OrderAddress()
                {
                    OrderId = mainObj.Id,
                    EN_Type = (short) AEnum.OrderAddress.Type.出貨,
                    Receiver = mainObj.TenantName,
                    Mobile = mainObj.TenantMobile,
                    Phone = mainObj.TenantPhone,
                    StoreId = -1,
                    ZipCode = mainObj.TenantZipCode,
                    County = mainObj.TenantCounty,
                    City = mainObj.TenantCity,
                    Address = mainObj.TenantAddress,
                    FreightAreaId = await _freightService.GetFreightAreaId(mainObj.TenantZipCode)
                };
                // The rebuilt address links to no charge, because the charge is deleted next.
                // Later code finds it by OrderId and 出貨 type, as CreateOther's lookup does.
                await _orderAddressRepo.AddAsync(newObj, _admin.Id);
            }

            // The charge is soft-deleted after the address swap, so a failure during the swap
            // leaves the charge live.
            await _orderOtherRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion


        #region Print

        /// <summary>
        /// Builds print data by logging the order id, then appending the transfer service's entries
        /// to the packing service's list; packing entries come first in the result.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpGet]
        public async Task<object> GetPrint([FromQuery] long orderId)
        {
            Su.Debug.AppendLog("===== GetPrint =====");
            Su.Debug.AppendLog("orderId: " + orderId);
            var ltRes = await _packingService.GetOneByOrderId(orderId);
            ltRes.AddRange(await _transferService.GetOneByOrder(orderId));
            return ltRes;
        }

        #endregion


        #region OrderDetail

        /// <summary>
        /// Delegates detail creation to the order service under the admin id and returns only the
        /// packages part of its result.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpPost]
        public async Task<List<PackingMain>> AppendDetail(
            [FromBody] AM.OrderDetail.Input.Create postBody)
        {
            var data = await _orderService.AppendOrderDetail(postBody, _admin.Id);
            return data.packages;
        }

        /// <summary>
        /// Loads a product in the context of the order's owner store and returns it as an output
        /// item enriched with picture list, member names, seat-width attributes and an electric-bed
        /// flag.
        /// </summary>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理, AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpGet]
        public async Task<object> GetProduct([FromQuery] long pid, [FromQuery] long oid)
        {
            var entity = await _orderService.CheckAndGetOrderMain(oid);
            if (entity != null)
            {
                var orderSto = entity.OwnerStoreId;
                // Passing the order's OwnerStoreId ties the lookup to that store; a null product
                // throws InvalidParameter.
                var productObj = await _productService.GetOne(pid, orderSto, true);
                if (productObj == null) throw new CustomException<AEnum.ApiStatus>(AEnum.ApiStatus.ApiStatusEnum.InvalidParameter);
                var res = AH.ConvertHelper.Reflection<AE.ProductMain, AModel.ProductMain.Output.Item>(productObj);
                // Pictures are stored as a JSON string array; a null value leaves res.Pictures as
                // the reflection mapping set it.
                if (productObj.Pictures != null)
                {
                    res.Pictures = AH.JsonHelper.Deserialize<List<string>>(productObj.Pictures);
                }

                res.CreatorName = await _adminService.GetMemberName(productObj.CreatorId);
                res.ModifierName = await _adminService.GetMemberName(productObj.ModifierId);
                // Only stock rows in status 可租用 feed the seat-width attributes, so other stock
                // states do not add attributes.
                var ltStock =
                    await _stockService.GetProductStocksWithRelations(res.Id,
                        AEnum.Stock.Status.可租用);
                res.ltSeatWidthAttrs = await _productService.GetltSeatWidthAttrs(res.Id, ltStock);
                // IsElectricBed is true only when the product's CategoryId equals the category id
                // read from system config.
                var cateId_electricBed = await _sysConfigService.GetCateId_ElectricBed();
                res.IsElectricBed = productObj.CategoryId == cateId_electricBed;
                return res;
            }

            // Reached only when the order lookup returns null; the caller then receives an empty
            // body.
            return null;
        }

        #endregion


        #region Payment

        /// <summary>取付款狀態列表</summary>
        /// <returns></returns>
        [AdminAuthorizeFilter(new[] { AEnum.Auth.Code.訂單_訂單管理 })]
        [HttpGet]
        public async Task<object> GetPaymentStatus()
        {
            // Builds one entry per PaymentStatus value, in the order Enum.GetValues returns, which
            // is ascending by value.
            var ltRes = new List<object>();
            foreach (AEnum.OrderMain.PaymentStatus status in Enum.GetValues(
                typeof(AEnum.OrderMain.PaymentStatus)))
            {
                var count = 0;
                // 付款未完成, 要多一個數量
                if (status == AEnum.OrderMain.PaymentStatus.待付款)
                {
                    // The count covers live orders in that status whose source is 直客 or 通路轉介;
                    // orders from any other source are not counted.
                    var mainQuery =
                        _orderMainRepo.ReadOnly().Where(r =>
                            r.DeleteDatetime == null
                            && r.EN_PaymentStatus == (short) status
                            && (r.EN_Source == (short) AEnum.OrderMain.Source.直客 ||
                                r.EN_Source == (short) AEnum.OrderMain.Source.通路轉介)
                        );
                    count = await mainQuery.CountAsync();
                }
                // Text is the enum member name itself. For example, 待付款 with three matching orders
                // yields Value as its integer, Text "待付款" and Count 3, while every other status
                // has Count 0.
                ltRes.Add(new { Value = (int) status, Text = status.ToString(), Count = count });
            }


            return ltRes;
        }

        #endregion
    }
}
