/*
 * Admin web API for store-level product prices. It lists the products assigned to one store,
 * assigns new products to a store with their default prices, and edits or soft-deletes the store's
 * price rows. The list builds one deferred query that joins live products with the store's live
 * price rows, then counts and pages it. Each write goes through a repository call that receives
 * _admin.Id. Update paths first copy the request fields onto the loaded entity with
 * ConvertHelper.Reflection, then save it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Admin.Filters;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Admin.Models.StoreProductPrice.Input;
using static ZendeVio.Admin.Models.StoreProductPrice.Output;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Code.門市_門市管理)]
    public class StoreProductPriceController : BaseApiController
    {
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<StoreProductPrice> _storeProductPriceRepo;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<ProductCategory> _productCategoryRepo;
        public StoreProductPriceController(IRepository<Store> storeRepo, IRepository<StoreProductPrice> storeProductPriceRepo, IRepository<ProductMain> productMainRepo, IRepository<ProductCategory> productCategoryRepo)
        {
            _storeProductPriceRepo = storeProductPriceRepo;
            _storeRepo = storeRepo;
            _productMainRepo = productMainRepo;
            _productCategoryRepo = productCategoryRepo;
        }

        /// <summary>
        /// 可上架産品列表
        /// </summary>
        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long storeId, [FromQuery] int? productType = null, [FromQuery] long? parentId = null, [FromQuery] long? categoryId = null, [FromQuery] string keyword = null)
        {
            // Subquery of the ids of categories whose ParentId equals parentId. It is only used on
            // the next line, when parentId is neither null nor -1, so a product matches by being
            // in any child category of that parent.
            var qCate = _productCategoryRepo.ReadOnly().Where(r =>  r.ParentId == parentId).Select(r => r.Id);

            // Each optional filter is skipped when it is null, and productType, parentId and
            // categoryId are also skipped when -1. For example, productType=-1 with categoryId=5
            // gives live products of every type in category 5. The keyword is matched
            // case-insensitively against the code, name and content.
            var query = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (productType == null || productType == -1 || r.EN_ProductType == productType) && (parentId == null || parentId == -1 || qCate.Contains(r.CategoryId)) && (categoryId == null || categoryId == -1 || r.CategoryId == categoryId) && (keyword == null || r.ProductCode.ToLower().Contains(keyword.ToLower()) || r.Name.ToLower().Contains(keyword.ToLower()) || r.Content.ToLower().Contains(keyword.ToLower())));

            // This is the store's live price rows. Because the join below is an inner join, a
            // product with no such row for the store is left out of the list.
            var dic = _storeProductPriceRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId);

            var listQuery = from product in query
                            join storeProduct in dic on product.Id equals storeProduct.ProductId
                            select new
                            {
                                product,
                                storeProduct,
                            };

            // Product Id is the last tie-breaker, so rows with equal Sort and EN_Recovery keep a
            // fixed order from page to page.
            listQuery = listQuery.OrderBy(r => r.product.Sort).ThenBy(o => o.product.EN_Recovery).ThenBy(r => r.product.Id);

            // The count runs as its own query over the same filtered join, before the page is
            // fetched.
            var total = listQuery.Count();

            // currentPage is 1-based. For example, currentPage=3 with pageSize=20 skips 40 rows
            // and takes the next 20.
            var qList2 = await listQuery.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            var list = new List<ListItem>();
            foreach (var item in qList2)
            {
                var obj = new ListItem();
                // The store price row's properties are copied first. The product fields set below
                // are then written over them.
                ConvertHelper.Reflection(obj, item.storeProduct);

                var product =item.product;

                obj.CategoryId = product.CategoryId;
                obj.Sort= product.Sort;
                obj.ProductCode = product.ProductCode;
                obj.Name = product.Name;
                obj.CoverImage    = product.CoverImage;
                obj.EN_ProductType    = product.EN_ProductType;

                list.Add(obj);
            }

            return ConvertHelper.GetPageList(list, total, currentPage, pageSize);
        }
        /// <summary>
        /// 上架
        /// </summary>
        [HttpPost]
        public async Task<object> AddProduct([FromBody] Create postBody)
        {
            // The store must exist and must not be soft-deleted, otherwise NotFound is thrown.
            // This check runs before the list is validated.
            var mainObj = await _storeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == postBody.StoreId && r.DeleteDatetime == null);
            if (mainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            if (postBody.List == null || postBody.List.Count == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }


            // All of the store's live price rows are loaded once, so the loop can check for
            // existing assignments in memory.
            var oldStorePriceList = await _storeProductPriceRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == postBody.StoreId).ToListAsync();
            // Only live products among the requested ids are loaded. Ids that are unknown or
            // deleted find no match below and are skipped without an error.
            var productMainList =  await _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && postBody.List.Contains(r.Id)).ToListAsync();
            
            var storeProductList = new List<StoreProductPrice>();

            foreach(var productId in postBody.List){
                var storeObj = oldStorePriceList.FirstOrDefault(o => o.ProductId == productId);
                // A product that already has a live row for this store is left as it is, so its
                // store-specific prices are not reset.
                if(storeObj == null)
                {
                    var productObj = productMainList.FirstOrDefault(o => o.Id == productId);
                    if (productObj != null)
                    {
                        // The new row copies the product's three charges and three costs as the
                        // store's starting prices.
                        storeProductList.Add(new StoreProductPrice {
                            StoreId = mainObj.Id,
                            ProductId = productId,
                            SalePrice = productObj.SalePrice,
                            MonthlyCharge = productObj.MonthlyCharge,
                            WeeklyCharge = productObj.WeeklyCharge,
                            SalePriceCost = productObj.SalePriceCost,
                            MonthlyCost   = productObj.MonthlyCost,
                            WeeklyCost    = productObj.WeeklyCost,
                        });
                    }    
                }
            }
            // The insert runs only when there is something to add. Ok is returned either way, even
            // when every id was skipped.
            if (storeProductList.Count > 0)
            {
                await _storeProductPriceRepo.AddRangeAsync(storeProductList, _admin.Id);
            }
            return Ok();
        }

        /// <summary>
        /// 編輯
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // Only a live row can be edited. This load goes through the repository directly rather
            // than ReadOnly(), and the entity it returns is the one passed to UpdateAsync.
            var obj = await _storeProductPriceRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);
            if (obj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            ConvertHelper.Reflection(obj, patchBody);

            await _storeProductPriceRepo.UpdateAsync(obj, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 刪除(下架)
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            var obj = await _storeProductPriceRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (obj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // This is a soft delete. Afterwards the row fails every DeleteDatetime == null filter
            // here, so AddProduct can assign the product to the store again.
            await _storeProductPriceRepo.MarkDeleteAsync(obj, _admin.Id);

            return Ok();
        }
        /// <summary>
        /// 批量編輯
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> UpdateAll([FromBody]List<Update> patchBody)
        {
            var ltUpdates = new List<StoreProductPrice>();
            foreach (var item in patchBody)
            {
                // Each item costs one query. If any id is missing or deleted, NotFound is thrown
                // before UpdateRangeAsync, so this call saves none of the batch.
                var storeProduct = await _storeProductPriceRepo.FirstOrDefaultAsync(r => r.Id == item.Id && r.DeleteDatetime == null);
                if (storeProduct == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                ConvertHelper.Reflection(storeProduct, item);
                ltUpdates.Add(storeProduct);
            }
            await _storeProductPriceRepo.UpdateRangeAsync(ltUpdates, _admin.Id);
            return Ok();
        }
    }
}
