/*
 * Manages freight types per market and returns each type together with its freight charges. As
 * with areas, the caller's member market id from IAdminService limits every query unless it is -1,
 * and rows with DeleteDatetime set are skipped. Listing loads types and freights in two queries
 * and joins them in memory. Deleting a type also marks all of its live freights as deleted.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemFreightType;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Market = ZendeVio.Core.Entities.Market;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Auth.Code.代工_運費管理)]
    public class OemFreightTypeController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<OemFreightType> _freightTypeRepo;
        private readonly IRepository<OemFreight> _freightRepo;
        private readonly IRepository<Market> _marketRepo;

        public OemFreightTypeController(IAdminService adminService, IRepository<OemFreightType> freightTypeRepo,
            IRepository<OemFreight> freightRepo, IRepository<Market> marketRepo)
        {
            _adminService = adminService;
            _freightTypeRepo = freightTypeRepo;
            _freightRepo = freightRepo;
            _marketRepo = marketRepo;
        }

        #region Find

        /// <summary> 列表 </summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long marketId)
        {
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // Market resolution matches the area list: a market-bound member is pinned to their
            // own market, while an unrestricted member may pick one or pass -1 for all.
            if (marketId == -1 || memberMarketId != -1) marketId = memberMarketId;
            var entities = await _freightTypeRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId))
               .OrderBy(r => r.MarketId).ThenBy(r => r.Id).ToListAsync();
            // All live freights are loaded without a market filter and matched to the returned
            // types by TypeId below. Freights of types outside the result are read but never
            // output.
            var freights = await _freightRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null).ToListAsync();
            var resultItems = new List<Output.ListItem>();
            foreach (var entity in entities)
            {
                var resultItem = new Output.ListItem();
                resultItem.Reflection<Output.ListItem, OemFreightType>(entity);
                // Each type's freights are ordered by AreaId, then Id. A type with no freights
                // gets an empty list.
                resultItem.Freights = freights
                    .Where(o => o.TypeId == entity.Id)
                    .Select(o => new Output.FreightObj()
                    {
                        Id = o.Id,
                        TypeId = o.TypeId,
                        AreaId = o.AreaId,
                        Freightage = o.Freightage
                    })
                    .OrderBy(o => o.AreaId).ThenBy(o => o.Id)
                    .ToList();
                resultItems.Add(resultItem);
            }
            return resultItems;
        }

        /// <summary> 單筆 </summary>
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var entity = await _freightTypeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            var resultItem = entity.Reflection<OemFreightType, Output.Item>();
            // The market is looked up separately from the type; if no market row matches,
            // MarketName keeps its default.
            var currentMarket = await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == entity.MarketId);
            if (currentMarket != null)
            {
                resultItem.MarketName = currentMarket.Name;
            }
            resultItem.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            resultItem.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            return resultItem;
        }

        #endregion

        #region Post

        /// <summary> 新增 </summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Input.Create postBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var entity = new OemFreightType();
            entity.Reflection(postBody);
            // A market-bound member's market id replaces the posted one, so new types always land
            // in their own market.
            if (marketId != -1) entity.MarketId = marketId;
            await _freightTypeRepo.AddAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion

        #region Update

        /// <summary> 修改 </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Input.Update patchBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // The market filter makes a type from another market look missing, which gives
            // NotFound.
            var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            // This update leaves the type's freight charges unchanged.
            entity.Reflection(patchBody);
            await _freightTypeRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion

        #region Delete

        /// <summary> 刪除 </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            // Freights are matched by TypeId alone, because the type's market was already checked
            // in the lookup above.
            var freights = await _freightRepo.Where(r => r.DeleteDatetime == null && r.TypeId == id).ToListAsync();
            // Child freights are marked before the type. When the type has no freights, an empty
            // list is passed as is.
            await _freightRepo.MarkDeleteRangeAsync(freights, _admin.Id);
            await _freightTypeRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }
        #endregion
    }
}
