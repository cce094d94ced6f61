/*
 * Serves active product categories: a two-level tree of all of them and a lookup of one by id.
 * Both read through the repository's ReadOnly query and skip rows that are deleted or whose Status
 * is not 1.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Web.Models.ProductCategory.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;

namespace ZendeVio.Web.WebApi
{

    public class ProductCategoryController : BaseApiController
    {
        private readonly IRepository<ProductCategory> _categoryRepo;

        /// <summary>
        /// Assign via DI using constructor
        /// </summary>
        public ProductCategoryController(IRepository<ProductCategory> categoryRepo)
        {
            _categoryRepo = categoryRepo;
        }


        /// <summary>
        /// Get by category level
        /// </summary>
        [HttpGet]
        public async Task<object> GetList()
        {
            var now = DateTime.Now;
            // Rows are ordered once here by Sort, then by Id. Both levels of the tree keep that
            // order because they filter this same list.
            var entities = await _categoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Status == 1)
                .OrderBy(r => r.Sort)
                .ThenBy(r => r.Id)
                .ToListAsync();

            List<ListItem> dto = new List<ListItem>();
            // Roots are categories whose ParentId is null or -1, and each root gets its direct
            // children only. Deeper descendants do not appear. Neither do children whose parent is
            // inactive or deleted, since their parent never becomes a root here.
            foreach (var entity in entities.Where(o => o.ParentId == null || o.ParentId == -1))
            {
                var item = new ListItem();
                ConvertHelper.Reflection(item, entity);

                // next level
                item.List = new List<ListItem>();
                foreach (var eac in entities.Where(o => o.ParentId == entity.Id))
                {
                    var cItem = new ListItem();
                    ConvertHelper.Reflection(cItem, eac);
                    item.List.Add(cItem);
                }
                dto.Add(item);
            }

            return dto;
        }

        /// <summary>
        /// Get by id
        /// </summary>
        [HttpGet]
        public async Task<Item> GetOne(long id)
        {
            // An inactive or deleted category is answered with NotFound, the same as an unknown
            // id.
            var entity = await _categoryRepo.ReadOnly().FirstOrDefaultAsync(x => x.Id == id && x.DeleteDatetime == null && x.Status == 1);
            if (entity == null)
            {
                // return not found
                throw new CustomException<ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.NotFound);
            }

            // return response
            var dto = new Item();
            ConvertHelper.Reflection(dto, entity);

            return dto;
        }
    }
}
