/*
 * Generic data-access contract for any entity implementing IBaseEntity. Reads return either
 * composable IQueryable sources or single entities. Each write also takes the id of the acting
 * user. SaveChangeAsync is a separate, argument-free member.
 */
using ZendeVio.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface IRepository<T> where T : IBaseEntity
    {
        Task<T> FirstOrDefaultAsync(Expression<Func<T, bool>> expression);
        /// <summary>
        /// GetAll and ReadOnly both return IQueryable&lt;T&gt;, so the query runs only once the
        /// caller enumerates it.
        /// </summary>
        IQueryable<T> GetAll();
        IQueryable<T> ReadOnly();
        Task<T> GetByKeyAsync<TKey>(TKey key);
        Task<T> SingleOrDefaultAsync(Expression<Func<T, bool>> expression);
        IQueryable<T> Where(Expression<Func<T, bool>> expression);
        Task<T> AddAsync(T entity, long creatorId);
        Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities, long creatorId);
        Task<T> UpdateAsync(T entity, long modifierId);
        Task<IEnumerable<T>> UpdateRangeAsync(IEnumerable<T> entities, long modifierId);
        Task<T> UpdateByModelAsync<T1>(T1 model, long modifierId);
        Task SaveChangeAsync();
        /// <summary>
        /// DeleteRangeAsync takes no user id, unlike the MarkDelete members below.
        /// </summary>
        Task DeleteRangeAsync(IEnumerable<T> entities);
        Task MarkDeleteByIdAsync(long id, long modifierId);
        Task MarkDeleteAsync(T entity, long modifierId);
        Task<IEnumerable<T>> MarkDeleteRangeAsync(IEnumerable<T> entities, long modifierId);
    }
}
