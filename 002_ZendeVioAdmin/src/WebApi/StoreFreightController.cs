/*
 * Serves an admin's per-store freight rates: a read endpoint that fills gaps with market-level and
 * then global default rates, and a patch endpoint that saves edited rates as store-specific rows.
 * The read builds three in-memory rate lists and picks one per freight type. The patch looks each
 * row up, edits it or inserts it, and then saves every edited row in one batch.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.StoreFreight;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Freight = ZendeVio.Core.Entities.Freight;
using FreightType = ZendeVio.Core.Entities.FreightType;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.WebApi;

[AdminAuthorizeFilter(Auth.Code.輔具_運費管理)]
public class StoreFreightController : BaseApiController
{
    private readonly IRepository<Store> _storeRepo;
    private readonly IRepository<StoreFreight> _storeFreightRepo;
    private readonly IRepository<FreightType> _freightTypeRepo;
    private readonly IRepository<Freight> _freightRepo;
    private readonly IRepository<MarketFreight> _marketFreightRepo;

    public StoreFreightController(IRepository<Store> storeRepo, IRepository<StoreFreight> storeFreightRepo, IRepository<FreightType> freightTypeRepo, IRepository<Freight> freightRepo, IRepository<MarketFreight> marketFreightRepo)
    {
        _storeRepo = storeRepo;
        _storeFreightRepo = storeFreightRepo;
        _freightTypeRepo = freightTypeRepo;
        _freightRepo = freightRepo;
        _marketFreightRepo = marketFreightRepo;
    }

    [HttpGet]
    public async Task<object> GetList([FromQuery] long storeId)
    {
        // Soft-deleted stores are treated like missing ones, so both end in NotFound before any
        // rate query runs.
        Store? store = await _storeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == storeId && r.DeleteDatetime == null);
        if (store == null)
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

        List<FreightObj> storeFreights = await _storeFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == store.Id)
            .Select(r => new FreightObj()
            {
                Id = r.Id,
                StoreId = r.StoreId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage,
            }).ToListAsync();

        // Default rates get Id -1 and the requested store's id, so a client can save them back as
        // that store's own rows.
        List<FreightObj> marketFreights = await _marketFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == store.MarketId)
            .Select(r => new FreightObj()
            {
                Id = -1,
                StoreId = storeId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage,
            }).ToListAsync();

        List<FreightObj> freightAll = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
            .Select(r => new FreightObj()
            {
                Id = -1,
                StoreId = storeId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage,
            }).ToListAsync();

        List<ListItem> dtos = new();
        List<FreightType> entities;

        entities = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Id).ToListAsync();

        foreach (var entity in entities)
        {
            var dto = new ListItem();
            dto.Reflection(entity);

            // The fallback is chosen per type, not per area. If the store has rates for areas 2
            // and 5 of type 1, only those two are returned, even when the market defines areas 1
            // to 5.
            var freights = storeFreights.Where(o => o.TypeId == entity.Id);
            if (freights == null || freights.Count() == 0)
            {
                freights = marketFreights.Where(o => o.TypeId == entity.Id);
                if (freights == null || freights.Count() == 0)
                {
                    freights = freightAll.Where(o => o.TypeId == entity.Id);
                }
            }

            // Within a type, rows are sorted by area. Rows with the same area are then sorted by
            // Id, so a -1 default would sort before a real row.
            dto.Freights = freights.OrderBy(o => o.AreaId).ThenBy(o => o.Id).ToList();

            dtos.Add(dto);
        }

        return dtos;
    }

    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] List<FreightObj> patchBody)
    {
        var ltUpdates = new List<StoreFreight>();
        foreach (var item in patchBody)
        {
            // A positive Id is looked up by Id; rows listed with Id -1 (the default rates) match
            // the live shop rate of the same store, type and area, and are saved as new shop rates
            // only when there is none.
            var entity = await _storeFreightRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null
                && ((item.Id > 0 && r.Id == item.Id)
                    || (item.Id <= 0 && r.StoreId == item.StoreId && r.TypeId == item.TypeId && r.AreaId == item.AreaId)));
            // A positive Id with no live row also ends here, so a new row is created from the
            // item's store, type and area.
            if (entity == null)
            {
                // New rows are added one at a time inside the loop, while edited rows wait for the
                // single batch update below.
                entity = await _storeFreightRepo.AddAsync(new StoreFreight()
                {
                    StoreId = item.StoreId,
                    TypeId = item.TypeId,
                    AreaId = item.AreaId,
                    Freightage = item.Freightage,
                }, _admin.Id);
            }
            else
            {
                entity.Freightage = item.Freightage;
                ltUpdates.Add(entity);
            }
        }

        // This runs even when nothing was edited, for example on an empty body, which only passes
        // an empty list.
        await _storeFreightRepo.UpdateRangeAsync(ltUpdates, _admin.Id);

        return Ok();
    }
}
