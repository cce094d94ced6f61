/*
 * Manages freight types for admins holding the 輔具_運費管理 code, which is checked on each action
 * rather than on the class. Every lookup skips soft-deleted rows, those with DeleteDatetime set.
 * GetList nests each type's live Freight rows under it, and Get adds creator and modifier names.
 * Create and Update copy request fields onto the entity through ConvertHelper.Reflection. Delete
 * soft-deletes the type together with the StoreFreight, MarketFreight and Freight rows whose
 * TypeId points to it.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.FreightType.Input;
using static ZendeVio.Admin.Models.FreightType.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Freight = ZendeVio.Core.Entities.Freight;
using FreightType = ZendeVio.Core.Entities.FreightType;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 運送方式管理
/// </summary>
public class FreightTypeController : BaseApiController {
    private readonly IAdminService _adminService;
    private readonly IRepository<FreightType> _freightTypeRepo;
    private readonly IRepository<Freight> _freightRepo;
    private readonly IRepository<MarketFreight> _marketFreightRepo;
    private readonly IRepository<StoreFreight> _storeFreightRepo;

    public FreightTypeController(IAdminService adminService,
        IRepository<FreightType> freightTypeRepo,
        IRepository<Freight> freightRepo,
        IRepository<MarketFreight> marketFreightRepo,
        IRepository<StoreFreight> storeFreightRepo) {
        _adminService = adminService;
        _freightTypeRepo = freightTypeRepo;
        _freightRepo = freightRepo;
        _marketFreightRepo = marketFreightRepo;
        _storeFreightRepo = storeFreightRepo;
    }

    /// <summary>
    /// 取得運送方式列表
    /// </summary>
    [AdminAuthorizeFilter(Code.輔具_運費管理)]
    [HttpGet]
    public async Task<object> GetList() {
        // Types come back in Id order; an empty table gives an empty list.
        var entities = await _freightTypeRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null)
            .OrderBy(r => r.Id)
            .ToListAsync();

        // All live freights are loaded in one query and grouped in memory below rather than
        // queried per type; freights whose TypeId matches no live type are never returned.
        var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
            .ToListAsync();

        var result = new List<ListItem>();
        foreach (var entity in entities) {
            var item = new ListItem();
            ConvertHelper.Reflection(item, entity);
            // Each type's freights are sorted by AreaId, then Id, as in FreightController.GetList;
            // a type with no freights gets an empty list.
            item.Freights = freights.Where(o => o.TypeId == entity.Id).Select(o => new FreightObj() {
                    Id = o.Id,
                    TypeId = o.TypeId,
                    AreaId = o.AreaId,
                    Freightage = o.Freightage
                }).OrderBy(o => o.AreaId)
                .ThenBy(o => o.Id)
                .ToList();
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// 取得運送方式資料
    /// </summary>
    [AdminAuthorizeFilter(Code.輔具_運費管理)]
    [HttpGet]
    public async Task<object> Get([FromQuery] long id) {
        var entity = await _freightTypeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        // A missing id and a soft-deleted one both end in NotFound.
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        var result = ConvertHelper.Reflection<FreightType, Item>(entity);
        // The two names are looked up one after another from the ids stored on the type.
        result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
        result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

        return result;
    }

    /// <summary>
    /// 新增運送方式資料
    /// </summary>
    [AdminAuthorizeFilter(Code.輔具_運費管理)]
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Create postBody) {
        var entity = new FreightType();
        ConvertHelper.Reflection(entity, postBody);
        
        await _freightTypeRepo.AddAsync(entity, _admin.Id);
        
        return Ok();
    }

    /// <summary>
    /// 更新運送方式資料
    /// </summary>
    [AdminAuthorizeFilter(Code.輔具_運費管理)]
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] Update patchBody) {
        var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);

        // Only a live type can be updated; anything else is NotFound.
        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        // Request fields are copied over the loaded entity before UpdateAsync writes it with
        // _admin.Id.
        ConvertHelper.Reflection(entity, patchBody);
        
        await _freightTypeRepo.UpdateAsync(entity, _admin.Id);
        
        return Ok();
    }

    /// <summary>
    /// 刪除運送方式資料
    /// </summary>
    [AdminAuthorizeFilter(Code.輔具_運費管理)]
    [HttpDelete]
    public async Task<IActionResult> Delete([FromQuery] long id) {
        var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

        if (entity == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        
        // 把有關聯的物件轉 delete
        var storeFreights = await _storeFreightRepo.Where(r => r.DeleteDatetime == null && r.TypeId == id).ToListAsync();
        // Each dependent query filters on DeleteDatetime null, so rows already deleted earlier
        // keep their first deletion stamp.
        await _storeFreightRepo.MarkDeleteRangeAsync(storeFreights, _admin.Id);

        var marketFreights = await _marketFreightRepo.Where(r => r.DeleteDatetime == null && r.TypeId == id).ToListAsync();
        await _marketFreightRepo.MarkDeleteRangeAsync(marketFreights, _admin.Id);

        var freights = await _freightRepo.Where(r => r.DeleteDatetime == null && r.TypeId == id).ToListAsync();
        await _freightRepo.MarkDeleteRangeAsync(freights, _admin.Id);

        // The type itself is marked deleted last, after the store, market and freight rows that
        // carry its TypeId.
        await _freightTypeRepo.MarkDeleteAsync(entity, _admin.Id);
        
        return Ok();
    }
}
