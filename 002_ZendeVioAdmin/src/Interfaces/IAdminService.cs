/*
 * Declares member lookups by id: the member entity, its name and its market id.
 */
using ZendeVio.Core.Entities;

namespace ZendeVio.Admin.Interfaces
{
    public interface IAdminService
    {
        Task<Member> GetMemberById(long? memberId);
        Task<string> GetMemberName(long? memberId);
        Task<long> CheckAndGetMemberMarketId(long memberId);
    }
}
