/*
 * Returns the visible, non-deleted product categories of one market as a list of id, parent id,
 * name and market id, optionally narrowed to the children of one parent.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// 廠商後台
    /// </summary>
    public partial class OemController : BaseApiController
    {
        #region product category
        /// <summary>
        /// 取廠商的 product category
        /// </summary>
        /// <param name="marketId">-1 預設，自動抓會員廠商</param>
        /// <returns></returns>
        [HttpGet("product-category/get")]
        public async Task<dynamic?> GetMarketProductCategoryWithParent(
            long marketId,
            long? parentId
            )
        {
            // A marketId of -1 is replaced by the admin's own market id; if the lookup also yields
            // -1, the market condition below matches every market.
            if (marketId == -1) marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // A parentId of null or -1 skips the parent filter, so all levels are returned;
            // ordering by Id after Sort keeps equal Sort values in a stable order.
            var res = await _categoryRepo.ReadOnly()
                .Where(r => 
                r.DeleteDatetime == null
                && r.Status == (int)Core.Enums.ProductCategory.Status.顯示
                && (
                    (marketId == -1 || r.MarketId == marketId) 
                    && 
                    (parentId == null || parentId == -1 || parentId == r.ParentId )
                )
                )
                .OrderBy(r => r.Sort)
                .ThenBy(r => r.Id)
                .Select(r => new { r.Id, r.ParentId, r.Name, r.MarketId })
                .ToListAsync();

            // No matching rows gives an empty list.
            return res;
        }
        #endregion
    }
}
