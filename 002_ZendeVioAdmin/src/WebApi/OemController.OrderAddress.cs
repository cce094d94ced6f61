/*
 * Returns a paged list of the distinct delivery addresses used by one OEM market's orders, for
 * printing. The market's order ids are loaded first. The address rows of those orders are then
 * filtered by an optional keyword and identical addresses are merged. Finally the merged rows are
 * sorted newest first, counted and paged.
 */
using static ZendeVio.Admin.Models.Oem;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using Velvevio;
using System;
using System.Linq;
using System.Threading.Tasks;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// 列印訂單地址
        /// </summary>
        [HttpPost]
        public async Task<object> GetOrderAddress(Models.Oem.OrderAddress.Query postBody)
        {
            Debug.AppendLog("=================================== OemController.GetOrderAddress ====================================", true);
            // A market id of -1 is replaced with the market that CheckAndGetMemberMarketId returns
            // for the signed-in admin.
            if (postBody.OemMarketId == -1)
            {
                postBody.OemMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            }
            var keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // Loaded into a list so that the address query below can filter with an IN list of
            // these ids.
            var qOrder = await _orderMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OemMarketId == postBody.OemMarketId)
                .Select(r => r.Id).ToListAsync();
            // The keyword is matched case-insensitively as a substring of any of the six address
            // fields.
            var qOrderAddress = _orderAddressRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && qOrder.Contains(r.OrderId))
                .Where(r => keyword == "" || (keyword.Length > 0 && (
                    r.Receiver.ToLower().Contains(keyword) ||
                    r.Mobile.ToLower().Contains(keyword) ||
                    r.ZipCode.ToLower().Contains(keyword) ||
                    r.County.ToLower().Contains(keyword) ||
                    r.City.ToLower().Contains(keyword) ||
                    r.Address.ToLower().Contains(keyword)                
                )));
            // Rows with the same receiver, mobile, zip code, county, city and address collapse
            // into one row, dated by their latest CreateDatetime.
            var query = qOrderAddress
                .GroupBy(r => new {
                    r.Receiver,
                    r.Mobile,
                    r.ZipCode,
                    r.County,
                    r.City,
                    r.Address
                })
                .Select(g => new Models.Oem.OrderAddress.ResultItem
                {
                    Receiver = g.Key.Receiver,
                    Mobile = g.Key.Mobile,
                    ZipCode = g.Key.ZipCode,
                    County = g.Key.County,
                    City = g.Key.City,
                    Address = g.Key.Address,
                    CreateDatetime = g.Max(o => o.CreateDatetime)
                })
                .OrderByDescending(o => o.CreateDatetime)
                .ThenBy(o => o.Receiver)
                .ThenBy(o => o.Mobile)
                .ThenBy(o => o.ZipCode)
                .ThenBy(o => o.Address);
            Debug.AppendLog(query.ToQueryString(), true);
            // Counts the merged rows with a separate synchronous query before the page is fetched.
            var qTotalCount = query.Count();          
            // CurrentPage starts at 1. For example, page 3 with a page size of 20 skips 40 rows
            // and takes the next 20.
            var list = await query
                .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                .Take(postBody.PageSize)
                .ToListAsync();
            return list.GetPageList(qTotalCount, postBody.CurrentPage, postBody.PageSize);
        }
    }
}
