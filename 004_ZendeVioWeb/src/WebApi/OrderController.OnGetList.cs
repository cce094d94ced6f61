/*
 * Returns one page of orders from the user-scoped order query, optionally filtered by status and
 * by a keyword, newest first. After paging, it loads the details, contracts and addresses for only
 * the orders on that page, using one query for each. It then builds each list item in memory from
 * those preloaded lists. Each detail line carries gifts, bundles, supplies and additions, all
 * taken from the same order's detail rows.
 */
using ZendeVio.Core;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using static ZendeVio.Web.Models.OrderMain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using BuyType = ZendeVio.Core.Enums.OrderDetail.BuyType;
using ListItem = ZendeVio.Web.Models.OrderMain.ListItem;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    [HttpGet]
    public async Task<IActionResult> OnGetList(
        [FromQuery] int? status,
        [FromQuery] string keyword,
        [FromQuery(Name = "currentPage")] int currentPage = 1,
        [FromQuery(Name = "pageSize")] int pageSize = 20
    )
    {
        // A null status or -1 skips the status filter. A null, empty or whitespace keyword skips
        // the keyword filter. Otherwise the keyword is matched, ignoring case, against order
        // number, tenant name or tenant mobile.
        var query = (await QueryOrderMainQueryWithUser()).Where(r =>
            (status == null || status == -1 || r.EN_Status == status) &&
            (keyword == null || (keyword != null && keyword.Trim().Length == 0) || (keyword != null && keyword.Trim().Length > 0 && ( r.OrderNum.ToLower().Contains(keyword.ToLower()) || r.TenantName.ToLower().Contains(keyword.ToLower()) || r.TenantMobile.ToLower().Contains(keyword.ToLower()))))
        ).OrderByDescending(x => x.CreateDatetime);

        // The total is counted before paging, so it covers every match. For example, 45 matches
        // with pageSize 20 and currentPage 3 skip 40 rows and return 5.
        var count = query.Count();
        var entities = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

        List<long> orderIds = entities.Select(o => o.Id).ToList();

        // Rows with a DeleteDatetime set are left out here and in the two queries below.
        var ltDetailAll = await _orderDetailRepo
            .ReadOnly()
            .Where(r => orderIds.Contains(r.OrderId) && r.DeleteDatetime == null)
            .ToListAsync();

        var ltContractAll = await _orderContractRepo
            .ReadOnly()
            .Where(r => orderIds.Contains(r.OrderId) && r.DeleteDatetime == null)
            .ToListAsync();

        var ltAddressAll = await _orderAddressRepo
            .ReadOnly()
            .Where(r => orderIds.Contains(r.OrderId) && r.DeleteDatetime == null)
            .ToListAsync();

        var ltData = new List<ListItem>();

        foreach (var entity in entities)
        {
            var item = new ListItem();
            ConvertHelper.Reflection(item, entity);

            // Only the order's first address row is read, and its receiver is copied only when
            // EN_RentedFor is 100.
            var orderAddressReceiver = ltAddressAll.FirstOrDefault(x => x.OrderId == entity.Id);
            if (orderAddressReceiver != null && entity.EN_RentedFor == 100)
                item.DeliveryReceiver = orderAddressReceiver.Receiver;

            item.Details = new()
            {
                List = new(),
            };

            foreach (var itemInner in ltDetailAll.Where(r => r.OrderId == entity.Id).OrderBy(x => x.StartDate).ThenBy(x => x.EndDate).ThenBy(x => x.ProductName))
            {
                var itemInnerResult = new Models.OrderDetail.ListItem();
                ConvertHelper.Reflection(itemInnerResult, itemInner);
                // SubDetail gets this line and every detail row of the same order. ltSubDetails is
                // then called once per buy type to fill the four child lists.
                var mainDetail = new OrderHelper.TransformTo.SubDetail()
                {
                    mainDetailItem = itemInner,
                    ltDetailAll = ltDetailAll.Where(x=>x.OrderId == itemInner.OrderId).ToList()
                };

                itemInnerResult.ltGifts = mainDetail.ltSubDetails(BuyType.贈送_耗材);
                itemInnerResult.ltBundles = mainDetail.ltSubDetails(BuyType.租借_組合品);
                itemInnerResult.ltSupplies = mainDetail.ltSubDetails(BuyType.加租_配件耗材);
                itemInnerResult.ltAdditions = mainDetail.ltSubDetails(BuyType.加購);

                item.Details.List.Add(itemInnerResult);
            }

            // Contracts stores how many non-deleted contract rows the order has, not the rows
            // themselves.
            item.Contracts = ltContractAll.Where(x => x.OrderId == entity.Id).Count();

            ltData.Add(item);
        }

        return Ok(ConvertHelper.GetPageList(ltData, count, currentPage, pageSize));
    }
}
