/*
 * Manages which auth codes a member holds. Each member/auth pair is stored as a MemberAuth link
 * row, and a removed link is soft-deleted by setting DeleteDatetime rather than erased. GetList
 * returns the member's active AuthId values. Update switches one pair on or off and reuses any
 * existing row, so each pair has at most one row over its lifetime.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.MemberAuth.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Enums.Auth;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// The class-level filter makes both actions require the Code.帳號管理 permission.
    /// </summary>
    [AdminAuthorizeFilter(Code.帳號管理)]
    public class MemberAuthController : BaseApiController
    {
        private readonly IRepository<MemberAuth>            _memberAuthRepo;

        public MemberAuthController(
            IRepository<MemberAuth>           memberAuthRepo)
        {
            _memberAuthRepo    = memberAuthRepo;
        }
        
        [HttpGet]
        public async Task<object> GetList([FromQuery]int memberId)
        {
            // Only links with a null DeleteDatetime are returned, and ordering by Id keeps the
            // list stable from call to call.
            var list     = await _memberAuthRepo.ReadOnly()
                                .Where(r => r.DeleteDatetime == null && r.MemberId == memberId)
                                .OrderBy(r => r.Id)
                                .Select(r => r.AuthId)
                                .ToListAsync();
         
            return list;
        }
        
        [HttpPost]
        public async Task<IActionResult> Update([FromBody]Update patchBody)
        {
            // The lookup does not filter on DeleteDatetime, so a soft-deleted link is found and
            // revived rather than duplicated.
            var memAuth = _memberAuthRepo.Where(r => r.MemberId == patchBody.MemberId && r.AuthId == patchBody.AuthId);
            MemberAuth? entity = null;
            if (memAuth.Count() > 0)
                entity = memAuth.First();
            
            // When checked, a missing row is added, a soft-deleted row gets its DeleteDatetime
            // cleared, and an active row is left as is. When unchecked, only an active row is
            // soft-deleted. Repeating the same request therefore changes nothing.
            if (patchBody.IsChecked)
            {
                if (entity is null)
                {
                    entity = new MemberAuth
                    {
                        MemberId  = patchBody.MemberId,
                        AuthId    = patchBody.AuthId
                    };
                    await _memberAuthRepo.AddAsync(entity, _admin.Id);
                }
                else
                {
                    if (entity.DeleteDatetime is not null)
                    {
                        entity.DeleteDatetime = null;
                        await _memberAuthRepo.UpdateByModelAsync(entity, _admin.Id);
                    }
                }
            }
            else if (entity is not null && entity.DeleteDatetime is null)
                await _memberAuthRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }

    }
}
