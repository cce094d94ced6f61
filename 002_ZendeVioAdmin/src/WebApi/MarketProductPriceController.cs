/*
 * Admin web API for per-market product prices. GetList joins live products to this market's live
 * price rows, filters and pages them. AddProduct creates price rows for newly chosen products,
 * seeded from each product's own prices. Update, UpdateAll and Delete change or mark-delete
 * existing rows. Rows with a DeleteDatetime are treated as absent everywhere, and every write
 * passes _admin.Id from the base controller to the repository.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.MarketProductPrice.Input;
using static ZendeVio.Admin.Models.MarketProductPrice.Output;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.門市_通路管理)]
    public class MarketProductPriceController : BaseApiController
    {
        private readonly IRepository<Market> _marketRepo;
        private readonly IRepository<MarketProductPrice> _marketProductPriceRepo;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<ProductCategory> _productCategoryRepo;

        public MarketProductPriceController(
            IRepository<Market> marketRepo,
            IRepository<MarketProductPrice> marketProductPriceRepo,
            IRepository<ProductMain> productMainRepo,
            IRepository<ProductCategory> productCategoryRepo)
        {
            _marketProductPriceRepo = marketProductPriceRepo;
            _marketRepo = marketRepo;
            _productMainRepo = productMainRepo;
            _productCategoryRepo = productCategoryRepo;
        }


        /// <summary>
        /// Paging is 1-based: with currentPage 3 and pageSize 20, Skip gets 20 * (3 - 1) = 40 and
        /// Take returns rows 41 to 60. For productType, parentId and categoryId, both null and -1
        /// mean no filter.
        /// </summary>
        [HttpGet]
        public async Task<object> GetList(
            [FromQuery] int currentPage, [FromQuery] int pageSize,
            [FromQuery] long marketId, [FromQuery] int? productType = null,
            [FromQuery] long? parentId = null, [FromQuery] long? categoryId = null, [FromQuery] string keyword = null)
        {
            // 類別=>商品
            var qCate = _productCategoryRepo.ReadOnly().Where(r => r.ParentId == parentId)
                .Select(r => r.Id);
            // parentId matches products whose category is a direct child of that category, through
            // the qCate subquery. A null keyword skips the text filter. Otherwise the keyword is
            // matched in product code, name or content, ignoring case because both sides are
            // lowercased.
            var q1 = _productMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null &&
                    (productType == null || productType == -1 || r.EN_ProductType == productType) &&
                    (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId)) &&
                    (categoryId == null || categoryId == -1 || r.CategoryId == categoryId) &&
                    (keyword == null || r.ProductCode.ToLower().Contains(keyword.ToLower()) ||
                    r.Name.ToLower().Contains(keyword.ToLower()) ||
                    r.Content.ToLower().Contains(keyword.ToLower())));

            var q2 = _marketProductPriceRepo.ReadOnly()
                               .Where(r => r.DeleteDatetime == null && r.MarketId == marketId);

            // Because this is an inner join, products with no live price row in this market are
            // left out. Id is the last sort key, so rows with equal Sort and EN_Recovery keep a
            // fixed order from page to page.
            var q = q1.Join(q2, product => product.Id, marketProduct => marketProduct.ProductId,
                    (_product, _marketProduct) => new { product = _product, marketProduct = _marketProduct })
                            .OrderBy(r => r.product.Sort)
                            .ThenBy(o => o.product.EN_Recovery)
                            .ThenBy(r => r.product.Id);
            // Count
            int rowCount = q.Count();
            // Fetch data
            var ltData = await q.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();
            var ltEntities = new List<ListItem>();
            foreach (var dt in ltData)
            {
                var entity = new ListItem();
                // The item is first filled from the price row. The catalogue fields that follow
                // are then set from the joined product.
                ConvertHelper.Reflection(entity, dt.marketProduct);
                var productMain = dt.product;
                entity.CategoryId = productMain.CategoryId;
                entity.Sort = productMain.Sort;
                entity.ProductCode = productMain.ProductCode;
                entity.Name = productMain.Name;
                entity.CoverImage = productMain.CoverImage;
                entity.EN_ProductType = productMain.EN_ProductType;
                ltEntities.Add(entity);
            }
            // rowCount is the total matched before Skip/Take, so the page list can report the full
            // size.
            var res = ConvertHelper.GetPageList(ltEntities,
                rowCount, currentPage, pageSize);
            return res;
        }


        /// <summary>
        /// The market is checked before the list. A missing market gives NotFound even when the
        /// list is empty, and a live market with an empty or null list gives InvalidParameter.
        /// </summary>
        [HttpPost]
        public async Task<object> AddProduct([FromBody] Create postBody)
        {
            var mainObj = await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == postBody.MarketId && r.DeleteDatetime == null);
            if (mainObj is null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

            if (postBody.List == null || postBody.List.Count == 0)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.InvalidParameter);

            // All live price rows of the market are loaded once, and each requested id is matched
            // against them in memory.
            var dbData = await _marketProductPriceRepo.ReadOnly().Where(r =>
               r.DeleteDatetime == null && r.MarketId == postBody.MarketId).ToListAsync();

            // Only non-deleted products among the requested ids are loaded, so deleted or unknown
            // ids find no match below.
            var mainList = await _productMainRepo.ReadOnly().Where(r =>
               r.DeleteDatetime == null
               && postBody.List.Contains(r.Id)).ToListAsync();

            var ltEntities = new List<MarketProductPrice>();

            foreach (var productId in postBody.List)
            {

                // Not Exists. Insert
                var item = dbData.FirstOrDefault(o => o.ProductId == productId);
                // Products that already have a live row in this market are skipped, so existing
                // prices are never overwritten. For ids [5, 7, 9], with 5 already priced and 9
                // deleted, only 7 is inserted.
                if (item == null)
                {
                    var productItem = mainList.FirstOrDefault(o => o.Id == productId);
                    // A new row copies the product's sale price, monthly and weekly charges and
                    // their three costs as the market's starting values.
                    if (productItem != null)
                        ltEntities.Add(new MarketProductPrice
                        {
                            MarketId = mainObj.Id,
                            ProductId = productId,
                            SalePrice = productItem.SalePrice,
                            MonthlyCharge = productItem.MonthlyCharge,
                            WeeklyCharge = productItem.WeeklyCharge,
                            SalePriceCost = productItem.SalePriceCost,
                            MonthlyCost = productItem.MonthlyCost,
                            WeeklyCost = productItem.WeeklyCost
                        });
                }
            }

            // Nothing is written when every id was skipped, and the call still returns Ok.
            if (ltEntities.Count > 0)
            {
                await _marketProductPriceRepo.AddRangeAsync(ltEntities, _admin.Id);
            }
            return Ok();
        }

        /// <summary>
        /// Only a live row can be updated; a missing or mark-deleted id gives NotFound. The body's
        /// values are copied onto the loaded entity by ConvertHelper.Reflection before it is saved.
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // Exists?
            var mainObj = await _marketProductPriceRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (mainObj is null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

            ConvertHelper.Reflection(mainObj, patchBody);

            await _marketProductPriceRepo.UpdateAsync(mainObj, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// The row is marked deleted rather than removed. Deleting the same id a second time gives
        /// NotFound, because the lookup excludes rows with a DeleteDatetime.
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {

            // Exists?
            var mainObj = await _marketProductPriceRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (mainObj is null)
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

            await _marketProductPriceRepo.MarkDeleteAsync(mainObj, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// Every id is looked up, one query each, before anything is saved. A single missing id
        /// throws NotFound and leaves all rows unchanged, because UpdateRangeAsync only runs after
        /// the loop.
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> UpdateAll([FromBody] List<Update> patchBody)
        {
            var ltUpdates = new List<MarketProductPrice>();
            foreach (var item in patchBody)
            {
                // Exists?
                var mainObj = await _marketProductPriceRepo.FirstOrDefaultAsync(r => r.Id == item.Id && r.DeleteDatetime == null);
                if (mainObj is null)
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

                ConvertHelper.Reflection(mainObj, item);
                ltUpdates.Add(mainObj);
            }
            await _marketProductPriceRepo.UpdateRangeAsync(ltUpdates, _admin.Id);
            return Ok();
        }
    }
}
