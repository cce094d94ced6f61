/*
 * Builds, for the calling admin, the active OEM-agency markets, each with its active product
 * categories as a two-level tree and its active freight types. Three read-only queries load
 * markets, categories and freight types. Each query is limited to the admin's market unless the
 * market id is -1. The flat lists are then joined in memory by market id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using static ZendeVio.Admin.Models.Oem.OrderAddress;
using static ZendeVio.Admin.Models.Oem.OrderDetail;
using static ZendeVio.Admin.Models.Oem.OrderDetailStock;
using static ZendeVio.Admin.Models.Oem.OrderMain;
using ZendeVio.Core;
using ZendeVio.Core.Entities;
using ZendeVio.Admin.Filters;
using static ZendeVio.Core.Models.ProductAttributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

public partial class OemController : BaseApiController
{
    [AdminAuthorizeFilter]
    [HttpPost]
    public async Task<object> GetMarketAndCategory()//得出可出現的產品分類及運費(Step1)
    {
        // A market id of -1 switches off the market filter in all three queries, so every
        // qualifying market is returned; any other value limits the results to that one market.
        var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

        var ltModel = await _marketRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
                        && (int)r.Status == 1
                        && r.Is_OemAgency == 1
                        && (marketId == -1 || r.Id == marketId))
            .OrderBy(o => o.Name).ThenBy(o => o.Id)
            .Select(r => new Models.Oem.MarketAndCategory.Market()
            {
                Id = r.Id,
                Name = r.Name,
                ltCategory = new(),
                ltFreightType = new(),
            }).ToListAsync();

        // Despite the name, this is a flat list sorted by Sort then Id, and that order carries
        // into every root and child list built below.
        var dicCategory = await _categoryRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
                        && (int)r.Status == 1
                        && (marketId == -1 || r.MarketId == marketId))
            .OrderBy(o => o.Sort).ThenBy(o => o.Id)
            .Select(o => new Models.Oem.MarketAndCategory.Category()
            {
                Id = o.Id,
                ParentId = o.ParentId,
                Name = o.Name,
                MarketId = o.MarketId,
                ltChild = new(),
            }).ToListAsync();

        var dicFreightType = await _freightTypeRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
                        && (int)r.Status == 1
                        && (marketId == -1 || r.MarketId == marketId))
            .OrderBy(o => o.Id)
            .Select(r => new Models.Oem.MarketAndCategory.FreightType()
            {
                Id = r.Id,
                Name = r.Name,
                MarketId = r.MarketId,
            }).ToListAsync();

        foreach (var item in ltModel)
        {
            // Root categories are those whose ParentId is null or -1. For example, a category with
            // ParentId -1 in market 3 becomes a root of market 3.
            item.ltCategory = dicCategory.Where(o => o.MarketId == item.Id && (o.ParentId == null || o.ParentId == -1)).ToList(); //一級
            foreach (var cate in item.ltCategory)//二級
            {
                // Children are matched by ParentId alone. Only two levels are built, so categories
                // nested deeper are not attached to any list.
                cate.ltChild = dicCategory.Where(o => o.ParentId == cate.Id).ToList();
            }
            // A market with no matching rows gets an empty list, never null.
            item.ltFreightType = dicFreightType.Where(o => o.MarketId == item.Id).ToList();
        }
        return ltModel;
    }
}
