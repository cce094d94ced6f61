/*
 * Admin web API for product categories: it lists them grouped by market with children nested under
 * top-level rows, returns one category with its creator and modifier names, creates one, patches
 * one, and marks one deleted. Every action sits behind the category-management admin filter. Reads
 * go through ReadOnly queries. Update and delete first load the record through
 * FirstOrDefaultAsync, then pass it with the current admin's Id to the repository. Rows whose
 * DeleteDatetime is set are treated as absent everywhere.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemProductCategory.Input;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Admin.Models.OemProductCategory.Output;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// OemProductCategory
/// </summary>
[AdminAuthorizeFilter(Auth.Code.代工_分類管理)]
public class OemProductCategoryController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<OemProductCategory> _categoryRepo;

    public OemProductCategoryController(IAdminService adminService, IRepository<OemProductCategory> categoryRepo)
    {
        _adminService = adminService;
        _categoryRepo = categoryRepo;
    }

    /// <summary>
    /// 列表
    /// </summary>
    [HttpGet]
    public async Task<object> GetList([FromQuery] long marketId, [FromQuery] string? keyword = null, [FromQuery] int? status = null, [FromQuery] long? parentId = null)
    {
        // A marketId of -1 asks for the admin's own market. If CheckAndGetMemberMarketId also
        // returns -1, the query below applies no market filter.
        if (marketId == -1)
        {
            marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
        }

        var query = _categoryRepo.ReadOnly();

        // For status and parentId, null or -1 means no filter. A positive parentId keeps that
        // category and its direct children. Any other parentId, such as 0, matches nothing. The
        // keyword match is a case-insensitive substring test on Name.
        var ltCates = await query.Where(r =>
                r.DeleteDatetime == null &&
                (marketId == -1 || r.MarketId == marketId) &&
                (status == null || status == -1 || (int)r.Status == status) &&
                (parentId == null || parentId == -1 || (parentId > 0 && (r.ParentId == parentId || r.Id == parentId))) &&
                (keyword == null || r.Name.ToLower().Contains(keyword.ToLower()))
            ).OrderBy(r => r.Sort).ThenBy(r => r.Id)
            .ToListAsync();

        var result = new List<MarketItem>();
        var ltMarkets = ltCates.GroupBy(o => o.MarketId).Select(g => new { id = g.Key, list = g.ToList() }).ToList();
        foreach (var market in ltMarkets)
        {
            var marketLtItem = new List<ListItem>();
            // Top-level rows are those with ParentId null or -1. For example, with parentId=5
            // where category 5 is itself a child, no top-level row is found, so the else branch
            // lists category 5 and its children flat.
            var topCate = market.list.Where(o => o.MarketId == market.id && (o.ParentId == null || o.ParentId == -1)).ToList();
            if (topCate.Any())
            {
                foreach (var entity in topCate)
                {
                    var obj = ConvertHelper.Reflection<OemProductCategory, ListItem>(entity);
                    // Only one level is nested here, so grandchildren never show up under any
                    // top-level row. Rows whose parent was filtered out are also dropped from the
                    // result.
                    obj.ltChild = market.list.Where(o => o.ParentId == entity.Id)
                        .Select(cateObj => ConvertHelper.Reflection<OemProductCategory, ListItem>(cateObj)).ToList();
                    marketLtItem.Add(obj);
                }
            }
            else
            {
                // This flat list keeps the Sort-then-Id order from the query.
                marketLtItem.AddRange(market.list.Select(cateObj => ConvertHelper.Reflection<OemProductCategory, ListItem>(cateObj)).ToList());
            }


            result.Add(new MarketItem
            {
                Id = market.id,
                List = marketLtItem
            });
        }

        return result;
    }

    /// <summary>
    /// 详细
    /// </summary>
    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        var entity = await _categoryRepo.ReadOnly()
            .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            // A soft-deleted row gives the same NotFound as an unknown id.
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        var output = ConvertHelper.Reflection<OemProductCategory, Item>(entity);
        // Each name is looked up with its own call.
        output.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        output.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
        return output;
    }

    /// <summary>
    /// 创建
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        var entity = new OemProductCategory();
        ConvertHelper.Reflection(entity, postBody);
        await _categoryRepo.AddAsync(entity, _admin.Id);
        return Ok();
    }

    /// <summary>
    /// 编辑
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        var entity =
            await _categoryRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        // The patch fields are copied onto the loaded entity before UpdateAsync saves it with the
        // admin's Id.
        ConvertHelper.Reflection(entity, patchBody);
        await _categoryRepo.UpdateAsync(entity, _admin.Id);
        return Ok();
    }

    /// <summary>
    /// 删除
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity =
            await _categoryRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        // NotFound is thrown above before this point, so repeating a delete fails instead of
        // marking the row again.
        await _categoryRepo.MarkDeleteAsync(entity, _admin.Id);
        return Ok();
    }
}
