/*
 * Looks up members that are not soft-deleted through a read-only repository query, and derives a
 * name or market id from them. Both lookups go through GetMemberById, so they share its deletion
 * filter.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Helpers;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using Member = ZendeVio.Core.Entities.Member;

namespace ZendeVio.Admin.Services
{
    public class AdminService: IAdminService
    {
        private readonly IRepository<Member> _memberRepo;
        public AdminService(IRepository<Member> memberRepo)
        {
            _memberRepo = memberRepo;
        }

        public async Task<Member?> GetMemberById(long? memberId)
        {
            // A row with DeleteDatetime set counts as deleted and is skipped, so the result is
            // null when no live member matches.
            var member = await _memberRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == memberId && r.DeleteDatetime == null); 
            return member;
        }
        public async Task<string> GetMemberName(long? memberId)
        {
            Member? member = await GetMemberById(memberId);
            if (member != null)
            {
                return member.Name;
            }
            // Missing or deleted members yield an empty string, not null.
            return "";
        }

        public async Task<long> CheckAndGetMemberMarketId(long memberId)
        {
            Member? query = await GetMemberById(memberId);
            if (query == null)
            {
                // Unknown or deleted members are refused as NotAuth (401) rather than not found.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }
            // -1 marks a member without a positive MarketId: MarketId 0 returns -1, while 7
            // returns 7.
            long marketId = -1;
            if (query.MarketId > 0)
            {
                marketId = query.MarketId;
            }
            return marketId;
        }


    }
}
