/*
 * Serves admin endpoints that keep a product ranking list, whose entries each point to a product
 * main record by MainId and carry their own Sort value. Listing joins live ranking rows with live
 * products, while create, update and delete locate ranking rows by MainId among rows whose
 * DeleteDatetime is null.
 */
#region

using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ProductMain.Output;
using static ZendeVio.Admin.Models.ProductRanking.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace ZendeVio.Admin.WebApi;

[AdminAuthorizeFilter(Code.輔具_排行榜管理)]
public class ProductRankingController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<ProductMain> _productMainRepo;
    private readonly IRepository<ProductRanking> _productRankingRepo;
    public ProductRankingController(
        IAdminService adminService,
        IRepository<ProductMain> productMainRepo,
        IRepository<ProductRanking> productRankingRepo)
    {
        _adminService = adminService;
        _productMainRepo = productMainRepo;
        _productRankingRepo = productRankingRepo;
    }

    [HttpGet]
    public async Task<object> GetList()
    {
        // Loaded into memory first so its MainIds can filter the product query and its Sort values
        // can be matched per product below.
        List<ProductRanking> ltRankingAll = _productRankingRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null).ToList();

        List<ProductMain> ltMain =
            await _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltRankingAll.Select(r => r.MainId).Contains(r.Id))
                .OrderBy(r => r.Sort).ThenByDescending(r => r.Id).ToListAsync();

        List<ListItem> lt = new();
        foreach (ProductMain entity in ltMain)
        {
            ListItem by = new();
            by.Reflection(entity);

            // Every product here matched some ranking MainId, so a ranking row is found; if
            // several live rows share a MainId, the first one's Sort is used.
            ProductRanking ranking = ltRankingAll.FirstOrDefault(r => r.MainId == entity.Id);
            by.Sort = ranking.Sort;

            lt.Add(by);
        }

        // LINQ OrderBy is stable, so equal ranking Sort values keep the product order of Sort
        // ascending, then Id descending.
        return lt.OrderBy(o => o.Sort);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        // Only live rows count, so a product whose ranking row was deleted can be added again.
        if (await _productRankingRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.MainId == postBody.MainId))
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PropertyNoRepeat);
        }

        ProductRanking by = new()
        {
            MainId = postBody.MainId,
            Sort = postBody.Sort
        };

        await _productRankingRepo.AddAsync(by, _admin.Id);

        return Ok();
    }

    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        // Patch bodies identify the row by product MainId, not by the ranking row's own id.
        ProductRanking entity =
            await _productRankingRepo.FirstOrDefaultAsync(r => r.MainId == patchBody.MainId && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        entity.Sort = patchBody.Sort;

        await _productRankingRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        // The id query parameter is matched against MainId, so callers pass the product main id.
        ProductRanking entity =
            await _productRankingRepo.FirstOrDefaultAsync(r => r.MainId == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        await _productRankingRepo.MarkDeleteAsync(entity, _admin.Id);

        return Ok();
    }
}
