/*
 * Admin endpoints scoped to one operator market, where -1 stands for the signed-in admin's own
 * market. GetOrderAddress gathers the ids of the market's non-deleted orders. It then
 * keyword-filters their address rows and merges identical addresses into one row stamped with the
 * latest creation time. The result is returned as a page. GetCategoryList lists the market's
 * category links under one parent, in category sort order.
 */
using ZendeVio.Admin.Models.Common;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.WebApi.Filters;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Infrastructure;
using ZendeVio.Infrastructure.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        #region 列表分页
        /// <summary>
        /// 根据订单联系人信息查询该联系人下所有订单
        /// 解决后台订单联系人查询问题
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetOrderAddress(ZendeVio.Admin.Models.Oem.OrderAddress.Query postBody)
        {
            Velvevio.Debug.AppendLog("=================================== OemController.GetOrderAddress ====================================", true);

            //修改运营商id
            if (postBody.OemMarketId == -1)
            {
                // The resolved market id is written back into postBody, so the order query below
                // sees the real id.
                postBody.OemMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // An empty string means no keyword filter, and a whitespace-only keyword counts as
            // empty. Any other keyword is trimmed and lowercased so it matches the lowercased
            // columns case-insensitively.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
                keyword = postBody.Keyword.Trim().ToLower();

            //先查出符合条件的订单id
            List<long> qOrder = await _orderMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                && r.OemMarketId == postBody.OemMarketId)
                .Select(r => r.Id)
                .ToListAsync();

            //从订单地址表中查询对应订单的数据
            var query = _orderAddressRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                && qOrder.Contains(r.OrderId) && (keyword == "" || (
                keyword.Length > 0 &&
                (
                r.Receiver.ToLower().Contains(keyword)
                || r.Mobile.ToLower().Contains(keyword)
                || r.ZipCode.ToLower().Contains(keyword)
                || r.County.ToLower().Contains(keyword)
                || r.City.ToLower().Contains(keyword)
                || r.Address.ToLower().Contains(keyword)
                )
                )));
            // Rows sharing receiver, mobile, zip code, county, city and address collapse into one,
            // so an address used by several orders appears once with its most recent use. The
            // extra ThenBy keys order rows that have equal timestamps, so paging sees them in the
            // same order.
            var query2 = query
                .GroupBy(r => new { r.Receiver, r.Mobile, r.ZipCode, r.County, r.City, r.Address })
                .Select(r => new OrderAddress.ResultItem
                {
                    Receiver = r.Key.Receiver,
                    Mobile = r.Key.Mobile,
                    ZipCode = r.Key.ZipCode,
                    County = r.Key.County,
                    City = r.Key.City,
                    Address = r.Key.Address,
                    CreateDatetime = r.Max(o => o.CreateDatetime)
                })
                .OrderByDescending(o => o.CreateDatetime)
                .ThenBy(o => o.Receiver)
                .ThenBy(o => o.Mobile)
                .ThenBy(o => o.ZipCode)
                .ThenBy(o => o.Address);

            // Logs the generated SQL text of the grouped query.
            Velvevio.Debug.AppendLog(query2.ToQueryString(), true);

            // The total is counted before paging so the client gets the full result size. For
            // example, PageSize 20 and CurrentPage 3 skip 40 rows and take the next 20.
            int count = query2.Count();
            List<OrderAddress.ResultItem> qData = await query2
                .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                .Take(postBody.PageSize)
                .ToListAsync();
            return ConvertHelper.GetPageList(qData, count, postBody.CurrentPage, postBody.PageSize);
        }
        #endregion

        #region 类目表
        /// <summary>
        /// 列出某个OEM的类目列表
        /// marketId为-1时取当前管理员的运营商id
        /// </summary>
        /// <param name="marketId"></param>
        /// <param name="parentId"></param>
        /// <returns></returns>
        public async Task<object> GetCategoryList(long marketId,long? parentId) 
        {
            if (marketId == -1)
            {
                // The resolved id replaces marketId for the filter below.
                marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }

            // A null parentId selects links whose category has a null ParentId. Id is the OEM link
            // row's id, while name, parent and sort order come from the linked category.
            var lmodel= await _goodsCategoryOemRepo.ReadOnly()
                .Include(r => r.GoodsCategory)
                .Where(r => r.OemMarketId == marketId && r.DeleteDatetime==null &&r.GoodsCategory.ParentId== parentId)
                .Select(r => new
                {
                    r.Id,
                    r.GoodsCategory.ParentId,
                    r.GoodsCategory.Name,
                    r.GoodsCategory.SortOrder
                })
                .OrderBy(r=>r.SortOrder)
                .ToListAsync();

            // The list is wrapped in a categoryList property of the response.
            return new { categoryList = lmodel };
        }
#endregion
    }
}
