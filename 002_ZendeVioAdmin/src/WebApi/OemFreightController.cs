/*
 * Lists and bulk-upserts the freight charges that link a freight type to a freight area. The
 * caller's member market id, fetched through an IAdminService resolved from the request's
 * services, gates access. With -1 every check passes; otherwise the type, and for new rows also
 * the area, must belong to that market. The update endpoint walks the posted items, editing the
 * rows it finds and adding the ones it does not, then saves once at the end.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemFreight;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Auth.Code.代工_運費管理)]
    public class OemFreightController : BaseApiController
    {
        private readonly IRepository<OemFreight> _freightRepo;

        public OemFreightController(IRepository<OemFreight> freightRepo)
        {
            _freightRepo = freightRepo;
        }

        #region Find

        /// <summary> 列表 </summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long typeId)
        {
            var marketId = await GetMemberMarketId();
            // The market check is made on the type, not on each freight row. A type outside the
            // caller's market therefore yields NotFound even if it has freights.
            if (!await IsTypeInMarket(typeId, marketId)) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            var entities = await _freightRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null && r.TypeId == typeId)
               .OrderBy(r => r.AreaId).ThenBy(r => r.Id).ToListAsync();
            var resultItems = new List<Output.ListItem>();
            foreach (var entity in entities)
            {
                var resultItem = new Output.ListItem();
                resultItem.Reflection<Output.ListItem, OemFreight>(entity);
                resultItems.Add(resultItem);
            }
            return resultItems;
        }

        #endregion

        #region Update

        /// <summary> 修改 </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] List<Input.Update> patchBody)
        {
            var marketId = await GetMemberMarketId();
            foreach (var item in patchBody)
            {
                // The lookup is by Id only. An Id that matches no live row falls through to the
                // insert branch, which is how new charges are created.
                var entity = await _freightRepo.FirstOrDefaultAsync(r => r.Id == item.Id && r.DeleteDatetime == null);
                if (entity is null)
                {
                    // A new row needs both its type and its area in the caller's market; otherwise
                    // the whole request throws NotFound at this item.
                    if (!await IsTypeInMarket(item.TypeId, marketId) || !await IsAreaInMarket(item.AreaId, marketId))
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    entity = await _freightRepo.AddAsync(new OemFreight()
                    {
                        TypeId = item.TypeId,
                        AreaId = item.AreaId,
                        Freightage = item.Freightage
                    }, _admin.Id);
                }
                else
                {
                    // For an existing row, the stored TypeId is checked and only Freightage
                    // changes; the posted TypeId and AreaId are ignored.
                    if (!await IsTypeInMarket(entity.TypeId, marketId))
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    entity.Freightage = item.Freightage;
                }
            }
            // This call runs once, after the loop. The Freightage edits made on loaded entities
            // are not passed to any other repository call.
            await _freightRepo.SaveChangeAsync();
            return Ok();
        }

        #endregion

        private async Task<long> GetMemberMarketId()
        {
            var adminService = HttpContext.RequestServices.GetRequiredService<IAdminService>();
            return await adminService.CheckAndGetMemberMarketId(_admin.Id);
        }

        private async Task<bool> IsTypeInMarket(long typeId, long marketId)
        {
            // An unrestricted caller (-1) skips the database query entirely.
            if (marketId == -1) return true;
            var typeRepo = HttpContext.RequestServices.GetRequiredService<IRepository<OemFreightType>>();
            return await typeRepo.ReadOnly().AnyAsync(r => r.Id == typeId && r.MarketId == marketId);
        }

        private async Task<bool> IsAreaInMarket(long areaId, long marketId)
        {
            if (marketId == -1) return true;
            var areaRepo = HttpContext.RequestServices.GetRequiredService<IRepository<OemFreightArea>>();
            return await areaRepo.ReadOnly().AnyAsync(r => r.Id == areaId && r.MarketId == marketId);
        }
    }
}
