/*
 * Lists and edits the per-area freight charges of one freight type for admins holding the 輔具_運費管理
 * code, which the class-level filter applies to both actions. GetList maps live rows
 * (DeleteDatetime null) to ListItem, and Update takes a batch mixing new and existing rows and
 * finishes with one SaveChangeAsync call.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.Freight.Input;
using static ZendeVio.Admin.Models.Freight.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Freight = ZendeVio.Core.Entities.Freight;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 運費管理
/// </summary>
[AdminAuthorizeFilter(Code.輔具_運費管理)]
public class FreightController : BaseApiController {
    private readonly IRepository<Freight> _freightRepo;

    public FreightController(IRepository<Freight> freightRepo) {
        _freightRepo = freightRepo;
    }

    /// <summary>
    /// 取得運費列表
    /// </summary>
    [HttpGet]
    public async Task<object> GetList([FromQuery] long typeId) {
        // Rows are sorted by AreaId, then Id; an unknown typeId yields an empty list.
        var entities = await _freightRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.TypeId == typeId)
            .OrderBy(r => r.AreaId).ThenBy(r => r.Id)
            .ToListAsync();

        var result = new List<ListItem>();
        foreach (var entity in entities) {
            var item = new ListItem();
            ConvertHelper.Reflection(item, entity);
            result.Add(item);
        }

        return result;
    }
    
    /// <summary>
    /// 更新運費
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] List<Models.Freight.Input.Update> patchBody) {
        foreach (var item in patchBody) {
            // Each item is matched by Id among live rows only, so a missing or soft-deleted Id
            // leads to an insert carrying the item's TypeId, AreaId and Freightage.
            var entity = await _freightRepo.FirstOrDefaultAsync(r => r.Id == item.Id && r.DeleteDatetime == null);
            if (entity == null) {
                entity = await _freightRepo.AddAsync(new Freight() {
                    TypeId = item.TypeId,
                    AreaId = item.AreaId,
                    Freightage = item.Freightage
                }, _admin.Id);
            }
            else {
                // For an existing row only Freightage changes; a TypeId or AreaId sent for it is
                // ignored.
                entity.Freightage = item.Freightage;
            }
        }

        // Runs once after the loop, even when the list is empty.
        await _freightRepo.SaveChangeAsync();
        
        return Ok();
    }
}
