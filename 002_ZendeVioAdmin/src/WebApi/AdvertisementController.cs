/*
 * Serves admin endpoints for listing, reading, creating, updating and deleting advertisements, all
 * behind a class-level admin authorization filter. Every lookup ignores rows whose DeleteDatetime
 * is set, so such rows act as absent and give a NotFound error. Request bodies and entities are
 * mapped with ConvertHelper.Reflection. Writes go to the injected repository along with the acting
 * admin's Id. Detail reads add creator and modifier names from the admin service.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Advertisement.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Advertisement = ZendeVio.Core.Entities.Advertisement;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Placed on the class, so every action below is subject to this filter and its permission
    /// code.
    /// </summary>
    [AdminAuthorizeFilter(Code.形象圖管理)]
    public class AdvertisementController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<Advertisement> _advertisementRepo;

        public AdvertisementController(
            IAdminService adminService,
            IRepository<Advertisement> advertisementRepo)
        {
            _adminService = adminService;
            _advertisementRepo = advertisementRepo;
        }

        [HttpGet]
        public async Task<object> GetList(
            [FromQuery] int currentPage,
            [FromQuery] int pageSize,
            [FromQuery] int? positionId = null,
            [FromQuery] string? keyword = null,
            [FromQuery] int? status = null)
        {
            // A null or -1 positionId or status means no filter on that field. The keyword is
            // lowercased on both sides and may match the title or the content. Results are ordered
            // by position, then by Sort, then by highest Id first.
            var query = _advertisementRepo.ReadOnly()
                .Where(r =>
                    r.DeleteDatetime == null
                    && (positionId == null || positionId == -1 || r.PositionId == positionId)
                    && (status == null || status == -1 || (int)r.Status == status)
                    && (keyword == null || (r.Title.ToLower().Contains(keyword.ToLower()) || r.Content.ToLower().Contains(keyword.ToLower()))))
                .OrderBy(r => r.PositionId)
                .ThenBy(r => r.Sort)
                .ThenByDescending(r => r.Id);
            // Counted on the filtered query before paging, so total covers all matches and not
            // only the returned page.
            var total = query.Count();
            // Pages start at 1: currentPage 3 with pageSize 10 skips 20 rows and takes the next
            // 10.
            var list = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();
            var resultList = new List<Models.Advertisement.Output.ListItem>();
            foreach (var v in list)
            {
                var item = new Models.Advertisement.Output.ListItem();
                ConvertHelper.Reflection(item, v);
                resultList.Add(item);
            }
            return ConvertHelper.GetPageList(resultList, total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery]long id)
        {
            var entity = await _advertisementRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            var now = ConvertHelper.Reflection<Advertisement, Models.Advertisement.Output.Item>(entity);
            // Names are looked up one id at a time, so a detail read makes two extra service
            // calls.
            now.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            now.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            return now;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var entity = new Advertisement();
            ConvertHelper.Reflection(entity, postBody);
            await _advertisementRepo.AddAsync(entity, _admin.Id);
            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody]Update patchBody)
        {
            // The lookup skips ReadOnly(), unlike the reads above, and the same entity is passed
            // to UpdateAsync.
            var entity = await _advertisementRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            ConvertHelper.Reflection(entity, patchBody);
            await _advertisementRepo.UpdateAsync(entity, _admin.Id);
            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var entity = await _advertisementRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // The acting admin's Id goes with the delete. The lookup above turns a missing or
            // already-deleted id into NotFound.
            await _advertisementRepo.MarkDeleteAsync(entity, _admin.Id);
            return Ok();
        }
    }
}
