/*
 * Admin API endpoints that link a main product to other products, grouped by an integer relation
 * type, with each link carrying a bundle quantity. Actions can list links, add them, remove them
 * by product id, delete one by its own id, and edit quantities. Links and products are
 * soft-deleted through DeleteDatetime, and every query here only sees rows where it is null. Every
 * write action finishes by calling SyncConsumableFeeIfGift, which for relation type 100 recomputes
 * the main product's ConsumableFee from the current gift links.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.ProductRelation.Input;
using static ZendeVio.Admin.Models.ProductRelation.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ProductRelation = ZendeVio.Core.Entities.ProductRelation;

namespace ZendeVio.Admin.WebApi
{
    // 商品相關
    [AdminAuthorizeFilter(Code.輔具_輔具管理)]
    public class ProductRelationController : BaseApiController
    {
        /// <summary>
        /// Holds the link rows: MainProductId is the owning product, ProductId the linked one.
        /// </summary>
        private readonly IRepository<ProductRelation> _productRelationRepo;
        /// <summary>
        /// Used both to read linked products for listing and to read and update the main product's
        /// ConsumableFee.
        /// </summary>
        private readonly IRepository<ProductMain> _productMainRepo;
        /// <summary>
        /// Supplies CheckAndGetProductMain, which every write action except Delete awaits before
        /// touching any links.
        /// </summary>
        private readonly IProductService _productService;
        public ProductRelationController(
            IRepository<ProductRelation> productRelationRepo,
            IRepository<ProductMain> productMainRepo,
            IProductService productService)
        {
            _productRelationRepo = productRelationRepo;
            _productMainRepo = productMainRepo;
            _productService = productService;
        }

        /// <summary>
        /// 取得列表
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<dynamic> GetList([FromQuery] long productId, [FromQuery] int type)
        {
            // 組查詢
            var qRelation = _productRelationRepo.ReadOnly()
                            .Where(r => r.DeleteDatetime == null
                                    && r.MainProductId == productId
                                    && r.EN_RelationType == type);

            // 取得排序目標id
            var qIds = _productMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                        && qRelation.Select(o => o.ProductId).Contains(r.Id))
                .OrderBy(r => r.Sort)
                .ThenBy(o => o.EN_Recovery)
                .ThenBy(r => r.Id);
            // ToQueryString renders the EF Core SQL for the ordered product query so it can be
            // logged before it runs.
            Velvevio.Debug.AppendLog(qIds.ToQueryString(), true);
            // The result order is Sort, then EN_Recovery, then Id, and the response keeps this
            // order; linked products that are soft-deleted are left out.
            var ids = await qIds.ToListAsync();

            // 取得關聯主檔
            var relations = await qRelation.ToListAsync();

            // 查詢product
            var list = new List<ListItem>();
            // The loop runs over products rather than links, so a link whose product is deleted
            // produces no item.
            foreach (var entity in ids)
            {
                // ConvertHelper.Reflection fills the item's fields from the product entity; link
                // data is added after it.
                var item = new ListItem();
                // reflection指定的屬性
                ConvertHelper.Reflection(item, entity);
                // reflection關聯id
                var relation = relations.FirstOrDefault(o => o.ProductId == entity.Id);
                // If several live links point to the same product, only the first one loaded
                // supplies RelationId and BundleQty.
                if (relation != null)
                {
                    item.RelationId = relation.Id;
                    item.BundleQty = relation.BundleQty;
                }
                // 加入回覆
                list.Add(item);
            }
            // An unknown productId or type gives an empty list, not an error.
            return list;
        }

        #region 新增

        /// <summary>
        /// 新增商品與配件關聯
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<dynamic> AddProduct([FromBody] PostItem postBody)
        {
            // 主商品檢查
            var mainObj = await _productService.CheckAndGetProductMain(postBody.ProductId);

            // 檢查關聯
            if (postBody.List == null || postBody.List.Count == 0)
            {
                // An empty or missing List is rejected before anything is written.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }

            // 查詢重復
            var existys = await _productRelationRepo.ReadOnly()
                                .Where(r => r.DeleteDatetime == null
                                        && r.MainProductId == postBody.ProductId
                                        && r.EN_RelationType == postBody.EN_RelationType)
                                .ToListAsync();
            // 排除已存在
            var addList = new List<ProductRelation>();
            // Ids already linked under this main product and type are skipped, so resending the
            // same request adds nothing new.
            foreach (var productId in postBody.List)
            {
                var entity = existys.FirstOrDefault(o => o.ProductId == productId);
                if (entity == null)
                {
                    // New links start with BundleQty 1; UpdateQty changes it later.
                    addList.Add(new ProductRelation
                    {
                        MainProductId = mainObj.Id,
                        ProductId = productId,
                        EN_RelationType = postBody.EN_RelationType,
                        BundleQty = 1
                    });
                }
            }

            // Skips the repository call when every requested id was already linked.
            if (addList.Count > 0)
            {
                // _admin.Id is passed so the repository can record which admin made the change.
                await _productRelationRepo.AddRangeAsync(addList, _admin.Id);
            }

            // 贈品型 relation 改變時，自動同步主商品的 consumable_fee
            await SyncConsumableFeeIfGift(postBody.ProductId, postBody.EN_RelationType);

            // Returns success even when no rows were added.
            return Ok();
        }

        #endregion

        #region 刪除

        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            // An id that is already soft-deleted counts as missing.
            var entity = await _productRelationRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The main product id and relation type are copied from the link because the fee sync
            // after the delete needs them.
            long mainProductId = entity.MainProductId;
            int relationType = entity.EN_RelationType;

            // The row is soft-deleted, so it drops out of the sync's DeleteDatetime == null query.
            await _productRelationRepo.MarkDeleteAsync(entity, _admin.Id);

            // Runs only after the delete has been awaited, so the recomputed fee leaves out this
            // link.
            await SyncConsumableFeeIfGift(mainProductId, relationType);

            return Ok();
        }

        #endregion

        #region 刪除商品關聯

        /// <summary>
        /// 刪除商品關聯
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<dynamic> RemoveProduct([FromBody] PostItem postBody)
        {
            // 主商品檢查
            await _productService.CheckAndGetProductMain(postBody.ProductId);

            // 檢查關聯
            if (postBody.List == null || postBody.List.Count == 0)
            {
                // Same guard as AddProduct: an empty or missing List does nothing and fails.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }

            // The links are loaded without ReadOnly(), and these same entities are passed to
            // MarkDeleteRangeAsync.
            var qRelation = _productRelationRepo.Where(r => r.DeleteDatetime == null
                              && r.MainProductId == postBody.ProductId
                              && r.EN_RelationType == postBody.EN_RelationType);

            // 查詢重復
            var existys = await qRelation.ToListAsync();
            // 排除不存在
            var removeList = new List<ProductRelation>();
            // Requested ids that have no live link are ignored without an error.
            foreach (var productId in postBody.List)
            {
                var entity = existys.FirstOrDefault(o => o.ProductId == productId);
                if (entity != null)
                {
                    removeList.Add(entity);
                }
            }

            // 執行刪除
            if (removeList.Count > 0)
            {
                // Only links that matched are soft-deleted.
                await _productRelationRepo.MarkDeleteRangeAsync(removeList, _admin.Id);
            }

            // 贈品型 relation 改變時，自動同步主商品的 consumable_fee
            await SyncConsumableFeeIfGift(postBody.ProductId, postBody.EN_RelationType);

            // Returns success even when none of the ids matched.
            return Ok();
        }
        #endregion
        #region 編輯組數
        /// <summary>
        /// 編輯組數
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<dynamic> UpdateQty([FromBody] UpdateQty postBody)
        {
            // 主商品檢查
            await _productService.CheckAndGetProductMain(postBody.ProductId);

            // 檢查關聯
            if (postBody.List == null || postBody.List.Count == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }

            // Matching is on the linked product id (item.Id), not on the link's own id.
            var qRelation = _productRelationRepo.Where(r => r.DeleteDatetime == null
                              && r.MainProductId == postBody.ProductId
                              && r.EN_RelationType == postBody.EN_RelationType);

            // 查詢重復
            var existys = await qRelation.ToListAsync();
            // 排除不存在
            var updateList = new List<ProductRelation>();
            // Entries whose product is not linked under this main product and type are ignored.
            foreach (var item in postBody.List)
            {
                var entity = existys.FirstOrDefault(o => o.ProductId == item.Id);
                if (entity != null)
                {
                    // BundleQty is copied as sent; no range check is made here.
                    entity.BundleQty = item.BundleQty;
                    updateList.Add(entity);
                }
            }
            // 執行更新
            if (updateList.Count > 0)
            {
                // All changed links are saved together in one repository call.
                await _productRelationRepo.UpdateRangeAsync(updateList, _admin.Id);
            }

            // 贈品型 relation 數量改變時，自動同步主商品的 consumable_fee
            await SyncConsumableFeeIfGift(postBody.ProductId, postBody.EN_RelationType);

            // The fee sync above has already run, so a changed quantity on a type 100 link is
            // reflected in ConsumableFee.
            return Ok();
        }
        #endregion

        /// <summary>
        /// 贈品型 relation 異動後同步主商品的 consumable_fee。
        /// consumable_fee = Σ (贈品子商品售價 × 該 relation 的 bundle_qty)。僅在 EN_RelationType == 100 (贈品關聯) 時觸發。
        /// </summary>
        private async Task SyncConsumableFeeIfGift(long mainProductId, int relationType)
        {
            // Only relation type 100 affects the fee; other types return at once.
            if (relationType != 100)
                return;

            var mainEntity = await _productMainRepo.FirstOrDefaultAsync(r => r.Id == mainProductId && r.DeleteDatetime == null);
            // A fee of zero or less is never recomputed, so a product whose fee is zero keeps it
            // no matter how its gift links change.
            if (mainEntity == null || mainEntity.ConsumableFee <= 0)
                return; // 沒設消耗金額 → 不動

            // All live type 100 links are read again rather than the ones just changed, so the fee
            // is rebuilt from the full set.
            var giftRelations = await _productRelationRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                        && r.MainProductId == mainProductId
                        && r.EN_RelationType == 100)
                .ToListAsync();

            // Collects ids so the gift products are loaded in one query instead of one query per
            // link.
            var giftProductIds = giftRelations.Select(o => o.ProductId).ToList();
            var giftProducts = await _productMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && giftProductIds.Contains(r.Id))
                .ToListAsync();

            // Example: gifts priced 50 with BundleQty 2 and 30 with BundleQty 1 give 50×2 + 30×1 =
            // 130.
            int sum = 0;
            foreach (var rel in giftRelations)
            {
                // A gift product that is soft-deleted is not loaded, so its link adds nothing to
                // the sum.
                var prod = giftProducts.FirstOrDefault(o => o.Id == rel.ProductId);
                if (prod != null)
                    sum += prod.SalePrice * rel.BundleQty;
            }

            // The main product is written only when the new sum differs from the stored fee.
            if (mainEntity.ConsumableFee != sum)
            {
                mainEntity.ConsumableFee = sum;
                // Saved with the acting admin's id, as with the link writes.
                await _productMainRepo.UpdateAsync(mainEntity, _admin.Id);
            }
        }
    }
}
