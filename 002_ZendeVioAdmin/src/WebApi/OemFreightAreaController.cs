/*
 * Serves admin endpoints to list, read, create, update and soft-delete freight areas, each of
 * which holds a set of postal codes. Every action first asks IAdminService for the caller's member
 * market id. A value of -1 leaves the caller unrestricted, and any other value confines reads and
 * writes to that market. Postal codes travel as a List<PostCode> in requests and responses but are
 * stored on the entity as a JSON string, serialized on write and deserialized on read. Every query
 * skips rows whose DeleteDatetime is set.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemFreightArea;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PostCode = ZendeVio.Core.Models.PostCode;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Auth.Code.代工_運費管理)]
    public class OemFreightAreaController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<OemFreightArea> _freightAreaRepo;

        public OemFreightAreaController(IAdminService adminService, IRepository<OemFreightArea> freightRepo)
        {
            _adminService = adminService;
            _freightAreaRepo = freightRepo;
        }

        #region Find

        /// <summary> 列表 </summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long marketId)
        {
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // A market-bound member always gets their own market, whatever was requested. An
            // unrestricted member (-1) keeps the requested id, and -1 from them means all markets.
            // E.g. a member of market 5 asking for 7 sees market 5, while an unrestricted member
            // asking for 7 sees 7.
            if (marketId == -1 || memberMarketId != -1) marketId = memberMarketId;
            var entities = await _freightAreaRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId))
               .OrderBy(r => r.MarketId).ThenBy(r => r.Id).ToListAsync();
            var resultItems = new List<Output.ListItem>();
            foreach (var entity in entities)
            {
                var resultItem = new Output.ListItem();
                resultItem.Reflection<Output.ListItem, OemFreightArea>(entity);
                // A null ZipCodes column leaves the output's ZipCodes at its default instead of
                // being deserialized.
                if (entity.ZipCodes != null)
                {
                    resultItem.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(entity.ZipCodes);
                }
                resultItems.Add(resultItem);
            }
            return resultItems;
        }

        /// <summary> 單筆 </summary>
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var entity = await _freightAreaRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            var resultItem = entity.Reflection<OemFreightArea, Output.Item>();
            if (entity.ZipCodes != null)
            {
                resultItem.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(entity.ZipCodes);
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
            var entity = new OemFreightArea();
            entity.Reflection(postBody);
            // For a market-bound member, the market id from the body is overwritten, so they can
            // only create areas in their own market. Unrestricted members keep whatever market the
            // body names.
            if (marketId != -1) entity.MarketId = marketId;
            // ZipCodes is assigned after Reflection, so the stored value is always the JSON form
            // of the posted list.
            entity.ZipCodes = JsonHelper.ToJson(postBody.ZipCodes);
            await _freightAreaRepo.AddAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion

        #region Update

        /// <summary> 修改 </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Input.Update patchBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // Because the lookup includes the market filter, an area from another market is
            // reported as NotFound rather than edited.
            var entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            entity.Reflection(patchBody);
            // Each update replaces the whole postal-code list; it is not merged with the stored
            // one.
            entity.ZipCodes = JsonHelper.ToJson(patchBody.ZipCodes);
            await _freightAreaRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        #endregion

        #region Delete

        /// <summary> 刪除 </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null); //有軟刪除之方式
            if (entity is null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            // Only the area itself is marked; freight rows that reference it through AreaId are
            // left as they are.
            await _freightAreaRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }
        #endregion
    }
}
