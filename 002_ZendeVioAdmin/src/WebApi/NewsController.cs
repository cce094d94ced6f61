/*
 * Exposes admin CRUD endpoints for news entries, and only admins passing the filter for the 新聞發佈管理
 * code reach it. Reads go through the repository's ReadOnly query. Updates and deletes load the
 * entity through the repository directly and then hand it back with the acting admin's id. Every
 * lookup ignores rows with a DeleteDatetime, so a marked-deleted item behaves as missing
 * everywhere.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.News.Input;
using static ZendeVio.Admin.Models.News.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using News = ZendeVio.Core.Entities.News;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.新聞發佈管理)]
    public class NewsController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<News> _newsRepo;
        public NewsController(
              IAdminService adminService
            , IRepository<News> newsRepo
            )
        {
            _adminService = adminService;
            _newsRepo = newsRepo;
        }

        #region CRUD

        [HttpGet]
        public async Task<object> GetList(
                [FromQuery] int currentPage
              , [FromQuery] int pageSize
              , [FromQuery] string? keyword = null
              , [FromQuery] int? status = null
            )
        {
            // A status of null or -1 skips status filtering. A keyword matches case-insensitively
            // in either Title or Content. Results sort by Sort ascending, with ties broken by
            // newest Id first.
            var query = _newsRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (status == null || status == -1 || (int)r.Status == status) && ((keyword == null || r.Title.ToLower().Contains(keyword.ToLower())) || (keyword == null || r.Content.ToLower().Contains(keyword.ToLower())))).OrderBy(r => r.Sort).ThenByDescending(r => r.Id);

            // The total is counted before paging, so it reflects all matches and not just the
            // returned page.
            var total = query.Count();

            // Pages are 1-based: currentPage 3 with pageSize 10 skips 20 rows and takes the next
            // 10.
            var news = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            var rv = new List<ListItem>();
            foreach (var r in news)
            {
                var l = new ListItem();
                l = ConvertHelper.Reflection(l, r);
                rv.Add(l);
            }

            return ConvertHelper.GetPageList(rv, total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var entity = await _newsRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            // A missing id and a soft-deleted row both yield NotFound.
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var rv = ConvertHelper.Reflection<News, Item>(entity);
            // Creator and modifier ids are resolved to display names through the admin service,
            // one call each.
            rv.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            rv.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return rv;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var entity = new News();
            entity = ConvertHelper.Reflection(entity, postBody);
            // The current admin's id is passed so the repository can record who created the row.
            await _newsRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // This query does not use ReadOnly, so the loaded entity can be mapped over and then
            // saved by UpdateAsync.
            var entity = await _newsRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Patch-body values are applied onto the loaded entity before saving.
            entity = ConvertHelper.Reflection(entity, patchBody);
            await _newsRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var entity = await _newsRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            await _newsRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }
        #endregion
    }
}
