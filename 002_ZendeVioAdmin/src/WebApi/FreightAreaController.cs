/*
 * Maintains freight areas for holders of the freight-management authority code. Each area keeps
 * its postal codes as a JSON string in the ZipCodes column. Reads turn that string back into a
 * List<PostCode> on the output model. Create and Update serialize the posted list with ToJson
 * before saving, so the stored JSON and the models must keep the same shape. GetList returns every
 * live area ordered by Id with no paging, Get adds creator and modifier names, and Delete marks
 * the row through the repository.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.FreightArea.Input;
using static ZendeVio.Admin.Models.FreightArea.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using FreightArea = ZendeVio.Core.Entities.FreightArea;
using PostCode = ZendeVio.Core.Models.PostCode;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// [Admin][WebApi] 郵遞區號運費區間
    /// </summary>
    [AdminAuthorizeFilter([Code.輔具_運費管理])]
    public class FreightAreaController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<FreightArea> _freightAreaRepo;

        public FreightAreaController(IAdminService adminService,
                                         IRepository<FreightArea> freightRepo)
        {
            _adminService = adminService;
            _freightAreaRepo = freightRepo;
        }

        [HttpGet]
        public async Task<object> GetList()
        {
            // There is no paging or count here: every area without a DeleteDatetime comes back in
            // one list, ordered by Id.
            List<FreightArea> entities = await _freightAreaRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null)
                .OrderBy(r => r.Id)
                .ToListAsync();

            List<ListItem> items = new List<ListItem>();
            foreach (FreightArea item in entities)
            {
                ListItem m = new ListItem();
                m.Reflection(item);
                // When the column is null, the model's ZipCodes stays as Reflection left it.
                if (item.ZipCodes != null)
                {
                    // The stored JSON is parsed into PostCode objects, so clients receive a list
                    // rather than a raw string.
                    m.ZipCodes = item.ZipCodes.Deserialize<List<PostCode>>();
                }
                items.Add(m);
            }

            return items;
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            FreightArea? entity = await _freightAreaRepo
                .ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            Item model = entity.Reflection<FreightArea, Item>();
            if (entity.ZipCodes != null)
            {
                model.ZipCodes = entity.ZipCodes.Deserialize<List<PostCode>>();
            }
            // Creator and modifier names are looked up separately, one awaited call each.
            model.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            model.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return model;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            FreightArea model = new FreightArea();
            model.Reflection(postBody);
            // ZipCodes is assigned after Reflection, so the entity column ends up holding the
            // serialized JSON of the posted list.
            model.ZipCodes = postBody.ZipCodes.ToJson();

            await _freightAreaRepo.AddAsync(model, _admin.Id);

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // A soft-deleted area counts as missing, so it cannot be updated.
            FreightArea? entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            entity.Reflection(patchBody);
            // The posted list replaces the stored postal codes as a whole; it is not merged with
            // the existing ones.
            entity.ZipCodes = patchBody.ZipCodes.ToJson();

            await _freightAreaRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            FreightArea? entity = await _freightAreaRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The row is marked under the current admin's Id, and the DeleteDatetime filters in
            // the lookups above rule out a second delete or an update.
            await _freightAreaRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }
    }
}
