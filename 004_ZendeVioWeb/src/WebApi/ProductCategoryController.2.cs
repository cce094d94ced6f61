/*
 * Serves active, non-deleted product categories to API clients. GetList loads them all in one
 * query and nests them into a two-level tree, and GetOne fetches a single category by id. Both
 * fill output DTOs from entities through ConvertHelper.Reflection.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Data;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Enums;
using ZendeVio.Web.Models.ProductCategory.Output;

namespace ZendeVio.Web.WebApi;

public class ProductCategoryController : BaseApiController
{
    private readonly IRepository<ProductCategory> _categoryRepo;
    public ProductCategoryController(IRepository<ProductCategory> categoryRepo)
    {
        _categoryRepo = categoryRepo;
    }

    #region Method:Get
    [HttpGet]
    public async Task<dynamic> GetList()
    {
        // Loads the whole active set once, sorted by Sort and then Id, so both roots and children
        // keep that order when grouped in memory.
        var ltAll = await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).OrderBy(r => r.Sort).ThenBy(r => r.Id).ToListAsync();
        var ltResult = new List<ListItem>();
        // Roots are categories whose ParentId is null or -1. Categories deeper than one level, or
        // whose parent is inactive, are not attached anywhere.
        foreach (var o in ltAll.Where(o => o.ParentId == null || o.ParentId == -1))
        {
            var dto = new ListItem();
            ConvertHelper.Reflection(dto, o);
            dto.List = new List<ListItem>();
            foreach (var oChild in ltAll.Where(c => c.ParentId == o.Id))
            {
                var dtoChild = new ListItem();
                ConvertHelper.Reflection(dtoChild, oChild);
                dto.List.Add(dtoChild);
            }
            ltResult.Add(dto);
        }

        return ltResult;
    }

    [HttpGet]
    public async Task<Item?> GetOne(long id)
    {
        // A deleted or inactive category is treated the same as a missing id.
        var o = await _categoryRepo.ReadOnly().FirstOrDefaultAsync(x => x.Id == id && x.DeleteDatetime == null && x.Status == 1);
        if (o == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.IsNotFound);
        }
        var dto = new Item();
        ConvertHelper.Reflection(dto, o);
        return dto;
    }
    #endregion


}
