/*
 * Serves admin endpoints for per-market freight rates, grouped by route type and area. GetList
 * reads the live route types, the market's live rate rows and the default rate rows. For each type
 * it returns the market's rows, or the defaults with Id -1 when the market has none for that type.
 * Update takes such rows back and matches each one to a live market row, first by a positive Id
 * and otherwise by market, type and area. Matched rows get the new freightage and are saved
 * together; unmatched rows are added.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.MarketFreight;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi;

[AdminAuthorizeFilter(Code.輔具_運費管理)]
public class MarketFreightController : BaseApiController
{
    /// <summary>
    /// MarketFreight rows are per-market rates, and Freight rows are the defaults shown when a
    /// market has no rows for a type.
    /// </summary>
    private readonly IRepository<MarketFreight> _marketFreightRepo;
    private readonly IRepository<FreightType> _freightTypeRepo;
    private readonly IRepository<Freight> _freightRepo;

    public MarketFreightController(
        IRepository<MarketFreight> marketFreightRepo,
        IRepository<FreightType> freightTypeRepo,
        IRepository<Freight> freightRepo)
    {
        _marketFreightRepo = marketFreightRepo;
        _freightTypeRepo = freightTypeRepo;
        _freightRepo = freightRepo;
    }

    /// <summary>
    /// 市場縮法檔
    /// </summary>
    /// <param name="marketId">市場Id</param>
    [HttpGet]
    public async Task<object> GetList([FromQuery] long marketId)
    {
        //所有路線類型
        var entities = await _freightTypeRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null)
            .OrderBy(r => r.Id)
            .ToListAsync();

        //市場所有縮法
        var marketFreights = await _marketFreightRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null && r.MarketId == marketId)
            .Select(r => new FreightObj()
            {
                Id = r.Id,
                MarketId = r.MarketId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage
            })
            .ToListAsync();

        //預設市場縮法類型
        var tempFreights = await _freightRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null)
            .Select(r => new FreightObj()
            {
                Id = -1,
                MarketId = marketId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage
            })
            .ToListAsync();

        var lts = new List<ListItem>();

        foreach (var entity in entities)
        {
            ListItem lt = new();
            ConvertHelper.Reflection(lt, entity);

            //目前是否有設定此縮法類型
            var freights = marketFreights.Where(o => o.TypeId == entity.Id);

            //如果沒有，要用預設的, 如果兩者都沒有留空
            if (freights == null || freights.Count() == 0)
            {
                // The fallback applies per type, so defaults are never merged into a type the
                // market already has rows for: if the market has only type 3 area 1, and the
                // defaults hold type 3 areas 1 and 2, only area 1 is returned.
                freights = tempFreights.Where(o => o.TypeId == entity.Id);
            }

            // Every default row has Id -1, so within an area they keep their query order.
            lt.Freights = freights.OrderBy(o => o.AreaId).ThenBy(o => o.Id).ToList();
            lts.Add(lt);
        }

        return lts;
    }

    /// <summary>
    /// 編輯縮法歷程檔
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> Update([FromBody] List<FreightObj> patchBody)
    {
        var ltUpdates = new List<MarketFreight>();

        foreach (var item in patchBody)
        {
            //是否有創過
            var entity = await _marketFreightRepo
                .FirstOrDefaultAsync(r => r.DeleteDatetime == null
                    && ((item.Id > 0 && r.Id == item.Id)
                        || (item.Id <= 0 && r.MarketId == item.MarketId && r.TypeId == item.TypeId && r.AreaId == item.AreaId)));

            //如果從未設定過
            if (entity == null)
            {
                // Rows sent with Id -1 (the defaults shown by GetList) or zero that have no live
                // row for the same market, type and area, or an Id with no live match, are added
                // as new market rows.
                entity = await _marketFreightRepo.AddAsync(
                    new MarketFreight()
                    {
                        MarketId = item.MarketId,
                        TypeId = item.TypeId,
                        AreaId = item.AreaId,
                        Freightage = item.Freightage
                    }
                    , _admin.Id);
            }
            else
            {
                //已經設定過
                entity.Freightage = item.Freightage;
                // New rows are written by AddAsync inside the loop, while changed rows are only
                // collected here and written in one call after the loop.
                ltUpdates.Add(entity);
            }
        }

        // An empty patch body still reaches this call, with an empty list.
        await _marketFreightRepo.UpdateRangeAsync(ltUpdates, _admin.Id);
        return Ok();
    }
}
