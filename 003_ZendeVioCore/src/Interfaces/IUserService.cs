/*
 * Reads users singly, by username or by id list, and logs store changes for a user.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface IUserService
    {
        /// <summary>
        /// Returns the entity, while GetUser returns the Models.User form; both take a nullable id.
        /// </summary>
        System.Threading.Tasks.Task<Entities.User> GetOne(long? id);
        Task<Models.User> GetUser(long? id);
        System.Threading.Tasks.Task<Entities.User> GetOneByUsername(string username);
        /// <summary>
        /// Returns IQueryable&lt;long&gt;, matching IStoreService.GetStoreIds in taking a market id
        /// and a store id.
        /// </summary>
        IQueryable<long> GetStoreUser(long marketId, long storeId);
        Task<List<Entities.User>> GetList(List<long> ltUserIds);
        Task<List<Models.User>> GetUserStoreList(List<long> ltUserIds);
        /// <summary>
        /// creatorId defaults to -1 when the caller supplies none.
        /// </summary>
        Task CreateStoreChangeLog(Models.UserStoreChangeLog.Input.Create postBody, long creatorId = -1);
    }
}
