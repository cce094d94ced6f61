/*
 * Generic Entity Framework Core repository for entities that carry audit fields: creator, modifier
 * and create, modify and delete times. Each write method stamps those fields with DateTime.Now and
 * a caller-supplied user id, then commits through SaveChangeAsync. Deletes come in a soft form,
 * which sets DeleteDatetime, and a hard form, which removes rows. UpdateByModelAsync loads a row
 * by the model's Id and copies the model's matching properties onto it by reflection.
 */
using System.Linq.Expressions;
using System.Reflection;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace ZendeVio.Infrastructure.Data.Repositories;

public class EFRepository<T> : IRepository<T>
    where T : class, IBaseEntity
{
    /// <summary>
    /// One context is shared by all methods, so SaveChangeAsync commits every pending change the
    /// context tracks, not only changes to T.
    /// </summary>
    protected readonly DBContext _dbContext;

    public EFRepository(DBContext dbcontext)
    {
        _dbContext = dbcontext;
    }

    public async Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> expression)
    {
        return await _dbContext.Set<T>().FirstOrDefaultAsync(expression);
    }

    /// <summary>
    /// The results are tracked, so edits made to them are written by any later SaveChangeAsync.
    /// </summary>
    public IQueryable<T> GetAll()
    {
        return _dbContext.Set<T>();
    }

    public IQueryable<T> ReadOnly()
    {
        // These entities are untracked, so edits to them persist only through methods that attach
        // them, such as UpdateRangeAsync.
        return _dbContext.Set<T>().AsNoTracking();
    }

    public async Task<T?> GetByKeyAsync<TKey>(TKey key)
    {
        // A null key returns null without a query; FindAsync looks in already tracked entities
        // before the database.
        return key == null ? null : await _dbContext.Set<T>().FindAsync(key);
    }

    public Task<T?> SingleOrDefaultAsync(Expression<Func<T, bool>> expression)
    {
        // This throws when more than one row matches, unlike FirstOrDefaultAsync.
        return _dbContext.Set<T>().SingleOrDefaultAsync(expression);
    }

    public IQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        return _dbContext.Set<T>().Where(expression);
    }

    public async Task<T> AddAsync(T entity, long creatorId)
    {
        entity.CreateDatetime = DateTime.Now;
        entity.CreatorId = creatorId;

        _dbContext.Set<T>().Add(entity);
        await SaveChangeAsync();
        return entity;
    }

    public async Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities, long creatorId)
    {
        foreach (var entity in entities)
        {
            entity.CreateDatetime = DateTime.Now;
            entity.CreatorId = creatorId;
        }

        _dbContext.Set<T>().AddRange(entities);
        await SaveChangeAsync();
        return entities;
    }

    public async Task<T?> UpdateAsync(T entity, long modifierId)
    {
        // No Update call is made here, so the new values reach the database only if the context
        // already tracks this entity.
        if (entity != null)
        {
            entity.ModifyDatetime = DateTime.Now;
            entity.ModifierId = modifierId;
            await SaveChangeAsync();
        }

        return entity;
    }

    public async Task<IEnumerable<T>> UpdateRangeAsync(IEnumerable<T> entities, long modifierId)
    {
        foreach (var entity in entities)
        {
            entity.ModifyDatetime = DateTime.Now;
            entity.ModifierId = modifierId;
        }

        // UpdateRange attaches each entity and marks all of its properties modified, so the whole
        // row is written.
        _dbContext.Set<T>().UpdateRange(entities);
        await SaveChangeAsync();
        return entities;
    }

    public async Task<T?> UpdateByModelAsync<T1>(T1 model, long modifierId)
    {
        // The model must expose a property named Id whose value unboxes to long; for example, a
        // model with Id 5 loads row 5.
        var id = (long)model!.GetType().GetProperty("Id")!.GetValue(model, null)!;
        var target = await GetByKeyAsync(id);

        if (target != null)
        {
            // write value of ammunition into target
            var targetEntry = _dbContext.Entry(target);
            DBReflectionForUpdate(target, model, targetEntry, modifierId);

            await SaveChangeAsync();
        }

        return target;
    }

    public async Task DeleteRangeAsync(IEnumerable<T> entities)
    {
        // This removes the rows outright, unlike the MarkDelete methods.
        _dbContext.Set<T>().RemoveRange(entities);
        await SaveChangeAsync();
    }

    /// <summary>
    /// Soft delete: the row stays and only DeleteDatetime and ModifierId change. An unknown id
    /// throws NotFound.
    /// </summary>
    public async Task MarkDeleteByIdAsync(long id, long modifierId)
    {
        var target = await GetByKeyAsync(id) ??
                     throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        target.DeleteDatetime = DateTime.Now;
        target.ModifierId = modifierId;
        await SaveChangeAsync();
    }

    public async Task MarkDeleteAsync(T entity, long modifierId)
    {
        // As in UpdateAsync, the change persists only if the entity is tracked.
        entity.DeleteDatetime = DateTime.Now;
        entity.ModifierId = modifierId;
        await SaveChangeAsync();
    }

    public async Task<IEnumerable<T>> MarkDeleteRangeAsync(IEnumerable<T> entities, long modifierId)
    {
        foreach (var entity in entities)
        {
            entity.DeleteDatetime = DateTime.Now;
            entity.ModifierId = modifierId;
        }

        _dbContext.Set<T>().UpdateRange(entities);

        await SaveChangeAsync();
        return entities;
    }

    public async Task SaveChangeAsync()
    {
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Copies each model property onto the same-named target property and flags it modified on the
    /// entry; model properties the target lacks are skipped.
    /// </summary>
    private static void DBReflectionForUpdate<T0, T1>(T0 target, T1 ammunition, EntityEntry entry, long modifierId)
        where T0 : IBaseEntity

    {
        var ammunitionProperties = ammunition!.GetType().GetProperties();

        foreach (var p in ammunitionProperties)
        {
            var value = p.GetValue(ammunition);
            var targetProperty = target.GetType().GetProperty(p.Name);

            if (targetProperty == null)
                continue;
            // A null value is copied only onto a target that is a reference type or Nullable<T>,
            // which clears that column.
            if (IsNullable(targetProperty) == false && value == null)
                continue;

            if (targetProperty.Name == "Id")
                continue;

            // A bool maps by target type: true becomes "Y" on a string target and 1 on an int
            // target, while false becomes "N" or 0.
            if (p.PropertyType.ToString() == typeof(bool).ToString())
            {
                if (targetProperty.PropertyType.ToString() == typeof(string).ToString())
                {
                    targetProperty.SetValue(target, "N");

                    if ((bool)value!)
                        targetProperty.SetValue(target, "Y");
                }
                else if (targetProperty.PropertyType.ToString() == typeof(int).ToString())
                {
                    targetProperty.SetValue(target, 0);

                    if ((bool)value!)
                        targetProperty.SetValue(target, 1);
                }
                else if (targetProperty.PropertyType == typeof(bool) || targetProperty.PropertyType == typeof(bool?))
                {
                    targetProperty.SetValue(target, value);
                }
            }
            else
                targetProperty.SetValue(target, value);

            // Each copied property is flagged modified, so it is written even when the new value
            // equals the stored one. A bool copied onto a target that is neither string, int nor
            // bool sets nothing but is still flagged.
            entry.Property(targetProperty.Name).IsModified = true;
        }


        // The audit fields are stamped after the loop, so they override any same-named values
        // copied from the model.
        target.ModifyDatetime = DateTime.Now;
        entry.Property("ModifyDatetime").IsModified = true;

        target.ModifierId = modifierId;
        entry.Property("ModifierId").IsModified = true;
    }

    /// <summary>
    /// This returns true for reference types and Nullable&lt;T&gt;: string and int? give true,
    /// while int gives false.
    /// </summary>
    public static bool IsNullable(PropertyInfo property)
    {
        return !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
    }
}
