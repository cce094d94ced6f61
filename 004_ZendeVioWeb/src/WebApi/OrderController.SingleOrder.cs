/*
 * Builds one order's full view model: after checking the caller, it loads the order through the
 * query from QueryOrderMainQueryWithUser and copies it onto a view model. It then attaches the
 * sorted top-level detail lines with their grouped child lines, the delivery address, the invoice
 * and a count of live contracts. The store's COD flags are copied onto the order, its detail
 * wrapper and each line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Transactions;
using System.Threading.Tasks;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Web.Models.OrderMain;
using static ZendeVio.Web.Models.OrderDetail;
using static ZendeVio.Core.Models.Store.Output;
using ApiStatus = ZendeVio.Core.Enums.ApiStatus;
using BuyType = ZendeVio.Core.Enums.OrderDetail.BuyType;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;


namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {

        /// <summary>
        /// Get Order (with detail and buyer )
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> SingleOrder([FromQuery] long id)
        {
            var user = await CheckAndGetUser();
            if (user == null)
            {
                // With no user the action returns null instead of throwing.
                return null;
            }
            var orderQuery = await this.QueryOrderMainQueryWithUser();
            var order = await orderQuery.FirstOrDefaultAsync(x => x.Id == id);
            if (order == null)
            {
                // Any id outside that query, including another user's order if the query filters
                // by user, ends here as NotFound.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // Use WithMarket so we can surface the store's consumable/freight
            // fee toggles to the mobile client in a single call.
            var storeQuery = await _storeService.GetStoreWithMarket(order.OwnerStoreId);

            bool isCodConsumableFee = false;
            bool isCodFreight = false;
            // Both flags stay false unless the order has a positive owner store, that store was
            // found, and the order's source is 通路. A stored value of 1 turns each flag on, and any
            // other value leaves it off.
            if (order.OwnerStoreId > 0 && storeQuery != null && order.EN_Source == (int)ZendeVio.Core.Enums.OrderMain.Source.通路)
            {
                isCodConsumableFee = storeQuery.Is_CodConsumableFee == 1;
                isCodFreight = storeQuery.Is_CodFreight == 1;
            }

            Models.OrderMain.Item orderObj = new Models.OrderMain.Item();
            ConvertHelper.Reflection<Models.OrderMain.Item, OrderMain>(orderObj, order, null);
            orderObj.IsCodConsumableFee = isCodConsumableFee;
            orderObj.IsCodFreight = isCodFreight;
            orderObj.Details = new Models.OrderMain.DetailItemCharge()
            {
                List = new List<Models.OrderDetail.Item>(),
                IsCodConsumableFee = isCodConsumableFee,
                IsCodFreight = isCodFreight,
            };
            List<OrderDetail> detailList = await _orderService.GetOrderDetails(id);

            if (detailList != null && detailList.Count > 0)
            {
                var allProducts = await _productService.GetProductAttributes();
                var dcParentProductCode = await OrderHelper.GetParentProductCodes(_productService, detailList);
                var dcSeatWidthCm = OrderHelper.BuildSeatWidthCmMap(allProducts);
                // Only lines with ParentProductId -1, or with a positive ParentProductId and
                // ParentOrderDetailId -1, are listed at top level. Every other line is reached
                // below as a child through ParentOrderDetailId. Lines are ordered by status, then
                // dates, then the parent product code (falling back to the line's own code), buy
                // type, own code, and seat width from the map. Id is the final tie-breaker so the
                // order is stable.
                foreach (OrderDetail item in detailList
                    .Where(o => o.ParentProductId == -1
                        || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1))
                    .OrderBy(o => o.EN_Status)
                    .ThenBy(o => o.StartDate)
                    .ThenBy(o => o.EndDate)
                    .ThenBy(o => dcParentProductCode.GetValueOrDefault(o.Id) ?? o.ProductCode, StringComparer.InvariantCulture)
                    .ThenBy(o => o.EN_BuyType)
                    .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                    .ThenBy(o => dcSeatWidthCm.GetValueOrDefault(o.SeatWidthAttrId ?? 0))
                    .ThenBy(o => o.Id)
                    .ToList())
                {
                    Models.OrderDetail.Item detailItem = new Models.OrderDetail.Item();
                    ConvertHelper.Reflection<Models.OrderDetail.Item, OrderDetail>(detailItem, item, null);
                    detailItem.IsCodConsumableFee = isCodConsumableFee;
                    // The name is looked up in the same attribute list used for sorting, and must
                    // match both the 座寬 type and the id. If nothing matches, the name keeps
                    // whatever the reflection copy set.
                    if (detailItem.SeatWidthAttrId > 0)
                    {
                        var seat = allProducts.FirstOrDefault(o => o.EN_Type == (int)ZendeVio.Core.Enums.ProductAttributes.Type.座寬
                         && o.Id == detailItem.SeatWidthAttrId);
                        if (seat != null)
                            detailItem.SeatWidthAttrName = seat.Name;
                    }
                    // Children are all lines pointing at this line's Id, and they are split by buy
                    // type into four lists.
                    var subs = detailList.Where(o => o.ParentOrderDetailId == item.Id).ToList();
                    var details = new OrderHelper.TransformTo.SubDetail { mainDetailItem = item, ltDetailAll = subs };
                    detailItem.ltGifts = details.ltSubDetails(BuyType.贈送_耗材);
                    detailItem.ltBundles = details.ltSubDetails(BuyType.租借_組合品);
                    detailItem.ltSupplies = details.ltSubDetails(BuyType.加租_配件耗材);
                    detailItem.ltAdditions = details.ltSubDetails(BuyType.加購);
                    orderObj.Details.List.Add(detailItem);
                }
            }

            // Only the 出貨 address type is used for delivery.
            orderObj.Delivery = await _orderService.GetDeliveryObj(orderObj.Id, ZendeVio.Core.Enums.OrderAddress.Type.出貨);
            orderObj.Invoice = await _orderService.GetInvoiceObj(order);

            // This holds a count rather than the contract records, and rows with a DeleteDatetime
            // set are left out.
            orderObj.Contracts =
                await _orderContractRepo.ReadOnly().Where(r => r.OrderId == orderObj.Id && r.DeleteDatetime == null).CountAsync();

            return orderObj;
        }

    }
}
