/*
 * Manages which members belong to a group. Each member/group pair is stored as a MemberGroup link
 * row, and a removed link is soft-deleted through DeleteDatetime. GetList returns the active
 * member ids of one group. Update switches one pair on or off and reuses any existing row, so each
 * pair has at most one row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.MemberGroup.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Enums.Auth;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// The class-level filter makes both actions require the Code.群組管理 permission.
    /// </summary>
    [AdminAuthorizeFilter(Code.群組管理)]
    public class MemberGroupController : BaseApiController
    {
        private readonly IRepository<MemberGroup>  _memberGroupRepo;

        public MemberGroupController(
            IRepository<MemberGroup>  memberGroupRepo)
        {
            _memberGroupRepo   = memberGroupRepo;
        }
        
        [HttpGet]
        public async Task<object> GetList([FromQuery]long groupId)
        {
            // Only links with a null DeleteDatetime are returned, as MemberId values ordered by
            // link Id.
            var list     = await _memberGroupRepo.ReadOnly()
                                .Where(r => r.DeleteDatetime == null && r.GroupId == groupId)
                                .OrderBy(r => r.Id)
                                .Select(r => r.MemberId)
                                .ToListAsync();

            return list;
        }

        [HttpPost]
        public async Task<IActionResult> Update([FromBody]Update patchBody)
        {
            // The lookup also matches soft-deleted rows, so re-adding a member revives the old
            // link instead of inserting another one.
            var memGroup = _memberGroupRepo.Where(r => r.MemberId == patchBody.MemberId && r.GroupId == patchBody.GroupId);
            MemberGroup? entity = null;
            if (memGroup.Count() > 0)
                entity = memGroup.First();
            
            // When checked, a missing row is added, a soft-deleted row is restored by clearing
            // DeleteDatetime, and an active row is left as is. When unchecked, only an active row
            // is soft-deleted. Repeating a request has no further effect.
            if (patchBody.IsChecked)
            {
                if (entity is null)
                {
                    entity = new MemberGroup
                    {
                        MemberId  = patchBody.MemberId,
                        GroupId   = patchBody.GroupId
                    };
                    await _memberGroupRepo.AddAsync(entity, _admin.Id);
                }
                else
                {
                    if (entity.DeleteDatetime is not null)
                    {
                        entity.DeleteDatetime = null;
                        await _memberGroupRepo.UpdateByModelAsync(entity, _admin.Id);
                    }
                }
            }
            else if (entity is not null && entity.DeleteDatetime is null)
                await _memberGroupRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }

    }
}
