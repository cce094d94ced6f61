/*
 * Admin web API that lists, reads, creates, updates and deletes product attribute records, guarded
 * by an admin authorization filter on the attribute-management code. Every read and lookup skips
 * rows whose DeleteDatetime is set. Writes pass the current admin's Id to the repository alongside
 * the entity. Reflection copies values between request models, entities and response models, so
 * changing the DTOs changes which fields are mapped.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.ProductAttributes.Input;
using static ZendeVio.Admin.Models.ProductAttributes.Output;
using ZendeVio.Admin.WebApi;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.輔具_規格管理)]
    public class ProductAttributesController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IRepository<ProductAttributes> _attributesRepo;

        public ProductAttributesController(IAdminService adminService, IRepository<ProductAttributes> attributesRepo)
        {
            _adminService = adminService;
            _attributesRepo = attributesRepo;
        }

        /// <summary>
        /// 取得商品屬性清單
        /// </summary>
        /// <param name="type">類型(種類)。ProductAttributes.EN_Type</param>
        [HttpGet]
        public async Task<object> GetList([FromQuery] int? type = null, [FromQuery] string? keyword = null, [FromQuery] int? status = null)
        {
            var items = await _attributesRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null &&
                    (type == null || type == -1 || (type > 0 && (r.EN_Type == type || r.Id == type))) &&
                    (status == null || status == -1 || (int)r.EN_Status == status) &&
                    (keyword == null || r.Name.ToLower().Contains(keyword.ToLower()))
                )
                .OrderBy(r => r.EN_Type)
                .ThenBy(r => r.Sort)
                .ThenBy(r => r.Id)
                .ToListAsync();

            var result = new List<ListItem>();

            foreach (var entity in items)
            {
                var item = new ListItem();
                item.Reflection(entity);
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// 取得商品屬性項目
        /// </summary>
        /// <param name="id">屬性編輯。ProductAttributes.Id</param>
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var entity = await _attributesRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            // A missing id and a deleted row both give the same NotFound response.
            if (entity == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var item = entity.Reflection<ProductAttributes, Models.ProductAttributes.Output.Item>();
            // Creator and modifier names are looked up with two separate service calls.
            item.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            item.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return item;
        }

        /// <summary>
        /// 新增商品屬性
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var model = new ProductAttributes();
            model.Reflection(postBody);
            await _attributesRepo.AddAsync(model, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 更新商品屬性
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // The entity is loaded without ReadOnly because this same instance is then handed to
            // UpdateAsync.
            var model = await _attributesRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (model == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            model.Reflection(patchBody);
            await _attributesRepo.UpdateAsync(model, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 刪除商品屬性
        /// </summary>
        /// <param name="id">商品屬性ID。ProductAttributes.Id</param>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var model = await _attributesRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (model == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // MarkDeleteAsync is used instead of removing the row; the lookup above limits it to
            // rows not already deleted.
            await _attributesRepo.MarkDeleteAsync(model, _admin.Id);

            return Ok();
        }
    }
}
