/*
 * Reads and toggles which auth codes a group holds, behind the 權限管理 code on each action. A grant
 * is one GroupAuth row per GroupId and AuthId. Update adds, revives or soft-deletes that row
 * instead of removing it, so repeated toggles reuse the same row.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.GroupAuth.Input;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

/// <summary>
/// 群組權限管理
/// </summary>
public class GroupAuthController : BaseApiController {
    private readonly IRepository<GroupAuth> _groupAuthRepo;

    public GroupAuthController(IRepository<GroupAuth> groupAuthRepo) {
        _groupAuthRepo = groupAuthRepo;
    }

    /// <summary>
    /// 取得群組權限列表
    /// </summary>
    [AdminAuthorizeFilter(Code.權限管理)]
    [HttpGet]
    public async Task<object> GetList([FromQuery] long groupId) {
        // Returns only the AuthId values of live rows, in Id order.
        var result = await _groupAuthRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.GroupId == groupId)
            .OrderBy(r => r.Id)
            .Select(r => r.AuthId)
            .ToListAsync();

        return result;
    }

    /// <summary>
    /// 更新群組權限
    /// </summary>
    [AdminAuthorizeFilter(Code.權限管理)]
    [HttpPost]
    public async Task<IActionResult> Update([FromBody] Update patchBody) {
        // No DeleteDatetime filter here, so a soft-deleted grant is found and revived instead of a
        // second row being added.
        var entityQuery = _groupAuthRepo.Where(r => r.GroupId == patchBody.GroupId && r.AuthId == patchBody.AuthId);

        GroupAuth? entity = null;

        // Count and First run as two queries; if several rows match, First takes one of them.
        if (entityQuery.Count() > 0)
            entity = entityQuery.First();

        // Checking a grant that is already live, or unchecking one that is absent or already
        // deleted, changes nothing and still returns Ok.
        if (patchBody.IsChecked) {
            if (entity == null) {
                entity = new GroupAuth() {
                    GroupId = (long)patchBody.GroupId,
                    AuthId = patchBody.AuthId
                };
                
                await _groupAuthRepo.AddAsync(entity, _admin.Id);
            }
            else if (entity.DeleteDatetime is not null) {
                entity.DeleteDatetime = null;
                await _groupAuthRepo.UpdateByModelAsync(entity, _admin.Id);
            }
        }
        else {
            if (entity != null && entity.DeleteDatetime is null) {
                Velvevio.Debug.AppendLog($"entity: {entity.Id}", true);
                await _groupAuthRepo.MarkDeleteAsync(entity, _admin.Id);
            }
        }

        return Ok();
    }
}
