/*
 * Admin web API for product categories: a filtered list shaped into a two-level tree, single-item
 * lookup, create, update and delete. Every lookup skips rows whose DeleteDatetime is set. Reads go
 * through ReadOnly(), while Update and Delete first load the entity from the repository and then
 * hand it back with the current admin's Id.
 */
using System.Linq.Expressions;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ProductCategory.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 商品類別管理
/// </summary>
[AdminAuthorizeFilter(Code.輔具_分類管理)]
public class ProductCategoryController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<ProductCategory> _categoryRepo;

    public ProductCategoryController(IAdminService adminService, IRepository<ProductCategory> categoryRepo)
    {
        _adminService   = adminService;
        _categoryRepo   = categoryRepo;
    }

    /// <summary>
    /// 列表
    /// </summary>
    /// <param name="keyword">關鍵字</param>
    /// <param name="status">狀態 0:啟用 1:停用 -1:全部</param>
    /// <param name="parentId">大類別 ID</param>
    /// <returns></returns>
    [HttpGet]
    public async Task<object> GetList([FromQuery] string keyword = null, [FromQuery] int? status = null, [FromQuery] long? parentId = null)
    {
        // Null or -1 disables the status and parent filters. A positive parentId keeps that
        // category and its direct children, so parentId=5 returns row 5 plus rows whose ParentId
        // is 5. Zero or any other negative parentId matches nothing. The keyword match ignores
        // case because both sides are lowercased.
        var ltEntity = await _categoryRepo.ReadOnly()
            .Where(r =>
                r.DeleteDatetime == null &&
                (status == null || status == -1 || (int)r.Status == status) &&
                (parentId == null || parentId == -1 || (parentId > 0 && (r.ParentId == parentId || r.Id == parentId))) &&
                (keyword == null || r.Name.ToLower().Contains(keyword.ToLower()))
            )
            .OrderBy(r => r.Sort)
            .ThenBy(r => r.Id)
            .ToListAsync();

        var output = new List<Models.ProductCategory.Output.ListItem>();
        // A top-level row has a null or -1 ParentId. This sequence is deferred, so it is evaluated
        // again by Any() and by the loop.
        var ltParent = ltEntity.Where(o => o.ParentId == null || o.ParentId == -1);
        if (ltParent.Any())
        {
            // Each top-level row gets its children nested under it, keeping the Sort-then-Id
            // order. Matched children whose parent row is not in the result are left out of the
            // output.
            foreach (var entity in ltParent)
            {
                var item = new Models.ProductCategory.Output.ListItem();
                item.Reflection(entity);
                item.ltChild = new List<Models.ProductCategory.Output.ListItem>();

                var ltChild = ltEntity.Where(o => o.ParentId == entity.Id).ToList();
                foreach (var child in ltChild)
                {
                    var itemChild = new Models.ProductCategory.Output.ListItem();
                    itemChild.Reflection(child);
                    item.ltChild.Add(itemChild);
                }

                output.Add(item);
            }
        }
        else
        {
            // With no top-level rows, such as when only children match the keyword, the rows are
            // returned flat and without ltChild.
            foreach (var entity in ltEntity)
            {
                var item = new Models.ProductCategory.Output.ListItem();
                item.Reflection(entity);
                output.Add(item);
            }
        }

        return output;
    }

    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        var entity = await _categoryRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var output = entity.Reflection<ProductCategory, Models.ProductCategory.Output.Item>();
        // Creator and modifier Ids are resolved to display names through the admin service.
        output.CreatorName  = await _adminService.GetMemberName(entity.CreatorId);
        output.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
        return output;
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        // The new entity's fields are copied from the request body, and the current admin's Id
        // goes with it to the repository.
        await _categoryRepo.AddAsync(new ProductCategory().Reflection(postBody), _admin.Id);
        return Ok();
    }
    
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        var entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // Fields from the patch body are copied onto the loaded entity before it is saved.
        await _categoryRepo.UpdateAsync(entity.Reflection(patchBody), _admin.Id);
        return Ok();
    }

    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity = await _categoryRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // The row is passed to MarkDeleteAsync instead of being removed.
        await _categoryRepo.MarkDeleteAsync(entity, _admin.Id);
        return Ok();
    }
}
