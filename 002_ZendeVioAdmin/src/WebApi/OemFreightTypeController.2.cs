/*
 * Admin endpoints for freight types, each owning a set of freight price rows keyed by area. As in
 * the area endpoints, the caller's market id from the admin service either scopes every query and
 * create to one market, or, when it is -1, leaves them unscoped. The list attaches each type's
 * live freight rows, and the detail adds the market name plus creator and modifier names. Deleting
 * a type first soft-deletes all its freight rows and then the type, so no live freight is left
 * pointing at a deleted type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.OemFreightType.Input;
using ZendeVio.Admin.Models.OemFreightType.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Helpers.Extensions;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi
{
    ///<summary>運送設定 API</summary>
    [AdminAuthorizeFilter(Core.Enums.Auth.Code.廠商管理)]
    public class OemFreightTypeController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<OemFreightType> _freightTypeRepo;
        private readonly IRepository<OemFreight> _freightRepo;
        private readonly IRepository<Market> _marketRepo;

        public OemFreightTypeController(IAdminService adminService, IRepository<OemFreightType> freightTypeRepo, IRepository<OemFreight> freightRepo, IRepository<Market> marketRepo)
        {
            _adminService = adminService;
            _freightTypeRepo = freightTypeRepo;
            _freightRepo = freightRepo;
            _marketRepo = marketRepo;
        }

        ///<summary>取得列表</summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long marketId)
        {
            // A bound member always gets their own market. An unbound caller gets the requested
            // market, or every market when -1 is requested. Example: unbound asking for 3 gives 3;
            // bound to 2 asking for 3 gives 2.
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId == (-1) || memberMarketId != (-1)) marketId = memberMarketId;

            var entities = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId)).OrderBy(r => r.MarketId).ThenBy(r => r.Id).ToListAsync();

            // All live freight rows are loaded once, for every market, and matched to types in
            // memory below. This avoids one query per type, at the cost of reading rows that
            // belong to types not in the result.
            var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();

            var result = new List<ListItem>();

            foreach (var entity in entities)
            {
                var output = new ListItem();
                output.Reflection(entity);
                // Each type's freights are picked by TypeId and ordered by area and then by id; a
                // type with no rows gets an empty list.
                output.Freights = freights.Where(o => o.TypeId == entity.Id).Select(o => new FreightObj
                {
                    Id = o.Id,
                    TypeId = o.TypeId,
                    AreaId = o.AreaId,
                    Freightage = o.Freightage
                }).OrderBy(o => o.AreaId).ThenBy(o => o.Id).ToList();
                result.Add(output);
            }

            return result;
        }

        ///<summary>取得單筆資料</summary>
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // A type from another market or a deleted type cannot be told apart from a missing id;
            // all three throw DataNotFound.
            var entity = await _freightTypeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            var result = entity.Reflection<Item>();

            // A missing market row is tolerated: MarketName keeps its default value instead of
            // raising an error.
            var market = await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == entity.MarketId);
            if (market != null)
            {
                result.MarketName = market.Name;
            }
            result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return result;
        }

        ///<summary>新增</summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            var entity = new OemFreightType();
            entity.Reflection(postBody);
            // A market-bound admin's market overwrites whatever MarketId the body carried.
            if (marketId != -1) entity.MarketId = marketId;
            await _freightTypeRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }

        ///<summary>編輯</summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // The entity is fetched through the repository directly rather than ReadOnly(), so the
            // values copied from the body can be saved by UpdateAsync.
            var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            entity.Reflection(patchBody);
            await _freightTypeRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        ///<summary>刪除</summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            var entity = await _freightTypeRepo.FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            // Child freight rows are gathered through Where on the repository (not ReadOnly) and
            // soft-deleted before the type itself. Reversing the order would not change the
            // outcome, but skipping this step would leave live freight rows under a deleted type,
            // which the freight list would still return.
            var entities = await _freightRepo.Where(r => r.DeleteDatetime == null && r.TypeId == id).ToListAsync();
            await _freightRepo.MarkDeleteRangeAsync(entities, _admin.Id);
            await _freightTypeRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }
    }
}
