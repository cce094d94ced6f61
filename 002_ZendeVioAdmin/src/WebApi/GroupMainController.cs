/*
 * Admin Web API for groups: list, read, create, update and soft-delete. Every action first passes
 * AdminAuthorizeFilter with the group-management auth code. Only rows whose DeleteDatetime is null
 * are treated as live, both for groups and for their related auth and membership rows. Writes are
 * stamped with the acting admin's Id taken from _admin, and deletes go through MarkDeleteAsync
 * instead of removing rows.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Admin.Models.GroupMain.Input;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.GroupMain.Output;

namespace ZendeVio.Admin.WebApi
{
    public class GroupMainController : BaseApiController
    {
        /// <summary>
        /// The group repository is the main store. The auth and membership repositories are used
        /// only for counting in GetList and for cascading soft-deletes in Delete.
        /// </summary>
        private readonly IAdminService            _adminService;
        private readonly IRepository<GroupMain>   _groupMainRepo;
        private readonly IRepository<GroupAuth>   _groupAuthRepo;
        private readonly IRepository<MemberGroup> _memberGroupRepo;
        public GroupMainController(IAdminService adminService, IRepository<GroupMain> groupMainRepo, IRepository<GroupAuth> groupAuthRepo, IRepository<MemberGroup> memberGroupRepo)
        {
            _adminService    = adminService;
            _groupMainRepo   = groupMainRepo;
            _groupAuthRepo   = groupAuthRepo;
            _memberGroupRepo = memberGroupRepo;
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.群組管理)]
        [HttpGet]
        public async Task<object> GetList()
        {
            // Loads all live groups ordered by name, then all live auth and membership rows in two
            // queries. The counts are then done in memory, so the query count stays fixed no
            // matter how many groups there are.
            var entities = await _groupMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Name).ToListAsync();
            var groupAuth = await _groupAuthRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            var member = await _memberGroupRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            var items = new List<ListItem>();
            foreach (var entity in entities)
            {
                var item = new ListItem();
                item.Reflection(entity);
                // A group with no matching rows gets a count of 0. For example, three live
                // GroupAuth rows with GroupId 5 give group 5 an AuthCount of 3.
                item.AuthCount = groupAuth.Where(o => o.GroupId == entity.Id).Count();
                item.MemberCount = member.Where(o => o.GroupId == entity.Id).Count();
                items.Add(item);
            }
            return items;
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.群組管理, Core.Enums.Auth.Code.群組管理)]
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var entity = await _groupMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var item = entity.Reflection<GroupMain, Item>();
            // The creator and modifier ids are resolved to display names through the admin
            // service, one call each.
            item.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            item.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            return item;
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.群組管理)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            // The name must be unique only among live groups, so a soft-deleted group does not
            // block reuse of its name.
            var any = await _groupMainRepo.ReadOnly().AnyAsync(r =>
                          r.DeleteDatetime == null &&
                          r.Name == postBody.Name
            );
            if (any)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.GroupNameRepeat);

            var entity = new GroupMain();
            entity.Reflection(postBody);
            await _groupMainRepo.AddAsync(entity, _admin.Id);
            return Ok();
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.群組管理)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // The group is fetched through the repository itself rather than ReadOnly(), and the
            // patched entity is then passed to UpdateAsync.
            var entity = await _groupMainRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            // Reflection copies the patch body's values onto the loaded entity before it is saved.
            entity.Reflection(patchBody);
            await _groupMainRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.群組管理)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            // Every live membership of the group is soft-deleted first, each stamped with the
            // acting admin.
            var memberGroup = await _memberGroupRepo.Where(r => r.DeleteDatetime == null && r.GroupId == id).ToListAsync();
            if (memberGroup != null && memberGroup.Count() > 0)
            {
                foreach (var member in memberGroup)
                {
                    await _memberGroupRepo.MarkDeleteAsync(member, _admin.Id);
                }
            }
            var entity = await _groupMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // The stored name gets a prefix of a 14-digit local timestamp and "$". For example,
            // "Sales" becomes "<yyyyMMddHHmmss>$Sales", so the deleted row keeps a name that
            // differs from any new group called "Sales".
            entity.Name = DateTime.Now.ToString("yyyyMMddHHmmss") + "$" + entity.Name;

            await _groupMainRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }
    }
}
