/*
 * Serves an admin API for product categories: listing, fetching one, creating, patching and
 * deleting, behind an authorization filter with a category-manager code. Every lookup skips rows
 * whose DeleteDatetime is set, so those rows act as absent. Request models and entities exchange
 * property values through Reflection. Each write passes the inherited _admin's Id to the
 * repository.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.ProductCategory.Input;
using ZendeVio.Admin.Models.ProductCategory.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 商品分類管理 Api (需驗證管理者身份)
/// </summary>
[AdminAuthorizeFilter(Code.SystemSet_ProductCategoryManager)]
public class ProductCategoryController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<ProductCategory> _categoryRepo;

    public ProductCategoryController(IAdminService adminService, IRepository<ProductCategory> categoryRepo)
    {
        _adminService = adminService;
        _categoryRepo = categoryRepo;
    }

    /// <summary>
    /// 列表
    /// </summary>
    [HttpGet]
    public async Task<object> GetList(
        [FromQuery] string? keyword = null,
        [FromQuery] int? status = null,
        [FromQuery] long? parentId = null)
    {
        // A null or -1 status or parentId means no filter. A positive parentId keeps that category
        // plus its direct children, while 0 or any other negative value matches nothing. The
        // keyword is a case-insensitive substring match on Name.
        var lstEntities = await _categoryRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null)
            .Where(r => status == null || status == -1 || (int)r.Status == status)
            .Where(r => parentId == null || parentId == -1 || (parentId > 0 && (r.ParentId == parentId || r.Id == parentId)))
            .Where(r => keyword == null || r.Name.ToLower().Contains(keyword.ToLower()))
            .OrderBy(r => r.Sort)
            .ThenBy(r => r.Id)
            .ToListAsync();

        var lstItem = new List<ListItem>();
        // If the results contain a root (ParentId null or -1), a two-level tree is built and
        // non-root rows whose parent is not a root here are dropped. Otherwise the list is flat.
        // Example: parentId=5 where category 5 has ParentId 1 returns 5 and its children, with no
        // root, so the result is flat.
        if (lstEntities.Where(o => o.ParentId == null || o.ParentId == -1).Any())
        {
            foreach (var entity in lstEntities.Where(o => o.ParentId == null || o.ParentId == -1))
            {
                var item = new ListItem();
                item.Reflection(entity);

                item.ltChild = new List<ListItem>();
                // Only direct children are nested, and they keep the Sort then Id order of the
                // query.
                var lstChild = lstEntities.Where(o => o.ParentId == entity.Id).ToList();
                foreach (var child in lstChild)
                {
                    var itemChild = new ListItem();
                    itemChild.Reflection(child);
                    item.ltChild.Add(itemChild);
                }

                lstItem.Add(item);
            }
        }
        else
        {
            foreach (var entity in lstEntities)
            {
                var item = new ListItem();
                item.Reflection(entity);
                lstItem.Add(item);
            }
        }

        return lstItem;
    }

    /// <summary>
    /// 取得單一資料
    /// </summary>
    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        // A soft-deleted category is reported as NotFound, the same as a missing id.
        var entity = await _categoryRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        var item = entity.Reflection<Item>();
        // Creator and modifier names are resolved separately through the admin service.
        item.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        item.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

        return item;
    }

    /// <summary>
    /// 新增
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        var saveObj = new ProductCategory();
        saveObj.Reflection(postBody);

        // The current admin's Id is passed as the acting user.
        await _categoryRepo.AddAsync(saveObj, _admin.Id);

        return Ok();
    }

    /// <summary>
    /// 更新
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        // Unlike the reads, this query does not use ReadOnly, since the entity is modified and
        // handed to UpdateAsync.
        var entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        entity.Reflection(patchBody);

        await _categoryRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    /// <summary>
    /// 刪除
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        // Because the lookup requires DeleteDatetime to be null, an id whose row has
        // DeleteDatetime set throws NotFound.
        ProductCategory? entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        await _categoryRepo.MarkDeleteAsync(entity, _admin.Id);

        return Ok();
    }
}
