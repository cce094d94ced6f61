/*
 * Builds, for the signed-in admin, a tree of active OEM-agency markets, each holding its active
 * categories and freight types. Three queries load markets, categories and freight types, each
 * limited to one market unless the admin's market id is -1. The lists are then joined in memory,
 * so category nesting stops at two levels.
 */
using ZendeVio.Admin.Models.Oem.MarketAndCategory;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Services.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        public async Task<object> GetMarketAndCategory()
        {
            // A value of -1 turns off the market filter in all three queries below.
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            var lt = await _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1 && r.Is_OemAgency == 1 && (marketId == -1 || r.Id == marketId)).OrderBy(o => o.Name).ThenBy(o => o.Id)
            .Select(r => new Market { Id = r.Id, Name = r.Name, ltCategory = new List<Category>(), ltFreightType = new List<FreightType>() }).ToListAsync();

            var ltcategory = await _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1 && (marketId == -1 || r.MarketId == marketId)).OrderBy(o => o.Sort).ThenBy(o => o.Id)
            .Select(r => new Category
            {
                Id = r.Id,
                ParentId = r.ParentId,
                Name = r.Name,
                MarketId = r.MarketId,
                ltChild = new List<Category>()
            }).ToListAsync();

            var ltfreightType = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1 && (marketId == -1 || r.MarketId == marketId)).OrderBy(r => r.Id).Select(r => new FreightType()
            {
                Id = r.Id,
                Name = r.Name,
                MarketId = r.MarketId
            }).ToListAsync();

            foreach (var item in lt)
            {
                // Roots are categories whose ParentId is null or -1. Their Sort-then-Id order from
                // the query is kept, because Where preserves sequence order.
                item.ltCategory = ltcategory.Where(o => o.MarketId == item.Id && (o.ParentId == null || o.ParentId == -1)).ToList();

                foreach (var cate in item.ltCategory)
                {
                    // Only one child level is attached, so grandchildren never appear in the
                    // returned tree.
                    cate.ltChild = ltcategory.Where(o => o.ParentId == cate.Id).ToList();
                }

                item.ltFreightType = ltfreightType.Where(o => o.MarketId == item.Id).ToList();
            }
            return lt;
        }
    }
}
