/*
 * Admin web API for a product ranking list, where each ranking row ties one product (MainId) to a
 * sort value. GetList loads the live ranking rows and fetches the live products they point to. It
 * then returns those products ordered by their ranking sort. Create, Update and Delete look up
 * rankings by product id, not by ranking row id, and pass _admin.Id to the repository.
 */
using System.Linq.Expressions;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Misc;
using ZendeVio.Admin.Models.ProductMain;
using ZendeVio.Admin.Models.ProductRanking;
using ZendeVio.Admin.Models.ProductRanking.Input;
using ZendeVio.Core.Authorization;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Interfaces.DS;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DateTime = System.DateTime;
using ProductRankingInput = ZendeVio.Admin.Models.ProductRanking.Input;
using ProductMainOutput = ZendeVio.Admin.Models.ProductMain.Output;

namespace ZendeVio.Admin.WebApi;

[AdminAuthorizeFilter(Code.C056)]
public class ProductRankingController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<ProductMain> _productMainRepo;
    private readonly IRepository<ProductRanking> _productRankingRepo;

    public ProductRankingController(
        IAdminService adminService, IRepository<ProductMain> productMainRepo, IRepository<ProductRanking> productRankingRepo
    )
    {
        _adminService = adminService;
        _productMainRepo = productMainRepo;
        _productRankingRepo = productRankingRepo;
    }
    
    [HttpGet]
    public async Task<object> GetList()
    {
        // The ranking rows are loaded into memory so their MainIds can serve as the Contains list
        // in the product query below.
        var ltRankingAll = _productRankingRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null)
            .ToList();
        // This database order survives only as a tie-breaker. The final OrderBy on the ranking
        // sort is stable, so equal ranking sorts keep product Sort, then descending Id.
        var products = await _productMainRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && ltRankingAll.Select(r => r.MainId).Contains(r.Id))
            .OrderBy(r => r.Sort)
            .ThenByDescending(r => r.Id)
            .ToListAsync();

        var retList = new List<ProductMainOutput.ListItem>();
        foreach (ProductMain entity in products)
        {
            ProductMainOutput.ListItem t = new();
            ConvertHelper.Reflection(t, entity);
            // Each product here was selected through a live ranking MainId, so a match is
            // expected. If several live rows share one MainId, the first one's Sort is used.
            ProductRanking rank = ltRankingAll.FirstOrDefault(r => r.MainId == entity.Id);
            t.Sort = rank.Sort;
            retList.Add(t);
        }

        // Example: products A (Sort 5) and B (Sort 2) both ranked 1 come out as B, then A.
        return retList.OrderBy(o => o.Sort);
    }
    
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] ProductRankingInput.Create postBody)
    {
        // This check keeps at most one live ranking per product; a second Create for it fails with
        // C849.
        bool existed = await _productRankingRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null &&
                        r.MainId == postBody.MainId
            ).AnyAsync();
        if (existed)
        {
            throw new CustomException<ApiStatus>(ApiStatus.C849);
        }

        var entity = new ProductRanking
        {
            MainId = postBody.MainId,
            Sort = postBody.Sort
        };
        
        await _productRankingRepo.AddAsync(entity, _admin.Id);
        
        return Ok();
    }
    
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] ProductRankingInput.Update patchBody)
    {
        ProductRanking? entity = await _productRankingRepo.FirstOrDefaultAsync(
            r => r.MainId == patchBody.MainId && r.DeleteDatetime == null);
        if (entity is null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.C404);
        }

        entity.Sort = patchBody.Sort;
        
        await _productRankingRepo.UpdateAsync(entity, _admin.Id);
        
        return Ok();
    }

    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        // The id is the product's MainId.
        ProductRanking? entity = await _productRankingRepo.FirstOrDefaultAsync(r => r.MainId == id && r.DeleteDatetime == null);
        if (entity is null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.C404);
        }
        
        // Deletion is soft, so the product can be ranked again by Create later.
        await _productRankingRepo.MarkDeleteAsync(entity, _admin.Id);
        
        return Ok();
    }
}
