/*
 * Manages fixed content pages for holders of the fixed-page authority code. It offers a paged
 * search, a single read with creator and modifier names, create, update and delete. Every lookup
 * considers only rows with no DeleteDatetime, and each write passes the signed-in admin's Id to
 * the repository as the acting member. Update and Delete load the entity through the repository
 * directly instead of ReadOnly(). They then hand that same instance back to UpdateAsync or
 * MarkDeleteAsync.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.FixPage.Input;
using static ZendeVio.Admin.Models.FixPage.Output;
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
    /// [Admin][WebApi] 固定內容
    /// </summary>
    [AdminAuthorizeFilter([Code.固定頁管理])]
    public class FixPageController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<FixPage> _fixPageRepo;

        public FixPageController(IAdminService adminService,
                                 IRepository<FixPage> fixPageRepo)
        {
            _adminService = adminService;
            _fixPageRepo = fixPageRepo;
        }

        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage,
                                         [FromQuery] int pageSize,
                                         [FromQuery] string? keyword = null,
                                         [FromQuery] int? status = null)
        {
            // A status of null or -1 means any status. The keyword is matched case-insensitively
            // against title or content, and a null keyword matches every page. Results follow
            // Sort, then Id.
            IOrderedQueryable<FixPage> entities = _fixPageRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null &&
                           (status == null || status == -1 || r.Status == status) &&
                           (keyword == null || (r.Title.ToLower().Contains(keyword.ToLower()) ||
                                                r.Content.ToLower().Contains(keyword.ToLower()))))
                .OrderBy(r => r.Sort)
                .ThenBy(r => r.Id);

            // Total counts every matching page before Skip and Take, so the client can work out
            // the page count.
            int total = entities.Count();

            // currentPage is 1-based: page 1 skips nothing, and page 2 with pageSize 10 skips 10
            // rows.
            List<FixPage> items = await entities
                .Skip(pageSize * (currentPage - 1))
                .Take(pageSize)
                .ToListAsync();

            List<ListItem> models = new List<ListItem>();
            foreach (FixPage item in items)
            {
                ListItem m = new ListItem();
                m.Reflection(item);
                models.Add(m);
            }

            return models.GetPageList(total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] int id)
        {
            FixPage? entity = await _fixPageRepo
                .ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Creator and modifier ids are turned into display names through the admin service,
            // with one awaited call each.
            Item model = entity.Reflection<FixPage, Item>();
            model.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            model.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return model;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            FixPage entity = new FixPage();
            // A fresh entity is filled from the posted body, so no Id or audit fields are carried
            // over from an existing row.
            entity.Reflection(postBody);

            // The creator id comes from the signed-in admin's claims read through _admin.
            await _fixPageRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // A row that is already soft-deleted counts as missing, so it cannot be edited.
            FixPage? entity = await _fixPageRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Values from the patch body are laid over the loaded row before it is saved under the
            // current admin's Id.
            entity.Reflection(patchBody);
            await _fixPageRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] int id)
        {
            FixPage? entity = await _fixPageRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Deletion goes through MarkDeleteAsync with the current admin's Id, the same
            // acting-member pattern used by AddAsync and UpdateAsync.
            await _fixPageRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }
    }
}
