/*
 * Admin web API for OEM product categories: it lists them per market as a two-level tree, reads
 * one, creates, patches and deletes. Every action works through the shared category repository.
 * Writes pass the current admin's Id to the repository. Single-category lookups skip rows whose
 * DeleteDatetime is set, so such rows are reported as NOT_FOUND.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.OemProductCategory.Input;
using ZendeVio.Admin.Models.OemProductCategory.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// Every action in this controller runs behind the admin authorization filter with this code.
/// </summary>
[AdminAuthorizeFilter(Code.SettingsCarWorld)]
public class OemProductCategoryController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<OemProductCategory> _categoryRepo;

    public OemProductCategoryController(
        IAdminService adminService,
        IRepository<OemProductCategory> categoryRepo)
    {
        _adminService = adminService;
        _categoryRepo = categoryRepo;
    }

    #region Get List

    /// <summary>
    /// 取得分類列表
    /// </summary>
    [HttpGet]
    public async Task<object> GetList(
        [FromQuery] long marketId,
        [FromQuery] string? keyword = null,
        [FromQuery] int? status = null,
        [FromQuery] long? parentId = null)
    {
        // A marketId of -1 means the market is taken from the admin's membership; if that call
        // also yields -1, the query applies no market filter.
        if (marketId == -1)
        {
            marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
        }

        // A status or parentId of null or -1 means any. A positive parentId returns that category
        // plus its direct children. Any other parentId, such as 0, matches nothing. The keyword
        // match is a case-insensitive substring test. Sort then Id sets the order that the groups
        // and child lists keep.
        var list = await _categoryRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
                && (marketId == -1 || r.MarketId == marketId)
                && (status == null || status == -1 || (int)r.Status == status)
                && (parentId == null || parentId == -1 || (parentId > 0 && (r.ParentId == parentId || r.Id == parentId)))
                && (keyword == null || r.Name.ToLower().Contains(keyword.ToLower())))
            .OrderBy(r => r.Sort).ThenBy(r => r.Id)
            .ToListAsync();

        var result = new List<MarketItem>();

        // Each distinct MarketId in the filtered rows becomes one MarketItem.
        foreach (var market in list.GroupBy(o => o.MarketId).Select(g => new { id = g.Key, list = g.ToList() }).ToList())
        {
            var cates = new List<ListItem>();
            // Roots are rows with ParentId null or -1. Example: parentId=5 where row 5 is a root
            // gives root 5 with its children nested under it.
            var parents = market.list.Where(o => o.MarketId == market.id && (o.ParentId == null || o.ParentId == -1));
            if (parents.Any())
            {
                foreach (var entity in parents)
                {
                    var cateObj = ConvertHelper.Reflection<OemProductCategory, ListItem>(entity);
                    // Only direct children are attached. A child whose parent was filtered out,
                    // for example by keyword, is dropped here whenever the market has any root.
                    cateObj.ltChild = market.list.Where(o => o.ParentId == entity.Id)
                        .Select(cateObj =>
                        {
                            var item = ConvertHelper.Reflection<OemProductCategory, ListItem>(cateObj);
                            //不繼續遞迴底下的分類
                            return item;
                        })
                        .ToList();

                    cates.Add(cateObj);
                }
            }
            else
            {
                // With no root in the market's rows the list stays flat. Example: parentId=5 where
                // row 5 has parent 3 returns row 5 and its children side by side.
                cates.AddRange(market.list.Select(cateObj => ConvertHelper.Reflection<OemProductCategory, ListItem>(cateObj)).ToList());
            }

            result.Add(new MarketItem
            {
                Id = market.id,
                List = cates,
            });
        }

        return result;
    }

    #endregion

    #region Get

    /// <summary>
    /// 取得單個分類資訊
    /// </summary>
    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        var entity = await _categoryRepo.ReadOnly()
            .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NOT_FOUND);
        }

        // The creator and modifier Ids are resolved to names with separate awaited calls.
        var result = ConvertHelper.Reflection<OemProductCategory, Models.OemProductCategory.Output.Item>(entity);
        result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

        return result;
    }

    #endregion

    #region Create

    /// <summary>
    /// 建立分類
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        var entity = new OemProductCategory();
        ConvertHelper.Reflection(entity, postBody);

        // The admin Id is passed so the repository can attribute the new row.
        await _categoryRepo.AddAsync(entity, _admin.Id);

        return Ok();
    }

    #endregion


    #region Update

    /// <summary>
    /// 更新分類
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        var entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);

        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NOT_FOUND);
        }

        // The patch body's values are copied onto the loaded entity before it is saved.
        ConvertHelper.Reflection(entity, patchBody);
        await _categoryRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    #endregion

    #region Delete

    /// <summary>
    /// 刪除分類
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NOT_FOUND);
        }

        // The row is marked rather than removed, and the lookups in this controller filter on
        // DeleteDatetime.
        await _categoryRepo.MarkDeleteAsync(entity, _admin.Id);

        return Ok();
    }

    #endregion
}
