/*
 * Handles cookie sign-in and sign-out for admin members, and answers read-only questions about who
 * holds which permission code. Login checks the credentials and the member's market, then merges
 * the member's direct auth ids with those of their groups into role claims named after Code
 * values. IsAuth and the filter on each action later read those roles from HttpContext.User, so
 * the names must stay in step with Code. The listing actions join member, group, market and auth
 * rows in memory and skip soft-deleted rows everywhere.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.Auth.Input;
using static ZendeVio.Admin.Models.GroupMain.Output;
using static ZendeVio.Admin.Models.Universal.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System.Security.Claims;
using Market = ZendeVio.Core.Entities.Market;
using Member = ZendeVio.Core.Entities.Member;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.WebApi
{
    public class AuthController : BaseApiController
    {
        /// <summary>
        /// Each repository serves one table: direct grants (MemberAuth), group membership
        /// (MemberGroup), and grants given to a group (GroupAuth). Soft deletion is shown by a
        /// non-null DeleteDatetime, which every query here filters on.
        /// </summary>
        private readonly IRepository<Member> _memberRepo;
        private readonly IRepository<MemberAuth> _memberAuthRepo;
        private readonly IRepository<MemberGroup> _memberGroupRepo;
        private readonly IRepository<GroupMain> _groupRepo;
        private readonly IRepository<GroupAuth> _groupAuthRepo;
        private readonly IRepository<Market> _marketRepo;
        private readonly IRepository<Store> _storeRepo;
        private readonly ISysConfigService _sysConfigService;

        public AuthController(
            IRepository<Member> memberRepo,
            IRepository<MemberAuth> memberAuthRepo,
            IRepository<MemberGroup> memberGroupRepo,
            IRepository<GroupMain> groupRepo,
            IRepository<GroupAuth> groupAuthRepo,
            IRepository<Market> marketRepo,
            IRepository<Store> storeRepo,
            ISysConfigService sysConfigService
        )
        {
            _memberRepo = memberRepo;
            _memberAuthRepo = memberAuthRepo;
            _memberGroupRepo = memberGroupRepo;
            _groupRepo = groupRepo;
            _groupAuthRepo = groupAuthRepo;
            _marketRepo = marketRepo;
            _storeRepo = storeRepo;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// Returns false when there is no user, and always true for NotLogin. Otherwise the 系統管理員
        /// role passes every check, and any other code passes only if a role claim with its enum
        /// name was issued at Login.
        /// </summary>
        private bool IsAuth(Code auth)
        {
            if (HttpContext?.User == null) return false;
            return auth == Code.NotLogin ?
                true :
                HttpContext.User.IsInRole(Code.系統管理員.ToString()) || HttpContext.User.IsInRole(auth.ToString()!);
        }

        [HttpPost]
        [AdminAuthorizeFilter(Code.NotLogin)]
        public async Task<object> Login([FromBody] Login postBody)
        {
            Debug.AppendLog("===== Admin.WebApi.AuthController.Login =====");
            Debug.AppendLog(JsonHelper.ToJson(new { postBody.Username }));

            // A blank or whitespace-only username or password fails here, with the same LoginFail
            // status as every later failure.
            if (postBody.Username == null || postBody.Password == null || postBody.Username.Trim().Length == 0 || postBody.Password.Trim().Length == 0)
            {
                Debug.AppendLog("AuthController Login(), Username is required.");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LoginFail);
            }

            // Matching ignores case and surrounding spaces in the username, and only active
            // (Status 1), non-deleted members can log in.
            var member = await _memberRepo.FirstOrDefaultAsync(r => r.Username.ToLower() == postBody.Username.Trim().ToLower()
                                                                 && r.DeleteDatetime == null
                                                                 && r.Status == 1);
            if (member == null)
            {
                Debug.AppendLog("AuthController Login(), Not Exists. " + postBody.Username);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LoginFail);
            }
            // The stored hash must be SHA-256 of the salt followed by the trimmed, lowercased
            // password. For example, " Abc1" and "abc1" give the same hash.
            if (member.Hash != CryptographicHelper.GetSHA256Hash(member.Salt + postBody.Password.ToLower().Trim()))
            {
                Debug.AppendLog("AuthController Login(), Password not match.");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LoginFail);
            }
            // A MarketId of 0 skips this check. Otherwise the market must exist, be undeleted and
            // have Status 1, or login fails.
            if (member.MarketId > 0)
            {
                var marketEntity = await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == member.MarketId && r.Status == 1);
                if (marketEntity == null)
                {
                    Debug.AppendLog("AuthController Login(), market is stop. marketId: " + member.MarketId);
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LoginFail);
                }
            }
            // The login time and count are saved before the claims are built, so they are already
            // stored even if sign-in later throws.
            member.LastLoginDate = DateTime.Now;
            member.LoginCount += 1;
            await _memberRepo.SaveChangeAsync();

            // Auth ids become role names through the Code enum. An id with no matching member
            // gives its number as the name, which no IsInRole check on a named code will match.
            var ltMemberAuth = await _memberAuthRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MemberId == member.Id).Select(r => r.AuthId).ToListAsync();
            var authCodes = ltMemberAuth.Select(x => ((Code)x).ToString());
            var groups = await _memberGroupRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MemberId == member.Id).Select(r => r.GroupId).ToListAsync();
            var ltGroupAuth = await _groupAuthRepo.ReadOnly().Where(r => r.DeleteDatetime == null && groups.Contains(r.GroupId)).Select(r => r.AuthId).ToListAsync();
            var authCodesGroup = ltGroupAuth.Select(r => ((Code)r).ToString());

            // Sid holds the member id for later requests, and every logged-in user also gets the
            // NotLogin role.
            var claims = new List<Claim>()
            {
                new Claim(ClaimTypes.Sid, member.Id.ToString()),
                new Claim(ClaimTypes.Role, Code.NotLogin.ToString())
            };

            foreach (var auth in authCodes)
            {
                claims.Add(new Claim(ClaimTypes.Role, auth));
            }

            // 權限群組
            if (authCodesGroup.Any())
            {
                foreach (var auth in authCodesGroup)
                {
                    // Codes already granted directly are not added again. A code shared by two of
                    // the member's groups is still added twice, which does not change IsInRole.
                    if (!authCodes.Contains(auth))
                    {
                        claims.Add(new Claim(ClaimTypes.Role, auth));
                    }
                }
            }

            // 登入
            var userIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            // Default AuthenticationProperties leave IsPersistent false, so the cookie is not
            // marked persistent.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(userIdentity), new AuthenticationProperties());

            return Ok();
        }

        [AdminAuthorizeFilter(Code.Login)]
        [HttpPost]
        public async Task<object> Logout()
        {
            // Clears only the cookie scheme used by Login.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Ok();
        }

        /// <summary>
        /// 取得我
        /// </summary>
        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public async Task<object> Me()
        {
            // _admin comes from BaseApiController. Unlike Login, Status is not checked here, only
            // soft deletion.
            if (_admin != null && _admin.Id > 0)
            {
                var entity = await _memberRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == _admin.Id && r.DeleteDatetime == null) ??
                             throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);


                // marketName stays empty when the member has no market (MarketId 0) or the market
                // row is deleted or missing.
                var marketName = "";
                if (entity.MarketId > 0)
                {
                    var marketEntity = await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Id == entity.MarketId);
                    if (marketEntity != null) marketName = marketEntity.Name;
                }

                return new
                {
                    id = entity.Id,
                    name = entity.Name,
                    marketId = entity.MarketId,
                    marketName,
                    isSystemManager = await _sysConfigService.IsSystemManager(entity.Username)
                };
            }
            else throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        /// <summary>
        /// 取得權限會員列表
        /// </summary>
        /// <param name="code">權限代碼</param>
        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> GetAuthMemberList([FromQuery] int code)
        {
            // Only direct MemberAuth grants count here. Members who get the code only through a
            // group are not listed.
            var ltMemberIds = await _memberAuthRepo.ReadOnly()
                .Where(x => x.AuthId == code && x.DeleteDatetime == null)
                .Select(x => x.MemberId).ToListAsync();
            // Id 1 is always left out, matching the MemberId > 1 filter in GetAuthCodeCount.
            // Results are sorted newest id first.
            var entities = await _memberRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Id > 1 && ltMemberIds.Contains(r.Id)).OrderByDescending(r => r.Id)
                .ToListAsync();
            // All markets are loaded once and matched in memory, rather than queried once per
            // member.
            var markets = await _marketRepo.ReadOnly().ToListAsync();
            var stores = await _storeRepo.ReadOnly().ToListAsync();
            var adminAccounts = await _sysConfigService.GetAdminAccounts();
            var ltResult = new List<Models.Universal.Output.Member>();
            foreach (var entity in entities)
            {
                var o = new Models.Universal.Output.Member();
                // IsAdminAccount and MarketName are set after Reflection fills o, so these two
                // values win over anything it copied.
                ConvertHelper.Reflection(o, entity);
                o.IsAdminAccount = adminAccounts.Contains(entity.Username);
                // Inside this lambda o is the market, not the output row.
                var market = markets.FirstOrDefault(o => o.Id == entity.MarketId);
                if (market != null) o.MarketName = market.Name;
                ltResult.Add(o);
            }
            return ltResult;
        }

        /// <summary>
        /// 取得權限會群組列表
        /// </summary>
        /// <param name="code">權限代碼</param>
        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> GetAuthGroupList([FromQuery] int code)
        {
            // Lists groups that hold the code through a live GroupAuth row, newest group id first.
            var ltGroupIds = await _groupAuthRepo.ReadOnly()
                .Where(x => x.AuthId == code && x.DeleteDatetime == null)
                .Select(x => x.GroupId).ToListAsync();
            var entities = await _groupRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && ltGroupIds.Contains(r.Id)).OrderByDescending(r => r.Id)
                .ToListAsync();
            // Every live membership row is loaded once. MemberCount counts a group's rows without
            // checking the member's own deletion or the Id 1 exclusion used in member lists.
            var ltMemberGroup = await _memberGroupRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            var ltResult = new List<ListItem>();
            foreach (var entity in entities)
            {
                var o = new ListItem();
                ConvertHelper.Reflection(o, entity);
                o.MemberCount = ltMemberGroup.Where(o => o.GroupId == entity.Id).Count();
                ltResult.Add(o);
            }
            return ltResult;
        }

        /// <summary>
        /// 取得群組會員列表
        /// </summary>
        /// <param name="id">群組編號</param>
        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> GetGroupMemberList([FromQuery] int id)
        {
            // Same output shape as GetAuthMemberList, but the member ids come from the group's
            // MemberGroup rows instead of from direct grants.
            var ltMemberIds = await _memberGroupRepo.ReadOnly()
                .Where(r => r.GroupId == id && r.DeleteDatetime == null)
                .Select(r => r.MemberId).ToListAsync();
            var entities = await _memberRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Id > 1 && ltMemberIds.Contains(r.Id)).OrderByDescending(r => r.Id)
                .ToListAsync();
            var markets = await _marketRepo.ReadOnly().ToListAsync();
            var stores = await _storeRepo.ReadOnly().ToListAsync();
            var adminAccounts = await _sysConfigService.GetAdminAccounts();
            var ltResult = new List<Models.Universal.Output.Member>();
            foreach (var entity in entities)
            {
                var o = new Models.Universal.Output.Member();
                ConvertHelper.Reflection(o, entity);
                o.IsAdminAccount = adminAccounts.Contains(entity.Username);
                var market = markets.FirstOrDefault(o => o.Id == entity.MarketId);
                if (market != null) o.MarketName = market.Name;
                ltResult.Add(o);
            }
            return ltResult;
        }

        // ========================================================================
        // use fast check
        // ========================================================================

        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public async Task<bool> IsSystemManager()
        {
            // Does the same lookup as Me but returns only the system-manager flag, which the
            // service decides from the username.
            if (_admin != null && _admin.Id > 0)
            {
                var entity = await _memberRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == _admin.Id && r.DeleteDatetime == null) ??
                     throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                return await _sysConfigService.IsSystemManager(entity.Username);
            }
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        [AdminAuthorizeFilter(Code.帳號管理)]
        [HttpGet]
        public async Task<object> GetAuthCodeCount()
        {
            // Builds one entry per Code value, including codes nobody holds (counts of 0). Both
            // grant tables are loaded whole and counted in memory.
            var ltMember = await _memberAuthRepo.ReadOnly().Where(x => x.DeleteDatetime == null).ToListAsync();
            var ltGroup = await _groupAuthRepo.ReadOnly().Where(x => x.DeleteDatetime == null).ToListAsync();
            return EnumHelper<Code>.EnumToList().Select(obj => new
            {
                Name = obj.Name,
                Value = (object)obj.Value,
                CountMember = ltMember.Where(x => x.AuthId == (int)(object)obj.Value && x.MemberId > 1).Count(),
                CountGroup = ltGroup.Where(x => x.AuthId == (int)(object)obj.Value).Count(),
            });
        }

        /// <summary>
        /// 是否可修改產品
        /// </summary>
        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyProduct()
        {
            // Returns true for the 系統管理員 role or a 輔具_輔具管理 role claim issued at Login.
            return IsAuth(Code.輔具_輔具管理);
        }

        /// <summary>
        /// 是否可修改庫存維修
        /// </summary>
        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyStockRepairing()
        {
            // The same check as IsAuthModifyProduct, but for the 輔具_庫存管理 code.
            return IsAuth(Code.輔具_庫存管理);
        }
    }
}
