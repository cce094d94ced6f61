/*
 * Admin API for member accounts: paged search, single lookup, create, edit, soft delete and a
 * self-service password change. A password is always stored as a GetRandomNumber(6) salt plus the
 * SHA-256 hash of that salt followed by the trimmed, lowercased password. Create, Update and
 * UpdatePw must build it the same way, or stored hashes stop matching. Deleting a member also
 * soft-deletes its MemberAuth and MemberGroup links, the same rows that MemberAuthController and
 * MemberGroupController toggle.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Member.Input;
using static ZendeVio.Admin.Models.Member.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using Market = ZendeVio.Core.Entities.Market;
using Member = ZendeVio.Core.Entities.Member;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.WebApi
{
    public class MemberController : BaseApiController
    {
        private readonly IAdminService        _adminService;
        private readonly IRepository<Member>  _memberRepo;
        private readonly IRepository<MemberAuth>        _memberAuthRepo;
        private readonly IRepository<MemberGroup>       _memberGroupRepo;
        private readonly IRepository<Market>            _marketRepo;
        private readonly ISysConfigService    _sysConfigService;


        public MemberController(
            IAdminService               adminService,
            IRepository<Member>         memberRepo, 
            IRepository<MemberAuth>     memberAuthRepo, 
            IRepository<MemberGroup>    memberGroupRepo, 
            IRepository<Market>         marketRepo,
            IRepository<Store>          storeRepo, 
            ISysConfigService           sysConfigService)
        {
            _adminService       = adminService;
            _memberRepo         = memberRepo;
            _memberAuthRepo     = memberAuthRepo;
            _memberGroupRepo    = memberGroupRepo;
            _marketRepo         = marketRepo;
            _sysConfigService   = sysConfigService;
        }

        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> GetList([FromQuery]int currentPage, [FromQuery]int pageSize, [FromQuery]long marketId = -1, [FromQuery]string? keyword = null, [FromQuery]int? status = null)
        {
            // All filters go into one query. A marketId of -1 means any market, and a status of
            // null or -1 means any status. A keyword matches Name, Username or Email regardless of
            // case. Soft-deleted members are always excluded, and the highest Ids come first.
            var serviceEntities = _memberRepo.ReadOnly()
                                .Where(r => r.DeleteDatetime == null
                                        && ( marketId == -1 || r.MarketId == marketId)
                                        && ( status == null || status == -1 || (int)r.Status == status) 
                                        && ( keyword == null || (r.Name.ToLower().Contains(keyword.ToLower()) 
                                                                || r.Username.ToLower().Contains(keyword.ToLower()) 
                                                                || r.Email.ToLower().Contains(keyword.ToLower())))
                                )
                                .OrderByDescending(r => r.Id);
            // total counts the whole filtered set before paging, so it reflects every match, not
            // just this page.
            var total   = serviceEntities.Count();

            // currentPage starts at 1. For example, currentPage 3 with pageSize 20 skips 40 rows
            // and returns rows 41 to 60.
            var entities = await serviceEntities
                                .Skip(pageSize * (currentPage - 1))
                                .Take(pageSize)
                                .ToListAsync();

            // Active markets and active auth links are each loaded once and matched in memory, so
            // the loop below runs no per-member queries.
            var markets  = await _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            var memAuth  = await _memberAuthRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            var owners   = await _sysConfigService.GetAdminAccounts();
            var items    = new List<ListItem>();
                              
            foreach (var entity in entities) 
            {
                var item        = new ListItem();
                    ConvertHelper.Reflection(item, entity);
                    // AuthCount counts only this member's active auth links, the same rows
                    // MemberAuthController.GetList returns.
                    item.AuthCount = memAuth.Where(o => o.MemberId == entity.Id).Count();
                    // IsAdminAccount is true when the member's username appears in the
                    // GetAdminAccounts list.
                    item.IsAdminAccount = owners.Contains(entity.Username);
                    
                    // A MarketId of 0 or below means no market. If the market is soft-deleted it
                    // is not in the list, so MarketName stays unset. If its Status equals
                    // Market.Status.停用, "(停用)" is appended to the name.
                    if (entity.MarketId > 0) {
                        var market  = markets.FirstOrDefault(o => o.Id == entity.MarketId);
                        if (market is not null)
                            item.MarketName = market.Name + (market.Status == (short)Core.Enums.Market.Status.停用 ? "(停用)" : "");
                    }

                items.Add(item);
            }

            return ConvertHelper.GetPageList(items, total, currentPage, pageSize);
        }

        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> Get([FromQuery]long id)
        {
            // A missing member throws NotFound before any field is mapped.
            var entity  = await _adminService.GetMemberById(id);
            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            
            // The creator and modifier ids stored on the member are turned into names through
            // GetMemberName.
            var item    = ConvertHelper.Reflection<Member, Item>(entity);
                item.CreatorName  = await _adminService.GetMemberName(entity.CreatorId);
                item.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            
            var owners  = await _sysConfigService.GetAdminAccounts();
                item.IsAdminAccount = owners.Contains(entity.Username);
            
            // Unlike GetList, no "(停用)" suffix is added here. A soft-deleted market leaves
            // MarketName unset.
            if (entity.MarketId > 0) {
                var market  = await _marketRepo.ReadOnly()
                                    .FirstOrDefaultAsync(r => r.DeleteDatetime == null
                                                && r.Id == entity.MarketId);
                if (market is not null)
                    item.MarketName = market.Name;
            }

            return item;
        }
        
        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody]Create postBody)
        {
            Velvevio.Debug.AppendLog("===== Admin.WebApi.MemberController.Create =====");
            Velvevio.Debug.AppendLog($"Username: {postBody.Username}");
            // A missing or whitespace-only username or password is rejected before any database
            // work.
            if (postBody.Username is null || postBody.Password is null || postBody.Username.Trim().Length == 0 || postBody.Password.Trim().Length == 0) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }

            // The complexity check sees the same trimmed, lowercased text that is later hashed.
            if (! WU.VerifyComplexity(postBody.Password.ToLower().Trim()))
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordFail);

            // Uniqueness is checked only against non-deleted members, using the trimmed username.
            // Deleted members carry a timestamp prefix from Delete, so they would not match
            // anyway.
            var isAccountExists = await _memberRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.Username == postBody.Username.Trim());
            if (isAccountExists) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameRepeat);
            }

            var entity = new Member();
            // Reflection copies the request fields onto the new Member. Salt and Hash are set
            // afterwards, so they come only from the password.
            entity = ConvertHelper.Reflection(entity, postBody);
            entity.Salt = CryptographicHelper.GetRandomNumber(6);
            entity.Hash = CryptographicHelper.GetSHA256Hash(entity.Salt + postBody.Password.ToLower().Trim());

            await _memberRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }
        
        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody]Update patchBody)
        {
            Velvevio.Debug.AppendLog("===== Admin.WebApi.MemberController.Update =====");
            Velvevio.Debug.AppendLog($"Id: {patchBody.Id}");
            // Soft-deleted members cannot be edited and throw NotFound, the same as unknown ids.
            var entity  = await _memberRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Request fields are copied first. Password2 is optional: null or blank keeps the
            // current Salt and Hash, while any other value is checked and rehashed with a fresh
            // salt, as in Create.
            entity = ConvertHelper.Reflection(entity, patchBody);
            if (patchBody.Password2 is not null && patchBody.Password2.Trim().Length > 0) {
                if (! WU.VerifyComplexity(patchBody.Password2.ToLower().Trim()))
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordFail);

                entity.Salt = CryptographicHelper.GetRandomNumber(6);
                entity.Hash = CryptographicHelper.GetSHA256Hash(entity.Salt + patchBody.Password2.ToLower().Trim());
            }

            await _memberRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery]long id)
        {
            // Once the member is found, its username gets a local-time prefix in the form
            // yyyyMMddHHmmss followed by "$". For example, alice becomes that timestamp followed
            // by $alice, which frees the original name for a new account.
            var entity  = await _memberRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            
            // set to unable union check
            entity.Username = DateTime.Now.ToString("yyyyMMddHHmmss") + "$" + entity.Username;

            // remove member links to auth
            var links = await _memberAuthRepo.Where(r => r.DeleteDatetime == null && r.MemberId == entity.Id).ToListAsync();
            // Auth links and then group links are soft-deleted before the member itself. The
            // renamed entity is only handed to the repository in the final MarkDeleteAsync call.
            await _memberAuthRepo.MarkDeleteRangeAsync(links, _admin.Id);

            // remove member links to group
            var group_links = await _memberGroupRepo.Where(r => r.DeleteDatetime == null && r.MemberId == entity.Id).ToListAsync();
            await _memberGroupRepo.MarkDeleteRangeAsync(group_links, _admin.Id);
            
            await _memberRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }

        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpPatch]
        public async Task<IActionResult> UpdatePw([FromBody]UpdatePw patchBody)
        {
            Velvevio.Debug.AppendLog("===== Admin.WebApi.MemberController.UpdatePw =====");
            Velvevio.Debug.AppendLog($"Id: {_admin.Id}");
            // The account is always the caller's own, taken from _admin.Id. No member id is read
            // from the request body.
            var entity  = await _memberRepo.FirstOrDefaultAsync(r => r.Id == _admin.Id && r.DeleteDatetime == null);
            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // The original password is normalized and hashed with the stored salt exactly as at
            // creation. Any mismatch throws PasswordError before the new password is looked at.
            var pw = CryptographicHelper.GetSHA256Hash(entity.Salt + patchBody.originalPW.ToLower().Trim());
            if (pw != entity.Hash)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordError);

            // newPW and confirmPW are compared raw, before trimming or lowercasing. So "Abc1 " and
            // "abc1" fail here even though they would produce the same hash.
            if (patchBody.newPW != patchBody.confirmPW)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordNotMatch);

            if (! WU.VerifyComplexity(patchBody.newPW.ToLower().Trim()))
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PasswordFail);

            // Every change replaces the salt as well as the hash.
            entity.Salt = CryptographicHelper.GetRandomNumber(6);
            entity.Hash = CryptographicHelper.GetSHA256Hash(entity.Salt + patchBody.newPW.ToLower().Trim());

            await _memberRepo.UpdateByModelAsync(entity, _admin.Id);

            return Ok();

        }

    }
}
