/*
 * Builds the tab-specific order list for the order API by loading the order mains for the current
 * user, then the order details that match the chosen tab's date and status rules, then stock rows
 * and addresses for those details and orders. These rows, together with parent product codes and a
 * seat width map, are merged into full order items by a helper. Each resulting item then gets its
 * shipping delivery object attached by a separate service call.
 */
using ZendeVio.Core;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Order;
using static ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.Product;
using ZendeVio.Web.Filters;
using static ZendeVio.Web.Models.Order;
using static ZendeVio.Web.Models.RenewOrder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Schema;
using System.Collections.Generic;
using System.Data;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 依頁籤取得訂單清單（租用中、即將結束租用、轉退租）
        /// </summary>
        private Task<List<Core.Models.OrderMain.FullItem>> GetOrderListWithType(ListType enListType, long? orderId = null)
            => QueryOrderMain(enListType, orderId);

        private async Task<List<Core.Models.OrderMain.FullItem>> QueryOrderMain(ListType enListType, long? orderId)
        {
            // Keeps mains with status below 800. A null orderId returns every order for the user,
            // while a given orderId must be positive and match exactly.
            var queryMain = (await QueryOrderMainQueryWithUser())
                .Where(r => r.EN_Status < 800 && (orderId == null || (orderId > 0 && orderId == r.Id)));


            // 租用中 admits mains with status 600 or higher, and the other tabs require 700 or
            // higher.
            if(enListType == ListType.租用中)
            {
                queryMain = queryMain.Where(r => r.EN_Status >= 600);
            }
            else
            {
                queryMain = queryMain.Where(r => r.EN_Status >= 700);
            }
            var ltMainAll = await queryMain.ToListAsync();

            // The Contains over the loaded main IDs limits details to those orders, so nothing is
            // fetched for orders the tab already excluded.
            var queryDetail = _orderDetailRepo.ReadOnly()
                .Where(
                    r => r.DeleteDatetime == null &&
                    r.EN_Status < 9999 && ltMainAll.Select(o=>o.Id).Contains(r.OrderId));

            switch (enListType)
            {
                case ListType.租用中:
                    // This keeps only status-700 details ending more than three days after today.
                    // For example, with today as day D, an end date of D+5 passes and D+3 does
                    // not.
                    queryDetail = queryDetail.Where(r => r.EndDate > DateTime.Today && r.EndDate > DateTime.Today.AddDays(3) && r.EN_Status == 700);
                    break;
                case ListType.即將結束租用:
                    // Because && binds tighter than ||, a row passes in either of two cases. In
                    // the first, its end date falls between today and today+3, its status is 700
                    // and its renew status is not 100. In the second, it has already ended and its
                    // renew status is 0.
                    queryDetail = queryDetail.Where(r => r.EndDate >= DateTime.Today && r.EndDate <= DateTime.Today.AddDays(3) && (r.EN_Status == 700 && r.EN_RenewStatus != 100) || r.EndDate < DateTime.Today && r.EN_RenewStatus == 0);
                    break;
                case ListType.轉退租:
                    // A row matches if it ended before today with status 700 and renew status 200,
                    // or if it has status 900, whatever its end date.
                    queryDetail = queryDetail.Where(r => r.EndDate < DateTime.Today && (r.EN_Status == 700 && r.EN_RenewStatus == 200) || r.EN_Status == 900);
                    break;
            }
            // A ListType outside the three cases gets no extra filter here.
            var dt = await queryDetail.ToListAsync();

            List<OrderDetail>? ltDetail = dt;
            List<VOrderDetailWithStock>? ltDetailWithStock = null;

            // When no details match, the stock lookup is skipped, and null is passed on to the
            // transform.
            if (ltDetail != null && ltDetail.Count > 0)
            {
                var detailIds = ltDetail
                        .Select(x => x.Id)
                        .ToList();

                //續約子訂單會用到這
                detailIds.AddRange(
                    ltDetail
                        .Where(x => x.OriginalId > 0)
                        .Select(x => x.OriginalId)
                        .ToList()
                    );
                ltDetailWithStock = await _orderDetailWithStockRepo.ReadOnly()
                .Where(r => detailIds.Contains(r.OrderDetailId))
                .ToListAsync();
            }

            // Only addresses with no delete time that belong to the loaded mains are loaded.
            List<OrderAddress>? ltAddress = await _orderAddressRepo.ReadOnly()
                .Where(r =>
                ltMainAll.Select(o=>o.Id).Contains(r.OrderId) && r.DeleteDatetime == null
                )
                .ToListAsync();

            var parentCodes = await OrderHelper.GetParentProductCodes(_productService, ltDetail);
            var seatWidthMap = await OrderHelper.GetSeatWidthCmMap(_productService);
            var res = Web.Helpers.Order.TransformTo.FullOrderMain(ltMainAll, ltDetail, ltDetailWithStock, ltAddress, parentCodes, seatWidthMap);
            foreach (var item in res)
            {
                // Delivery is fetched one order at a time and awaited in sequence, so this makes
                // one service call per order.
                item.Delivery = await _orderService.GetDeliveryObj(item.Id, Core.Enums.OrderAddress.Type.出貨);
            }
            return res;
        }
    }
}
