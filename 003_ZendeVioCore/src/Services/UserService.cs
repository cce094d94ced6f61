/*
 * Reads users through read-only repository queries that always skip soft-deleted rows, those with
 * a DeleteDatetime set. Single-user lookups throw CustomException when no row matches. GetUser
 * copies the entity into Models.User and, for store-linked types, adds store data from
 * IStoreService. GetStoreUser builds a deferred id query that callers compose further.
 * CreateStoreChangeLog records a user's move between stores.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Store.Output;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static ZendeVio.Core.Enums.User;
using User = ZendeVio.Core.Entities.User;
using Store = ZendeVio.Core.Entities.Store;
using UserStoreChangeLog = ZendeVio.Core.Entities.UserStoreChangeLog;

namespace ZendeVio.Core.Services;

public class UserService : IUserService
{
    private readonly IRepository<User> _userRepo;
    private readonly IRepository<Store> _storeRepo;
    private readonly IRepository<UserStoreChangeLog> _changeRepo;

    private readonly IStoreService _storeService;

    public UserService(
        IRepository<User> userRepo,
        IRepository<Store> storeRepo,
        IRepository<UserStoreChangeLog> changeRepo,
        IStoreService storeService)
    {
        _userRepo = userRepo;
        _storeRepo = storeRepo;
        _changeRepo = changeRepo;
        _storeService = storeService;
    }

    public async Task<User> GetOne(long? id)
    {
        // A soft-deleted user matches nothing here, so it raises NotExistUser the same as an id
        // that never existed.
        User data = await _userRepo.ReadOnly().Where(r => r.Id == id && r.DeleteDatetime == null).FirstOrDefaultAsync();

        if (data == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistUser);
        }

        return data;
    }

    public async Task<Models.User> GetUser(long? id)
    {
        User entity = await _userRepo.ReadOnly().Where(r => r.Id == id && r.DeleteDatetime == null).FirstOrDefaultAsync();

        if (entity == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistUser);
        }

        Models.User data = new Models.User();

        ConvertHelper.Reflection(data, entity);

        // 預設值
        data.StoreId = -1;
        data.MarketId = -1;

        // Only 通路 users with a positive StoreId trigger the store lookup. The two COD flags are
        // true only when the stored value equals exactly 1.
        if (entity.StoreId > 0 && data.enType == Enums.User.Type.通路)
        {
            GetOne store =  await _storeService.GetStore(entity.StoreId);
            data.isCodConsumableFee = (store.Is_CodConsumableFee == 1);
            data.isCodFreight = (store.Is_CodFreight == 1);

            data.StoreId = entity.StoreId;
            data.MarketId = store.MarketId;
        }
        else if (data.enType == Enums.User.Type.通路轉介)
        {
            // 通路轉介 users get their StoreId copied as-is, even when it is 0, but no store is read.
            // So MarketId stays -1 and the COD flags keep their copied values.
            data.StoreId = entity.StoreId;
        }
        return data;
    }

    public async Task<User> GetOneByUsername(string username)
    {
        // SingleOrDefaultAsync throws if two non-deleted users share the username. A missing user
        // raises NotFound rather than the NotExistUser used by GetOne.
        User dd = await _userRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Username == username).SingleOrDefaultAsync();

        if (dd == null)
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
        }

        return dd;
    }

    /// <summary>
    /// Returns null, not an empty query, when neither marketId nor storeId is positive, so callers
    /// must check for null. 直客 users are always left out.
    /// </summary>
    public IQueryable<long> GetStoreUser(long marketId, long storeId)
    {
        IQueryable<long> q = null;
        // When both ids are positive, a user must match both filters. Example: marketId 3 and
        // storeId 0 select every non-直客 user whose StoreId belongs to a live store in market 3.
        // The query is not executed here.
        if (marketId > 0 || storeId > 0)
        {
            q = _userRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Type != (short)Enums.User.Type.直客 && (
                    (marketId <= 0 || (marketId > 0 && _storeRepo.ReadOnly().Where(s => s.DeleteDatetime == null && s.MarketId == marketId).Select(s => s.Id).Contains(r.StoreId))) &&
                    (storeId <= 0 || (storeId > 0 && r.StoreId == storeId))
                ))
                .Select(r => r.Id);
        }
        return q;
    }

    public async Task<List<User>> GetList(List<long> ltUserIds)
    {
        // An empty id list yields an empty result, and ids of deleted or unknown users are simply
        // absent.
        List<User> data = await _userRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltUserIds.Contains(r.Id)).ToListAsync();

        return data;
    }

    public async Task<List<Models.User>> GetUserStoreList(List<long> ltUserIds)
    {
        // This is an inner join, so users whose StoreId has no live store are dropped. Only the
        // listed fields are filled, and StoreName comes from the store's ShortName.
        List<Models.User> data = await _userRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltUserIds.Contains(r.Id)).Join(
            _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
            user => user.StoreId,
            store => store.Id,
            (_user, _store) => new Models.User
            {
                Id = _user.Id,
                StoreId = _user.StoreId,
                StoreName = _store.ShortName,
                Username = _user.Username,
                Name = _user.Name,
                Phone = _user.Phone,
                Mobile = _user.Mobile,
                Type = _user.Type
            }).ToListAsync();
        return data;
    }



    public async Task CreateStoreChangeLog(Models.UserStoreChangeLog.Input.Create postBody, long creatorId = -1)
    {
        UserStoreChangeLog inputEntity = new UserStoreChangeLog
        {
            EN_Type = (int)postBody.enType,
            UserId = postBody.UserId,
            LastStoreId = postBody.LastStoreId,
            FinalStoreId = postBody.FinalStoreId,
            Memo = postBody.Memo
        };

        // creatorId defaults to -1 when the caller gives no creator, and it is passed unchanged to
        // AddAsync.
        await _changeRepo.AddAsync(inputEntity, creatorId);
    }
}
