/*
 * Seeds one default administrator account through a GET request that is open only to holders of
 * the system-admin code. It first checks that no live member named admin exists in any letter
 * case. It then stores a new member with a random salt and a salted SHA-256 hash. Finally it links
 * that member to authority 1. The member insert must finish before the authority row is built,
 * because that row takes the new member's Id.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Member = ZendeVio.Core.Entities.Member;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// [Admin][WebApi] 建立管理員
    /// </summary>
    [AdminAuthorizeFilter([Code.系統管理員])]
    public class CreateAdminController : BaseApiController
    {
        /// <summary>
        /// 管理員
        /// </summary>
        private readonly IRepository<Member> _memberRepo;

        /// <summary>
        /// 管理員權限
        /// </summary>
        private readonly IRepository<MemberAuth> _memberAuthRepo;

        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="memberRepo"></param>
        /// <param name="memberAuthRepo"></param>
        public CreateAdminController(IRepository<Member> memberRepo,
                                     IRepository<MemberAuth> memberAuthRepo)
        {
            _memberRepo = memberRepo;
            _memberAuthRepo = memberAuthRepo;
        }

        [HttpGet]
        public async Task<IActionResult> Create()
        {
            // The name is matched case-insensitively, and rows with a DeleteDatetime are ignored,
            // so a soft-deleted admin does not block seeding again.
            bool isAdmin = await _memberRepo
                .ReadOnly()
                .AnyAsync(r => r.DeleteDatetime == null && r.Username.ToLower() == "admin");

            // A second call fails here with UsernameRepeat instead of inserting a duplicate admin.
            if (isAdmin)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.UsernameRepeat);
            }

            // The stored hash is SHA-256 of salt followed by this value lower-cased and trimmed,
            // the way login hashes the password it is given.
            string hash = "CHANGE_ME_DEFAULT_PASSWORD";

            // The salt from GetRandomNumber(6) is stored on the member and is also put in front of
            // the value that gets hashed.
            string salt = CryptographicHelper.GetRandomNumber(6);

            Member member = new Member
            {
                Username = "admin",
                Name = "預設管理員",
                Status = 1,
                Salt = salt,
                Hash = CryptographicHelper.GetSHA256Hash(salt + hash.ToLower().Trim()),
                MarketId = -1,
            };
            // The acting member id is 0 because no member exists yet. The entity returned by
            // AddAsync supplies the Id used below.
            member = await _memberRepo.AddAsync(member, 0);

            MemberAuth memberAuth = new MemberAuth
            {
                MemberId = member.Id,
                AuthId = 1,
            };
            // The new admin is passed as the actor for its own authority row.
            await _memberAuthRepo.AddAsync(memberAuth, member.Id);

            return Ok();
        }
    }
}
