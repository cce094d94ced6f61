/*
 * Serves an authorized GET that lists orders page by page, newest first. It filters the order
 * query from QueryOrderMainQueryWithUser by status and keyword, counts all matches, and loads only
 * the requested page. For that page it fetches the non-deleted details, contracts and addresses in
 * three batched queries, plus product lookup maps. Each order is then copied into a list item with
 * its receiver, a sorted detail list with grouped sub-details, and a contract count, and the items
 * are wrapped with the full match count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Helpers.ConvertHelper;
using System.Net.Http;
using ZendeVio.Core;
using static ZendeVio.Web.Models.Order;
using Microsoft.Extensions.Options;
using System.Text.Json;
using ZendeVio.Core.Enums;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    #region Property

    #endregion
    #region 建構子
    #endregion

    #region 方法

    [Authorize]
    [HttpGet]
    public async Task<PageList<Models.OrderMain.ListItem>> GetAllAsync(int? status, DateTime? date1, DateTime? date2, int rangeType, string? keyword, int currentPage = 1, int pageSize = 20)
    {
        // A null status or -1 skips the status filter. A null or blank keyword skips the keyword
        // filter; otherwise it matches OrderNum, TenantName or TenantMobile case-insensitively.
        var query = await QueryOrderMainQueryWithUser();
        //查詢條件
        var entities = query.Where(r =>
            // #1 狀態
            (status == null || status == -1 || r.EN_Status == status)
            && (
                // #2 關鍵字查詢
                (keyword == null || keyword.Trim().Length == 0)
                || (keyword != null && keyword.Trim().Length > 0
                        && (
                            r.OrderNum.ToLower().Contains(keyword.ToLower())
                                || r.TenantName.ToLower().Contains(keyword.ToLower())
                                || r.TenantMobile.ToLower().Contains(keyword.ToLower())
                        )
                )
            )
        ).OrderByDescending(x => x.CreateDatetime);

        //訂單總數
        int totolCount = entities.Count();
        //分頁
        var pagedEntities = entities.Skip(pageSize * (currentPage - 1)).Take(pageSize);
        // The count is taken on the whole filtered query before paging. The skip is pageSize times
        // (currentPage - 1), so page 3 of size 20 skips 40 rows and takes rows 41 to 60.
        var entities2 = await pagedEntities.ToListAsync();

        //訂單明細
        var qOrderDetail = _orderDetailRepo.ReadOnly();
        // One query per related table covers every order on the page, matched by OrderId and
        // limited to rows whose DeleteDatetime is null.
        var entitiesAll = await qOrderDetail.Where(r => entities2.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null).ToListAsync();
        //訂單-出租合約
        var qOrderContract = _orderContractRepo.ReadOnly();
        var entitiesOrderContract = await qOrderContract.Where(r => entities2.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null).ToListAsync();
        //訂單-地址
        var qOrderAddress = _orderAddressRepo.ReadOnly();
        var entitiesOrderAddress = await qOrderAddress.Where(r => entities2.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null).ToListAsync();
        //父級ProductCode
        var dcParentProductCode = await OrderHelper.GetParentProductCodes(_productService, entitiesAll);
        //座寬cm
        var dcSeatWidthCm = await OrderHelper.GetSeatWidthCmMap(_productService);

        //轉換格式
        var toData = new List<Models.OrderMain.ListItem>();
        foreach (var entity in entities2)
        {
            var item = new Models.OrderMain.ListItem();
            // Fields with matching names are copied from the entity onto the list item before the
            // extra fields below are set.
            ConvertHelper.Reflection(item, entity);

            //收件人
            var orderAddress = entitiesOrderAddress.FirstOrDefault(r => r.OrderId == entity.Id);
            // The receiver is set only when the order has an address and EN_RentedFor equals
            // RentedFor.客人租用; otherwise it keeps whatever value the copy above gave it.
            if (orderAddress != null && entity.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.客人租用)
            {
                //代領取
                item.DeliveryReceiver = orderAddress.Receiver;
            }

            //detail
            item.Details = new Models.OrderMain.DetailCharge();
            item.Details.List = new List<Models.OrderDetail.ListItem>();
            // Details are ordered by buy type, start date, end date, parent product code (null
            // when none), product name, seat width (0 when none), and finally Id, which keeps ties
            // in a stable order.
            foreach (var detail in entitiesAll.Where(r => r.OrderId == entity.Id).OrderBy(r => r.EN_BuyType).ThenBy(r => r.StartDate).ThenBy(r => r.EndDate).ThenBy(r => dcParentProductCode.ContainsKey(r.ProductId) ? dcParentProductCode[r.ProductId] : null, StringComparer.InvariantCulture).ThenBy(r => r.EN_BuyType).ThenBy(r => r.ProductName, StringComparer.InvariantCulture).ThenBy(r => dcSeatWidthCm.ContainsKey(r.ProductId) ? dcSeatWidthCm[r.ProductId] : 0).ThenBy(r => r.Id).ToList())
            {
                //主detail，禮品、組合、耗材、選配
                var mainDetail = new Models.OrderDetail.ListItem();
                ConvertHelper.Reflection(mainDetail, detail);

                //子detail
                var ltAll = entitiesAll.Where(r => r.OrderId == entity.Id).ToList();
                // The helper gets the current detail together with all of this order's details, so
                // it can pick out the sub-details that belong to it.
                var childDetail = new OrderHelper.TransformTo.SubDetail()
                {
                    mainDetailItem = detail,
                    ltDetailAll = ltAll
                };
                // The same helper is called once for each of four buy types, filling the gift,
                // bundle, supply and addition lists.
                mainDetail.ltGifts = childDetail.ltSubDetails(Core.Enums.OrderDetail.BuyType.贈送_耗材);
                mainDetail.ltBundles = childDetail.ltSubDetails(Core.Enums.OrderDetail.BuyType.租借_組合品);
                mainDetail.ltSupplies = childDetail.ltSubDetails(Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                mainDetail.ltAdditions = childDetail.ltSubDetails(Core.Enums.OrderDetail.BuyType.加購);

                item.Details.List.Add(mainDetail);
            }

            //contract
            item.Contracts = entitiesOrderContract.Where(r => r.OrderId == entity.Id).Count();

            toData.Add(item);
        }

        // The total from before paging is passed in, so the result reports every match and not
        // just this page's items.
        return toData.GetPageList(totolCount, currentPage, pageSize);
    }
    #endregion
}
