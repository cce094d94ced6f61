/*
 * Admin endpoints to list, read, create, edit and soft-delete freight areas, each with a list of
 * postal codes stored as one JSON string. Every action first asks the admin service for the
 * caller's market id. A value of -1 leaves queries unscoped across all markets, while any other
 * value limits reads to that market and, on create, stamps it onto the new row. Reads and lookups
 * skip rows whose DeleteDatetime is set, and Delete only sets that mark instead of removing the
 * row.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.OemFreightArea.Input;
using ZendeVio.Admin.Models.OemFreightArea.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Helpers.Extensions;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi
{
    ///<summary>運送區域 API</summary>
    [AdminAuthorizeFilter(Core.Enums.Auth.Code.廠商管理)]
    public class OemFreightAreaController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<OemFreightArea> _freightAreaRepo;

        public OemFreightAreaController(IAdminService adminService, IRepository<OemFreightArea> freightRepo)
        {
            _adminService = adminService;
            _freightAreaRepo = freightRepo;
        }

        ///<summary>取得列表</summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long marketId)
        {
            // A member bound to a market overrides the requested market. An unbound caller (-1)
            // keeps the requested one, and a request of -1 takes the caller's value. Example:
            // bound to 5 and asking for 7 gives 5; unbound and asking for 7 gives 7; unbound and
            // asking for -1 gives -1, meaning every market.
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId == (-1) || memberMarketId != (-1)) marketId = memberMarketId;

            // When marketId is -1 the market condition is always true, so rows from all markets
            // come back, ordered by market and then by id.
            var entities = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId)).OrderBy(r => r.MarketId).ThenBy(r => r.Id).ToListAsync();

            var result = new List<ListItem>();

            foreach (var entity in entities)
            {
                var output = new ListItem();
                output.Reflection(entity);
                // ZipCodes is stored as serialized JSON, so it is parsed back into a PostCode
                // list; a null column leaves the output's default value in place.
                if (entity.ZipCodes != null)
                {
                    output.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(entity.ZipCodes);
                }

                result.Add(output);
            }

            return result;
        }

        ///<summary>取得單筆資料</summary>
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // Combining id, market scope and the delete mark means a row from another market, or
            // one already deleted, gives the same DataNotFound as a missing id.
            var entity = await _freightAreaRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            var result = entity.Reflection<Item>();
            if (entity.ZipCodes != null)
            {
                result.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(entity.ZipCodes);
            }

            // Creator and modifier ids are turned into display names with two more calls to the
            // admin service.
            result.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            result.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return result;
        }

        ///<summary>新增</summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            var entity = new OemFreightArea();
            entity.Reflection(postBody);
            // For a market-bound admin, the MarketId copied from the body is overwritten, so such
            // a caller can only create areas in their own market.
            if (marketId != -1) entity.MarketId = marketId;
            entity.ZipCodes = JsonHelper.ToJson(postBody.ZipCodes);
            await _freightAreaRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }

        ///<summary>編輯</summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // The lookup goes through the repository directly rather than ReadOnly(), so the
            // returned entity can be changed and handed to UpdateAsync.
            var entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            entity.Reflection(patchBody);
            // The postal code list from the body replaces the stored JSON as a whole rather than
            // being merged with it.
            entity.ZipCodes = JsonHelper.ToJson(patchBody.ZipCodes);
            await _freightAreaRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        ///<summary>刪除</summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            var entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

            // The row is soft-deleted by MarkDeleteAsync, so later queries filtering on
            // DeleteDatetime == null no longer see it.
            await _freightAreaRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }
    }
}
