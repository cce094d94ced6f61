/*
 * Serves admin endpoints for OEM stock records, all gated at class level by the 代工_庫存管理 permission
 * code. Reads use untracked ReadOnly queries. Writes load or build an entity, copy request fields
 * onto it with Reflection, and save it through the repository with the acting admin's Id. Each
 * create, update and delete is then followed by a CreateLog call on the stock service, so the log
 * records the status the row holds after the write. Every lookup skips rows that have a
 * DeleteDatetime, and Delete goes through MarkDeleteAsync.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemStock.Input;
using static ZendeVio.Admin.Models.OemStock.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

[AdminAuthorizeFilter(Code.代工_庫存管理)]
public class OemStockController : BaseApiController
{
    private readonly IAdminService _adminService;
    private readonly IOemStockService _stockService;
    private readonly IRepository<OemStock> _stockRepo;
    private readonly IRepository<OemStockLog> _stockLogRepo;
    private readonly IRepository<OemStockEventLog> _stockEventLogRepo;
    private readonly ISysConfigService _sysConfigService;

    public OemStockController(
        IAdminService adminService,
        IOemStockService stockService,
        IRepository<OemStock> stockRepo,
        IRepository<OemStockLog> stockLogRepo,
        IRepository<OemStockEventLog> stockEventLogRepo,
        ISysConfigService sysConfigService
    )
    {
        _adminService = adminService;
        _stockService = stockService;
        _stockRepo = stockRepo;
        _stockLogRepo = stockLogRepo;
        _stockEventLogRepo = stockEventLogRepo;
        _sysConfigService = sysConfigService;
    }

    [HttpPost]
    public async Task<object> GetList([FromBody] ZendeVio.Core.Models.OemStockService.Input.Query postBody)
    {
        // A MarketId of -1 means no market was chosen, and it is replaced by the one
        // CheckAndGetMemberMarketId returns for the current admin. Any other value, including 0,
        // reaches GetList unchanged.
        long marketId = postBody.MarketId;
        if (marketId == -1)
            marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

        var res = await _stockService.GetList(marketId, postBody);
        return res;
    }

    [HttpGet]
    public async Task<object> Get([FromQuery] long id)
    {
        var entity = await _stockRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // Reflection maps the entity's matching fields onto the Item DTO. The creator and modifier
        // names are then resolved one at a time from the stored Ids.
        var dto = entity.Reflection<OemStock, Item>();
        dto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        dto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
        return dto;
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody)
    {
        // A product may have only one live stock row per PropertyNo. Marked-deleted rows are
        // ignored, so a PropertyNo freed by Delete can be used again. For example, posting
        // ProductId 5 with PropertyNo A1 while a live row already has both fails with DataRepeat
        // before anything is saved.
        bool hasSameData = await _stockRepo.ReadOnly().AnyAsync(r =>
            r.DeleteDatetime == null
            && r.ProductId == postBody.ProductId
            && r.PropertyNo == postBody.PropertyNo);

        if (hasSameData)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataRepeat);

        var entity = new OemStock();
        entity.Reflection(postBody);
        var newEntity = await _stockRepo.AddAsync(entity, _admin.Id);

        // The log is built from newEntity rather than entity, so it carries the Id returned by
        // AddAsync.
        await _stockService.CreateLog(new ZendeVio.Core.Models.OemStockService.Input.Create
        {
            StockId = newEntity.Id,
            Status = newEntity.Status,
            Memo = "輔具管理-新增庫存",
        }, _admin.Id);
        return Ok();
    }

    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody)
    {
        // This is the same uniqueness rule as Create. The row being edited is excluded by Id, so
        // saving it with its own ProductId and PropertyNo does not collide with itself.
        bool hasSameData = await _stockRepo.ReadOnly().AnyAsync(r =>
            r.DeleteDatetime == null
            && r.ProductId == patchBody.ProductId
            && r.PropertyNo == patchBody.PropertyNo
            && r.Id != patchBody.Id);

        if (hasSameData)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataRepeat);

        var entity = await _stockRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        entity.Reflection(patchBody);
        await _stockRepo.UpdateAsync(entity, _admin.Id);

        var memo = "輔具管理-庫存異動";
        // For the two statuses below, the caller's Memo replaces the fixed text. The checks read
        // entity.Status after Reflection, so they see the status sent in the patch.
        if (entity.Status == (int)Core.Enums.Stock.Status.租轉售)
            memo = patchBody.Memo;
        if (entity.Status == (int)Core.Enums.Stock.Status.報廢)
            memo = patchBody.Memo;

        await _stockService.CreateLog(new ZendeVio.Core.Models.OemStockService.Input.Create
        {
            StockId = entity.Id,
            Status = entity.Status,
            Memo = memo,
        }, _admin.Id);

        // These two statuses also add an event entry with Charge 0, dated with local DateTime.Now,
        // while any other status gets only the plain log. The entry is added on every Update that
        // leaves the status at one of these values, even if the row already held it.
        if (entity.Status == (int)Core.Enums.Stock.Status.租轉售)
            await _stockEventLogRepo.AddAsync(new OemStockEventLog
            {
                StockId = entity.Id,
                EventDate = DateTime.Now,
                Charge = 0,
                EN_Type = (int)Core.Enums.Oem.Stock.EventType.已確認轉售出,
                Memo = memo,
            }, _admin.Id);

        if (entity.Status == (int)Core.Enums.Stock.Status.報廢)
            await _stockEventLogRepo.AddAsync(new OemStockEventLog
            {
                StockId = entity.Id,
                EventDate = DateTime.Now,
                Charge = 0,
                EN_Type = (int)Core.Enums.Oem.Stock.EventType.轉報廢,
                Memo = memo,
            }, _admin.Id);

        return Ok();
    }

    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id)
    {
        var entity = await _stockRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // The log is written after marking and records the status the row had when it was deleted.
        await _stockRepo.MarkDeleteAsync(entity, _admin.Id);

        await _stockService.CreateLog(new ZendeVio.Core.Models.OemStockService.Input.Create
        {
            StockId = entity.Id,
            Status = entity.Status,
            Memo = "輔具管理-庫存刪除",
        }, _admin.Id);
        return Ok();
    }
}
