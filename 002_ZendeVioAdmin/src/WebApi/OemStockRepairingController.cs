/*
 * Manages repair records that belong to one OEM stock item through StockId. There is no
 * class-level permission, so each action carries its own AdminAuthorizeFilter. Create and Update
 * copy request fields with Reflection and save them with the admin's Id, with no uniqueness check
 * and no log entry. Delete goes through MarkDeleteAsync, and every query skips rows that have a
 * DeleteDatetime. GetList and GetTotalCost both filter on a single stockId: the first returns the
 * paged repair history and the second returns the summed Cost.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.StockRepairing.Input;
using static ZendeVio.Admin.Models.StockRepairing.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

public class OemStockRepairingController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IRepository<OemStockRepairing> _stockRepairingRepo;

    public OemStockRepairingController(
        IAdminService adminService,
        IRepository<OemStockRepairing> stockRepairingRepo
    )
    {
        _adminService = adminService;
        _stockRepairingRepo = stockRepairingRepo;
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理, Code.代工_庫存管理, Code.代工_庫存管理, Code.代工_庫存管理)]
    [HttpGet]
    public async Task<object> GetList(
        [FromQuery] int currentPage,
        [FromQuery] int pageSize,
        [FromQuery] long stockId
    )
    {
        // Repairs are listed newest first. Id breaks ties between repairs on the same date, so
        // rows keep a fixed order from one page to the next.
        var query = _stockRepairingRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.StockId == stockId)
            .OrderByDescending(r => r.RepaireDate).ThenByDescending(r => r.Id);

        // The count runs on the filtered query before Skip and Take, so total covers every live
        // repair of the stock and not just the current page.
        int total = query.Count();

        // Pages start at 1. For example, currentPage 3 with pageSize 10 skips 20 rows and returns
        // rows 21 to 30.
        var list = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

        var itemList = new List<ListItem>();
        foreach (var stock in list)
        {
            var item = new ListItem();
            item.Reflection(stock);
            itemList.Add(item);
        }

        // GetPageList wraps the page items together with total, currentPage and pageSize.
        return itemList.GetPageList(total, currentPage, pageSize);
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理)]
    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        var entity = await _stockRepairingRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var dto = entity.Reflection<OemStockRepairing, Item>();
        dto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        dto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
        return dto;
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理)]
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        var entity = new OemStockRepairing();
        entity.Reflection(postBody);
        await _stockRepairingRepo.AddAsync(entity, _admin.Id);

        return Ok();
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理)]
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        // The lookup uses the tracked repository rather than ReadOnly, because the loaded entity
        // is changed and then saved.
        var entity = await _stockRepairingRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);

        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        entity.Reflection(patchBody);

        await _stockRepairingRepo.UpdateAsync(entity, _admin.Id);

        return Ok();
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理)]
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity = await _stockRepairingRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        await _stockRepairingRepo.MarkDeleteAsync(entity, _admin.Id);

        return Ok();
    }

    [AdminAuthorizeFilter(Code.代工_庫存管理)]
    [HttpGet]
    public async Task<object> GetTotalCost([FromQuery] long stockId)
    {
        // The sum is computed by the database over the stock's live repair rows, so the rows are
        // never loaded into memory.
        var total = await _stockRepairingRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StockId == stockId).SumAsync(r => r.Cost);

        return total;
    }
}
