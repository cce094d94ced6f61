/*
 * Manages per-market OEM charge records for admins with the 代工_清消費用管理 code. Each action first asks
 * the admin service for the caller's market id, where -1 means unrestricted and any other value
 * confines reads and writes to that market. Soft-deleted rows, those with a DeleteDatetime, are
 * ignored throughout. Create and Update enforce that a market never holds two live records with
 * the same ModelNo. Mutations record the acting admin's id through the repository.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OemCharge.Input;
using static ZendeVio.Admin.Models.OemCharge.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Only admins holding the 代工_清消費用管理 permission code reach these actions.
    /// </summary>
    [AdminAuthorizeFilter(Code.代工_清消費用管理)]
    public class OemChargeController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<OemCharge> _oemChargeRepo;
        public OemChargeController(
              IAdminService adminService
            , IRepository<OemCharge> oemChargeRepo
            )
        {
            _adminService = adminService;
            _oemChargeRepo = oemChargeRepo;
        }

        #region CRUD

        [HttpGet]
        public async Task<object> GetList(
            [FromQuery] int currentPage
          , [FromQuery] int pageSize
          , [FromQuery] long marketId
          , [FromQuery] string? modelNo
          , [FromQuery] short? type
        )
        {
            // The admin's own market id, or -1 when the admin is not tied to one.
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId == -1)
            {
                // A request for "all markets" (-1) is narrowed to the admin's market; an
                // unrestricted admin stays at -1.
                marketId = memberMarketId;
            }
            // The requested market and the admin's market must both match. An admin in market 5
            // asking for market 7 gets an empty page. A modelNo that is only whitespace matches
            // nothing rather than everything. A type of null or -1 disables that filter.
            var query = _oemChargeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId) && (memberMarketId == -1 || r.MarketId == memberMarketId) && (modelNo == null || (modelNo.Trim().Length > 0 && r.ModelNo.ToLower().Contains(modelNo.Trim().ToLower()))) && (type == null || type == -1 || r.EN_Type == type)).OrderBy(r => r.MarketId).ThenBy(r => r.Id);
            var total = query.Count();

            // Paging is 1-based: currentPage 2 with pageSize 20 skips 20 rows.
            var oemCharges = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            var rv = oemCharges.Select(obj => ConvertHelper.Reflection<OemCharge, ListItem>(obj)).ToList();

            return ConvertHelper.GetPageList(rv, total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // An out-of-scope record reports NotFound, just like a missing one.
            var entity = await _oemChargeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var rv = ConvertHelper.Reflection<OemCharge, Item>(entity);
            rv.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            rv.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return rv;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // A market-bound admin posting for another market gets NotFound rather than a
            // permission error.
            if (marketId != -1 && postBody.MarketId != marketId) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Uniqueness is per market: the same ModelNo may exist in different markets, and
            // deleted rows do not count.
            var isExist = await _oemChargeRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.MarketId == postBody.MarketId && r.ModelNo == postBody.ModelNo);
            if (isExist) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataRepeat);

            var entity = new OemCharge();
            entity = ConvertHelper.Reflection(entity, postBody);
            await _oemChargeRepo.AddAsync(entity, _admin.Id);


            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // Excluding the row's own Id lets a record keep its ModelNo. This check runs before
            // the scope check, so an out-of-scope request can get DataRepeat instead of NotFound.
            var isExist = await _oemChargeRepo.ReadOnly().AnyAsync(r => r.DeleteDatetime == null && r.MarketId == patchBody.MarketId && r.ModelNo == patchBody.ModelNo && r.Id != patchBody.Id);
            if (isExist) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DataRepeat);


            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // The stored MarketId must equal the body's MarketId, so a body naming a different
            // market than the row gets NotFound. As a result, an update cannot move a record
            // between markets.
            var entity = await _oemChargeRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.MarketId == patchBody.MarketId && (marketId == -1 || r.MarketId == marketId) && r.Id == patchBody.Id);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            entity = ConvertHelper.Reflection(entity, patchBody);
            await _oemChargeRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // Scope rules match Get: the row must be live and, for a market-bound admin, in that
            // admin's market.
            var entity = await _oemChargeRepo.FirstOrDefaultAsync(r => r.Id == id && (marketId == -1 || r.MarketId == marketId) && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            await _oemChargeRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }
        #endregion

    }
}
