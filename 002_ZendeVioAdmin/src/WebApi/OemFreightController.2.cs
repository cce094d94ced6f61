/*
 * Admin endpoints to list the freight prices of one freight type and to save a batch of them in
 * one request. GetMemberTypeIds limits a market-bound admin to the freight types of their own
 * market and returns null for an unbound one (-1), meaning no limit. Update checks this scope up
 * front, before any row is touched. It then adds a new row for each item it cannot find and
 * changes only the price of rows that exist, writing all edits with a single save at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.OemFreight.Input;
using ZendeVio.Admin.Models.OemFreight.Output;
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
    ///<summary>運費 API</summary>
    [AdminAuthorizeFilter(Core.Enums.Auth.Code.廠商管理)]
    public class OemFreightController : BaseApiController
    {
        private readonly IRepository<OemFreight> _freightRepo;

        public OemFreightController(IRepository<OemFreight> freightRepo)
        {
            _freightRepo = freightRepo;
        }

        ///<summary>取得列表</summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] long typeId)
        {
            var result = new List<ListItem>();

            var typeIds = await GetMemberTypeIds();
            // A type outside the caller's market gets an empty list rather than an error.
            if (typeIds != null && !typeIds.Contains(typeId)) return result;

            var entities = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.TypeId == typeId).OrderBy(r => r.AreaId).ThenBy(r => r.Id).ToListAsync();

            foreach (var entity in entities)
            {
                var output = new ListItem();
                output.Reflection(entity);
                result.Add(output);
            }

            return result;
        }

        ///<summary>編輯</summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] List<Update> patchBody)
        {
            var typeIds = await GetMemberTypeIds();
            if (typeIds != null)
            {
                // Both the TypeId claimed in the body and the TypeId already stored on each
                // targeted row must be in scope. Without the second check, a row of another market
                // could be edited by sending an allowed TypeId with its Id.
                if (patchBody.Any(o => !typeIds.Contains(o.TypeId))) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);

                var itemIds = patchBody.Select(o => o.Id).ToList();
                var outside = await _freightRepo.ReadOnly().AnyAsync(r => itemIds.Contains(r.Id) && r.DeleteDatetime == null && !typeIds.Contains(r.TypeId));
                if (outside) throw new CustomException<ApiStatus>(ApiStatus.DataNotFound);
            }

            foreach (var item in patchBody)
            {
                // Items whose Id matches no live row, such as a new item with Id 0 or a deleted
                // row, fall into the add branch.
                var entity = await _freightRepo.FirstOrDefaultAsync(r => r.Id == item.Id && r.DeleteDatetime == null);
                if (entity == null)
                {
                    entity = new OemFreight
                    {
                        TypeId = item.TypeId,
                        AreaId = item.AreaId,
                        Freightage = item.Freightage
                    };
                    entity = await _freightRepo.AddAsync(entity, _admin.Id);
                }
                else
                {
                    // Only Freightage changes on an existing row; TypeId and AreaId from the body
                    // are ignored here.
                    entity.Freightage = item.Freightage;
                }
            }
            // The entities found in the loop are tracked rather than ReadOnly(), and this one call
            // after the loop writes their changed prices.
            await _freightRepo.SaveChangeAsync();

            return Ok();
        }

        /// <summary>
        /// Returns null when the caller is unbound and the ids of that market's live freight types
        /// otherwise. The services are resolved from the request's service provider, not the
        /// constructor.
        /// </summary>
        private async Task<List<long>> GetMemberTypeIds()
        {
            var adminService = HttpContext.RequestServices.GetRequiredService<IAdminService>();
            var marketId = await adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId == -1) return null;

            var typeRepo = HttpContext.RequestServices.GetRequiredService<IRepository<OemFreightType>>();
            return await typeRepo.ReadOnly().Where(r => r.MarketId == marketId && r.DeleteDatetime == null).Select(r => r.Id).ToListAsync();
        }
    }
}
