/*
 * Provides order endpoints for listing, counting, searching, rejecting and approving orders. Most
 * of the work is either handed to the `_api` and `_orderService` dependencies or built as Entity
 * Framework queries over `Db`. `GetOrders` and `GetStatusCount` both start from
 * `QueryOrderMainQueryWithUser`, which limits `OrderMain` rows to the share sets and stores linked
 * to the current user before any paging or grouping. `GetOrder` instead queries every `OrderMain`
 * row, filtered only by date range and keyword.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Web.Filter;
using ZendeVio.Web.Models.Front.Order;
using ZendeVio.Web.Models.WebApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using ZendeVio.Web.Models.Front.Order.Request;
using ZendeVio.Web.Services;
using ZendeVio.Core.Contracts.Services;
using ZendeVio.Web.Helper;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    /// <param name="status">null: all, 0: Cancel, 1:被拒絕, 2: 待審核,待付款,3: 待出貨,出貨中, 4: 出貨錯誤, 5: 出貨, 6: 將到期, 7: 到期, 8: 出租中, 9: 租賃預約</param>
    [HttpGet, Route("GetOrders")]
    public async Task<object> GetOrders(int? status,
        int currentPage = 1, int pageSize = 10, string keyword = "")
    {
        // 准备query
        var query = await QueryOrderMainQueryWithUser();

        // 状态统计
        var fas = from r in query
                  group r by r.EN_Status into g
                  select new StatusCount(g.Key, g.Count());

        // The status counts are grouped before the status and keyword filters are applied. The
        // breakdown therefore covers every order the user can see, not just the current search.
        var statusCounta = await fas.ToListAsync();
        var statusCountTotal = statusCounta.Sum(o => o.count);
        // An extra entry with status -1 carries the total across all statuses, so the client gets
        // the grand total alongside the per-status counts.
        var statusCount = new StatusCount(-1, statusCountTotal);
        statusCounta.Add(statusCount);

        // A null status skips this filter, so orders of every status are returned.
        if (status != null) query = query.Where(o => o.EN_Status == status);

        if (keyword.isEmpty() == false)
        {
            // A keyword matches as a substring of the order number, the share-set order number,
            // `BY_NO`, or any linked contract's receipt ID or contract number.
            query = query.Where(o => o.ORDER_NO.Contains(keyword) || o.StoreOrder.ShareSetORDER_NO.Contains(keyword) || o.BY_NO.Contains(keyword)
                                     || o.OrderContract.Any(cd => (cd.RECEIPT_ID.Contains(keyword) || cd.Contract.CONTRACT_NO.Contains(keyword))));
        }

        // This total is taken after filtering but before paging, so the client can size its pager.
        // The page itself skips (currentPage - 1) * pageSize rows after sorting by `STARDATE`; for
        // example, page 3 with size 10 skips 20 rows and takes the next 10.
        var orderCount = await query.CountAsync();

        // 輸出
        var orders = await query
         .OrderBy(o => o.STARDATE)
        .Skip((currentPage - 1) * pageSize)
        .Take(pageSize)
        .Include(o => o.StoreOrder.ShareSet) // 店家
        .Include(o => o.StoreOrder.Store) // 店家
        .GroupJoin(Db.OrderContract,
            (o1) => o1,
            (o2) => o2.OrderMain,
        (o2, o1) => new { o2, o1 })
        .Select(o => new
        {
            o.o2.ORDER_NO,
            o.o2.StoreOrder.Store,
            o.o2.StoreOrder.StoreShareOrderNumber,
            o.o2.StoreOrder.WZ_STATUS,
            o.o2.StoreOrder.WZ_SHOTDATE,
            o.o2.StoreOrder.WZ_TELNO,
            o.o2.StoreOrder.WZ_GETNAME,
            o.o2.StoreOrder.WZ_CONTACT,
            o.o2.StoreOrder.WZ_CEMAPNY,

            o.o2.StoreOrder.ShareSetTYPE,
            o.o2.StoreOrder.ShareSetDEPO,
            o.o2.StoreOrder.ShareSetORDER_NO,
            shareSetPRICE = o.o2.StoreOrder.ShareSetPrice ?? "",
            shareSetDefineCheck = o.o2.StoreOrder.ShareSet.DEFINECHECK,
            shareSetDefineCheck1 = o.o2.StoreOrder.ShareSet.DEFINECHECK1,
            shareSetDefineCheck2 = o.o2.StoreOrder.ShareSet.DEFINECHECK2,
            shareSetDefineCheck3 = o.o2.StoreOrder.ShareSet.DEFINECHECK3,

            o.o2.BY_NO,
            o.o2.C_NAME,
            o.o2.YW_NO,
            o.o2.UF_GCODE,
            o.o2.UF_NAME,
            o.o2.STARDATE,
            o.o2.STARTTIME,
            o.o2.EN_STOPDATE,
            o.o2.EN_STOPTIME,
            o.o2.NET_TOTAL,
            o.o2.EN_NOTE,
            o.o2.EN_Status,

            o.o1,
        }).ToListAsync();

        // `status` carries the per-status counts plus the -1 total entry, independent of the
        // filters.
        return new
        {
            orders = orders,
            orderCount,
            status = statusCounta,
        };
    }

    /// <summary>
    /// 訂單狀態統計
    /// </summary>
    [HttpGet, Route("GetStatusCount")]
    public async Task<object> GetStatusCount()
    {
        var query = await QueryOrderMainQueryWithUser();

        // Unlike `GetOrders`, no -1 entry is added here; the total is returned separately as
        // `count`.
        var statusCount = await query
            .GroupBy(r => r.EN_Status)
            .Select(g => new { status = g.Key, count = g.Count() })
            .ToListAsync();

        return new
        {
            count = statusCount.Sum(o => o.count),
            dataSet = statusCount,
        };
    }

    /// <summary>
    /// 拒絕訂單
    /// </summary>
    [HttpGet, Route("Reject"), Authorize]
    public async Task<object> Reject(string id, int rejectType, string reason)
    {
        // A reason is required only when `rejectType` is 1; other reject types may be sent with an
        // empty reason.
        if (rejectType == 1 && string.IsNullOrEmpty(reason)) return Stop("拒絕原因不可為空");

        // The rejection itself is carried out by `_api`; this action only validates and wraps the
        // result message.
        await _api.Reject(id, rejectType, reason);

        var msg = $"訂單已拒絕：{id}";
        return Success(msg);
    }

    [HttpGet, Route("OrderList"), AllowAnonymous]
    public async Task<object> GetOrderList(DateTime start, DateTime end)
    {
        // This route allows anonymous callers and returns orders between `start` and `end`
        // together with their count.
        var ret = await _orderService.GetOrderList(start, end);

        return new
        {
            ret,
            totalCount = ret.Count(),
        };
    }

    [HttpGet, Route("OrderData"), AllowAnonymous]
    public async Task<object> OrderData(string orderno)
    {
        // The service result is returned as is, without wrapping.
        var order = await _orderService.GetOrder(orderno);

        return order;
    }

    /// <summary>
    /// 回傳核准，回復違約金
    /// </summary>
    [HttpGet, Route("ReturnApprove"), Authorize]
    public async Task<object> ReturnApprove(string id)
    {
        // Whatever message `_api` returns is wrapped in the standard success response.
        var msg = await _api.ReturnApprove(id);

        return Success(msg);
    }

    /// <summary>
    /// 取得違約
    /// </summary>
    [HttpGet, Route("Cost"), AllowAnonymous]
    public async Task<object> Cost(string id)
    {
        // The penalty data from `_api` is passed straight back to the caller.
        var ret = await _api.Cost(id);

        return ret;
    }

    /// <param name="datetype">stardate; createdate</param>
    /// <param name="type">applynumber; uf_name; orderno</param>
    [HttpGet, Route("GetOrder"), Authorize]
    public async Task<object> GetOrder(string start, string end, string datetype, string type, string keyword)
    {
        // This starts from all `OrderMain` rows, without the user-based scoping that `GetOrders`
        // uses.
        IQueryable<OrderMain> q = Db.OrderMain;

        // Both `start` and `end` must be non-empty for any date filter to apply; an unrecognised
        // `datetype` also leaves dates unfiltered.
        if (start != "" && end != "")
        {
            if (datetype == "stardate")
            {
                var a = DateTimeHelper.SpecificParse(start).Date;
                // The end date is moved to the next day's midnight and compared with <, so the
                // range is inclusive of the whole end day. If `start` and `end` are the same day,
                // exactly that one day is covered.
                var b = DateTimeHelper.SpecificParse(end).Date.AddDays(1);

                q = q.Where(r => r.STARDATE >= a.Date && r.STARDATE < b.Date);
            }
            else if (datetype == "createdate")
            {
                var a = DateTimeHelper.SpecificParse(start).Date;
                var b = DateTimeHelper.SpecificParse(end).Date.AddDays(1);

                q = q.Where(r => r.EN_Date >= a.Date && r.EN_Date < b.Date);
            }
        }

        // For any other `type`, including null, the keyword is ignored and no keyword filter is
        // added.
        switch (type)
        {
            case "applynumber":
                q = q.Where(r => r.BY_NO == keyword);
                break;
            case "uf_name":
                // Customer names match as substrings, while apply numbers and order numbers must
                // match exactly.
                q = q.Where(r => r.UF_NAME.Contains(keyword));
                break;
            case "orderno":
                q = q.Where(r => r.ORDER_NO == keyword);
                break;
        }

        // Order details are loaded with each order so the response includes them.
        var orders = await q
            .Include(o => o.OrderDetailsData)
            .ToListAsync();

        return new
        {
            orders
        };
    }

    [HttpGet, Route("OrderListWithStatus"), AllowAnonymous]
    public async Task<object> GetOrdersWithStatus(int status)
    {
        // The service selects orders by status; the response adds their count.
        var ret = await _orderService.Orders(status);

        return new
        {
            ret,
            count = ret.Count(),
        };

    }

    #region private
    /// <summary>
    /// Builds, but does not run, a query of the orders visible to the current user. First it loads
    /// the user's share-set `GCODE`s and linked stores. Each order's share-set code and store ID
    /// are then looked up through a subquery on `StoreOrder`, matching `StoreOrderNumber` to the
    /// order's `StoreShareOrderNumber`. An empty share-set or store list adds no restriction on
    /// that dimension.
    /// </summary>
    private async Task<IQueryable<OrderMain>> QueryOrderMainQueryWithUser()
    {
        // 權限判定
        var shareSetGcodeRet = (await Db.UserShareSet
            .Where(o => o.UserMenuData.UserId == MyUserId)
            .Include(o => o.UserMenuData)
            .ThenInclude(o => o.Users)
            .Include(o => o.ShareSet)
            .Select(o => o.ShareSet.GCODE)
            .ToListAsync());

        // 數據基礎
        var stores = (await Db.UserStore
            .Where(o => o.UserId == MyUserId)
            .Select(o => o.Store)
            .ToListAsync());

        // 條件
        var shareSetCondition = shareSetGcodeRet.Count > 0;
        var storeCondidtion = stores.Count > 0;

        // orderOut 出貨
        var ordersJoin = Db.OrderMain
            .Select(o => new
            {
                order = o,
                ShareSetId = (string)Db.StoreOrder.Where(o1 => o1.StoreOrderNumber == o.StoreOrder.StoreShareOrderNumber).Select(a => a.ShareSetGCODE).FirstOrDefault(),
                StoreId = (string)Db.StoreOrder.Where(o1 => o1.StoreOrderNumber == o.StoreOrder.StoreShareOrderNumber).Select(a => a.StoreId).FirstOrDefault()
            });

        // 條件
        if (shareSetCondition) ordersJoin = ordersJoin.Where(o => shareSetGcodeRet.Contains(o.ShareSetId));

        if (storeCondidtion) ordersJoin = ordersJoin.Where(o => stores.Contains(o.StoreId));

        // The joined lookup columns were needed only for filtering, so the result is projected
        // back to plain `OrderMain` rows for callers to filter further.
        var query = ordersJoin.Select(o => o.order);

        return query;
    }

    #endregion
}
