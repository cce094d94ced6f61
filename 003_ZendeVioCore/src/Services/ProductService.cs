/*
 * Provides read access to main products, product relations, attributes and stock, and skips every
 * row whose DeleteDatetime is set. Store- and market-specific price overrides are built by
 * GetCustomizeProductPrices: store prices come first, and market prices fill any field the store
 * leaves at zero or below. GetList, GetOne and GetProductRelationList load rows first and then
 * copy each positive override field onto them in memory. Seat-width attributes apply only to the
 * product category that the system config marks as wheelchair. GetProductListWithStock uses the
 * same pieces for a paged admin list with stock counts per product or per seat width.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Models.Customize;
using static ZendeVio.Core.Models.ProductAttributes;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;
using ProductCategory = ZendeVio.Core.Entities.ProductCategory;
using ProductRelation = ZendeVio.Core.Entities.ProductRelation;
using Stock = ZendeVio.Core.Entities.Stock;
using Store = ZendeVio.Core.Entities.Store;
using ProductMain = ZendeVio.Core.Entities.ProductMain;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Holds no mutable state of its own: all data comes from the injected repositories and the
    /// config service, so one instance can serve any number of calls.
    /// </summary>
    public class ProductService : IProductService
    {
        /// <summary>
        /// Queried for single products and product lists, and also joined with relations in
        /// GetProductRelationList.
        /// </summary>
        private readonly IRepository<ProductMain> _productRepo;
        private readonly IRepository<ProductCategory> _categoryRepo;
        private readonly IRepository<ProductRelation> _relationRepo;
        private readonly IRepository<ProductAttributes> _attributesRepo;
        /// <summary>
        /// Store-level price overrides, matched by StoreId and ProductId; they take precedence over
        /// market prices.
        /// </summary>
        private readonly IRepository<StoreProductPrice> _storeProductPriceRepo;
        private readonly IRepository<Store> _storeRepo;
        /// <summary>
        /// Market-level price overrides, reached through the store's MarketId; they only fill gaps
        /// the store rows leave.
        /// </summary>
        private readonly IRepository<MarketProductPrice> _marketProductPriceRepo;
        /// <summary>
        /// Used twice in the admin list: as a subquery that filters products and as the source of
        /// per-product stock counts.
        /// </summary>
        private readonly IRepository<Stock> _stockRepo;
        /// <summary>
        /// Supplies the category id that marks a product as a wheelchair, compared in IsWheelchair
        /// and in the admin list.
        /// </summary>
        private readonly ISysConfigService _sysConfigService;

        public ProductService(IRepository<ProductMain> productRepo
            , IRepository<ProductCategory> categoryRepo
            , IRepository<ProductRelation> relationRepo
            , IRepository<ProductAttributes> attributesRepo
            , IRepository<StoreProductPrice> storeProductPriceRepo
            , IRepository<Store> storeRepo
            , IRepository<MarketProductPrice> marketProductPriceRepo
            , IRepository<Stock> stockRepo
            , ISysConfigService sysConfigService)
        {
            _productRepo = productRepo;
            _categoryRepo = categoryRepo;
            _relationRepo = relationRepo;
            _attributesRepo = attributesRepo;
            _storeProductPriceRepo = storeProductPriceRepo;
            _storeRepo = storeRepo;
            _marketProductPriceRepo = marketProductPriceRepo;
            _stockRepo = stockRepo;
            _sysConfigService = sysConfigService;
        }


        /// <summary>
        /// Ignores Status, so an off-shelf product is still returned; a missing or soft-deleted id
        /// throws NotFound instead of returning null.
        /// </summary>
        public async Task<ProductMain> CheckAndGetProductMain(long id)
        {
            var entity = await _productRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            return entity;
        }


        /// <summary>
        /// List<ProductMain> GetList 主商品列表 – (不含價格調校)
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<List<ProductMain>>GetListWithoutCustomize(List<long> productMainIds, Product.Status? status = null)
        {
            // A null status means any status. An empty id list gives an empty result. Rows come
            // back in database order, not in the order of productMainIds, and a repeated id yields
            // its product only once.
            var lt = await _productRepo.ReadOnly()
                .Where(r => productMainIds.Contains(r.Id) && r.DeleteDatetime == null
                    && (status == null || r.Status == (int)status)
                ).ToListAsync();

            return lt;
        }


        /// <summary>
        /// List<ProductMain> GetList 主商品列表 – (含價格調校)
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="storeId">指定店家 可進行客製商品代售</param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<List<ProductMain>> GetList(List<long> productMainIds, long storeId = -1, Product.Status? status = null)
        {
            // With the default storeId of -1 no override is applied, because
            // GetCustomizeProductPrices returns an empty list for any storeId of zero or below.
            var products = await this.GetListWithoutCustomize(productMainIds, status);
            await ProcessCustomizePrice(products, storeId);

            return products;
        }

        /// <summary>
        /// 處理价格调整逻辑
        /// </summary>
        /// <param name="products"></param>
        /// <param name="storeId"></param>
        /// <returns></returns>
        private async Task ProcessCustomizePrice(List<ProductMain> products, long storeId = -1)
        {
            // Changes the given entities in place. A field is replaced only when the override
            // value is above zero. For example, a product with SalePrice 1000 and an override of
            // SalePrice 800 and MonthlyCharge 0 ends with SalePrice 800 and its own MonthlyCharge.
            if (products.Any())
            {
                var productPrcies = await GetCustomizeProductPrices(products.Select(o => o.Id).ToList(), storeId);
                if (productPrcies != null && productPrcies.Count > 0)
                {
                    foreach (ProductMain product in products)
                    {
                        // Linear search per product; if several override rows share a ProductId,
                        // the first in the list wins.
                        var productPrice = productPrcies.FirstOrDefault(o => o.ProductId == product.Id);
                        if (productPrice != null)
                        {
                            if(productPrice.SalePrice>0)
                                product.SalePrice = productPrice.SalePrice;
                            if(productPrice.MonthlyCharge>0)
                                product.MonthlyCharge = productPrice.MonthlyCharge;
                            if(productPrice.WeeklyCharge>0)
                                product.WeeklyCharge = productPrice.WeeklyCharge;

                            if(productPrice.SalePriceCost>0)
                            product.SalePriceCost = productPrice.SalePriceCost;
                            if(productPrice.MonthlyCost>0)
                            product.MonthlyCost = productPrice.MonthlyCost;
                            if(productPrice.WeeklyCost>0)
                            product.WeeklyCost = productPrice.WeeklyCost;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 主商品客制化價格 店家 > 市場
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public async Task<List<ProductPrice>> GetCustomizeProductPrices(List<long> productMainIds, long storeId = -1)
        {
            // Stays empty, and is returned empty, when storeId is zero or below or when the store
            // is missing, soft-deleted or has a Status other than 1.
            var ltRes = new List<ProductPrice>();

            if (storeId > 0)
            {
                var storeObj = await _storeRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == storeId && r.Status == 1 && r.DeleteDatetime == null);

                if (storeObj != null)
                {
                    // Store rows for the requested products become the first entries of the result
                    // and carry StoreId but no MarketId.
                    var ltStoreProductPrice = await _storeProductPriceRepo.ReadOnly()
                        .Where(r => r.StoreId == storeObj.Id && productMainIds.Contains(r.ProductId) && r.DeleteDatetime == null).ToListAsync();

                    if (ltStoreProductPrice != null && ltStoreProductPrice.Count > 0)
                    {
                        ltRes = ltStoreProductPrice.Select(o => new ProductPrice
                        {
                            StoreId = o.StoreId,
                            ProductId = o.ProductId,
                            SalePrice = o.SalePrice,
                            MonthlyCharge = o.MonthlyCharge,
                            WeeklyCharge = o.WeeklyCharge,
                            SalePriceCost = o.SalePriceCost,
                            MonthlyCost = o.MonthlyCost,
                            WeeklyCost = o.WeeklyCost
                        }).ToList();
                    }


                    // Runs even when the store has no price rows, so market prices alone can still
                    // produce overrides for the store's market.
                    var ltMarketPrice = await _marketProductPriceRepo.ReadOnly()
                    .Where(r => r.MarketId == storeObj.MarketId && productMainIds.Contains(r.ProductId) && r.DeleteDatetime == null).ToListAsync();

                    if (ltMarketPrice != null && ltMarketPrice.Count > 0)
                    {
                        foreach (MarketProductPrice marketPrice in ltMarketPrice)
                        {
                            // A product with no store entry gets the market row as a new entry
                            // carrying MarketId. Otherwise only fields where the store value is
                            // zero or below and the market value is positive are filled. Example:
                            // store SalePrice 0 and MonthlyCharge 500 with market SalePrice 900
                            // and MonthlyCharge 600 gives SalePrice 900 and MonthlyCharge 500.
                            var productPrice = ltRes.FirstOrDefault(o => o.ProductId == marketPrice.ProductId);
                            if (productPrice == null)
                            {
                                ltRes.Add(new ProductPrice
                                {
                                    MarketId = marketPrice.MarketId,
                                    ProductId = marketPrice.ProductId,
                                    SalePrice = marketPrice.SalePrice,
                                    MonthlyCharge = marketPrice.MonthlyCharge,
                                    WeeklyCharge = marketPrice.WeeklyCharge,
                                    SalePriceCost = marketPrice.SalePriceCost,
                                    MonthlyCost = marketPrice.MonthlyCost,
                                    WeeklyCost = marketPrice.WeeklyCost
                                });
                            }
                            else
                            {
                                if (productPrice.SalePrice <= 0 && marketPrice.SalePrice > 0)
                                {
                                    productPrice.SalePrice = marketPrice.SalePrice;
                                }

                                if (productPrice.MonthlyCharge <= 0 && marketPrice.MonthlyCharge > 0)
                                {
                                    productPrice.MonthlyCharge = marketPrice.MonthlyCharge;
                                }

                                if (productPrice.WeeklyCharge <= 0 && marketPrice.WeeklyCharge > 0)
                                {
                                    productPrice.WeeklyCharge = marketPrice.WeeklyCharge;
                                }

                                if (productPrice.SalePriceCost <= 0 && marketPrice.SalePriceCost > 0)
                                {
                                    productPrice.SalePriceCost = marketPrice.SalePriceCost;
                                }

                                if (productPrice.MonthlyCost <= 0 && marketPrice.MonthlyCost > 0)
                                {
                                    productPrice.MonthlyCost = marketPrice.MonthlyCost;
                                }

                                if (productPrice.WeeklyCost <= 0 && marketPrice.WeeklyCost > 0)
                                {
                                    productPrice.WeeklyCost = marketPrice.WeeklyCost;
                                }
                            }

                        }
                    }
                }
            }

            return ltRes;
        }


        public async Task<ProductMain?> GetOne(long productMainId, long storeId = -1, bool onlyOnShelf = true)
        {
            // With onlyOnShelf true only Status 1 rows match; passing false returns any product
            // that is not deleted. A miss returns null rather than throwing, unlike
            // CheckAndGetProductMain.
            var product = await _productRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == productMainId && r.DeleteDatetime == null && ((!onlyOnShelf) || r.Status == 1) // 查詢時判斷 是否只能上架才可以讀
                );

            // Overrides are looked up only for a found product and a positive storeId.
            if (product != null && storeId > 0)
            {
                var productPrcies = await GetCustomizeProductPrices(new List<long>() { productMainId }, storeId);
                if (productPrcies.Any())
                {
                    // Only one id was requested, so the first entry is this product's. The same
                    // positive-only replacement rule as ProcessCustomizePrice applies.
                    var productPrice = productPrcies.First();
                    if(productPrice.SalePrice>0)
                            product.SalePrice = productPrice.SalePrice;
                        if(productPrice.MonthlyCharge>0)
                            product.MonthlyCharge = productPrice.MonthlyCharge;
                        if(productPrice.WeeklyCharge>0)
                            product.WeeklyCharge = productPrice.WeeklyCharge;

                        if(productPrice.SalePriceCost>0)
                        product.SalePriceCost = productPrice.SalePriceCost;
                        if(productPrice.MonthlyCost>0)
                        product.MonthlyCost = productPrice.MonthlyCost;
                        if(productPrice.WeeklyCost>0)
                        product.WeeklyCost = productPrice.WeeklyCost;
                }

            }

            return product;
        }


        public async Task<List<ProductRelation>> GetProductRelations(long mainProductId)
        {
            // Returns relations of every type for the main product, with no join to product rows.
            var ltRes = await _relationRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.MainProductId == mainProductId
                    ).ToListAsync();

            return ltRes;
        }

        public async Task<List<ProductRelation>> GetProductRelations(List<long> productMainIds, Enums.ProductRelation.RelationType enRelationType)
        {
            // Matches relation type by its int value; an empty id list gives an empty result.
            var ltRes = await _relationRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && productMainIds.Contains(r.MainProductId) && r.EN_RelationType == (int)enRelationType
                    ).ToListAsync();

            return ltRes;
        }

        public async Task<List<Models.ProductRelation.ListItem>> GetProductRelationList(long mainProductId, long storeId = -1)
        {
            // Wraps the single id so both overloads share one query and one price overlay.
            return await GetProductRelationList(new List<long>() { mainProductId }, storeId);
        }
        /// <summary>
        /// 取得 產品組合 列表
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public async Task<List<Models.ProductRelation.ListItem>> GetProductRelationList(List<long> productMainIds, long storeId = -1)
        {
           // Inner join from each relation's ProductId to the component product, so a relation
           // whose component is deleted or missing is dropped. The component's Status is not
           // checked. Each item combines relation fields with the component's display and price
           // fields.
           var entities =  await _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Join(_relationRepo.ReadOnly().Where(r => r.DeleteDatetime == null && productMainIds.Contains(r.MainProductId)),
                    product => product.Id, relation => relation.ProductId,
                    (_product, _relation) => new Models.ProductRelation.ListItem
                    {
                        Id = _relation.Id,
                        MainProductId = _relation.MainProductId,
                        ProductId = _relation.ProductId,
                        EN_RelationType = _relation.EN_RelationType,
                        BundleQty = _relation.BundleQty,

                        Sort = _product.Sort,
                        ProductCode = _product.ProductCode,
                        ProductName = _product.Name,
                        CoverImage = _product.CoverImage,

                        SalePrice = _product.SalePrice,
                        MonthlyCharge = _product.MonthlyCharge,
                        WeeklyCharge = _product.WeeklyCharge,

                        SalePriceCost = _product.SalePriceCost,
                        MonthlyCost = _product.MonthlyCost,
                        WeeklyCost = _product.WeeklyCost,

                        EN_ProductType = _product.EN_ProductType,

                        CategoryId = _product.CategoryId,
                        EN_Recovery = _product.EN_Recovery,
                        EN_RenewCharged = _product.EN_RenewCharged
                    }
                    ).ToListAsync();

            if (entities.Any())
            {
                // Overrides are looked up by component ProductId, not by MainProductId, so each
                // row shows the component's store or market price. Only positive values replace
                // the joined prices.
                var productPrcies = await GetCustomizeProductPrices(entities.Select(o => o.ProductId).ToList(), storeId);
                if (productPrcies != null && productPrcies.Count > 0)
                {
                    foreach (Models.ProductRelation.ListItem item in entities)
                    {
                        var productPrice = productPrcies.FirstOrDefault(o => o.ProductId == item.ProductId);
                        if (productPrice != null)
                        {
                            if(productPrice.SalePrice>0)
                                item.SalePrice = productPrice.SalePrice;
                            if(productPrice.MonthlyCharge>0)
                                item.MonthlyCharge = productPrice.MonthlyCharge;
                            if(productPrice.WeeklyCharge>0)
                                item.WeeklyCharge = productPrice.WeeklyCharge;

                            if(productPrice.SalePriceCost>0)
                            item.SalePriceCost = productPrice.SalePriceCost;
                            if(productPrice.MonthlyCost>0)
                            item.MonthlyCost = productPrice.MonthlyCost;
                            if(productPrice.WeeklyCost>0)
                            item.WeeklyCost = productPrice.WeeklyCost;
                        }
                    }
                }
            }
            return entities;
        }
        #region 屬性
        /// <summary>
        /// 取 product_attributes 屬性表 by type：enType
        /// </summary>
        /// <param name="enType"></param>
        /// <returns></returns>
        public async Task<List<ProductAttributes>> GetProductAttributes(Enums.ProductAttributes.Type? enType = null)
        {
            // Only enabled, non-deleted attributes are returned; a null enType returns attributes
            // of all types.
            return await _attributesRepo.ReadOnly()
                .Where(r => (enType == null || r.EN_Type == (int)enType) && r.DeleteDatetime == null && r.EN_Status == (int)Enums.ProductAttributes.StatusCode.啟用)
                .ToListAsync();
        }

        /// <summary>
        /// StockQty counts entries of ltStockAll whose SeatWidthAttrId equals the attribute id,
        /// whatever enType is; with no stock list it is 0. Sorting by Sort, then Name, happens in
        /// memory after the query.
        /// </summary>
        public async Task<List<ListItem>> GetltAttributes(Enums.ProductAttributes.Type? enType, List<Stock>? ltStockAll = null)
        {
            return (await this.GetProductAttributes(enType))
                .Select(o => new ListItem
                {
                    Id = o.Id,
                    Sort = o.Sort,
                    Name = o.Name,
                    StockQty = ltStockAll != null ? ltStockAll.Where(s => s.SeatWidthAttrId == o.Id).Count() : 0
                }).OrderBy(o => o.Sort).ThenBy(o => o.Name)
                .ToList();
        }



        /// <summary>
        /// 是否...輪椅系列 by 商品分類id
        /// </summary>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public async Task<bool> IsWheelchair(long categoryId)
        {
            // Reads the configured category id on each call and compares it for exact equality.
            return categoryId == await _sysConfigService.GetCateId_Wheelchair();
        }


        /// <summary>
        /// 返回 座寬属性列表 by 商品id。
        /// </summary>
        /// <param name="productMainId"></param>
        /// <param name="ltStockAll"></param>
        /// <returns></returns>
        public async Task<List<ListItem>?> GetltSeatWidthAttrs(long productMainId, List<Stock>? ltStockAll = null)
        {
            // Uses GetOne with its defaults, so an off-shelf product also gives null. A
            // non-wheelchair product gives null rather than an empty list.
            var product = await this.GetOne(productMainId);
            if (product != null && await this.IsWheelchair(product.CategoryId))
            {
                return await this.GetltAttributes(Enums.ProductAttributes.Type.座寬, ltStockAll);
            }

            return null;
        }
        #endregion

        #region 管理端
        public async Task<dynamic> GetProductListWithStock(Models.Product.Query postBody)
        {
            Debug.AppendLog("\r\n=========================================================================== \r\nProductService.GetProductListWithStock: \r\n===========================================================================", true);

            try
            {
                #region 取主商品
                // 子分類
                var cateIds = _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                    && (postBody.ParentId == null || postBody.ParentId == -1 || r.ParentId == postBody.ParentId)
                    )
                    .Select(r => r.Id);

                // An empty string means no keyword filter; otherwise the trimmed, lower-cased
                // keyword is matched against lower-cased ProductCode or Name, so matching ignores
                // case.
                string keyword = "";
                if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
                {
                    keyword = postBody.Keyword.Trim().ToLower();
                }

                // 條件：主商品
                var query = _productRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && (postBody.ParentId == null || postBody.ParentId == -1 || cateIds.Contains(r.CategoryId))

                        && (postBody.CategoryId == null || postBody.CategoryId == -1 || r.CategoryId == postBody.CategoryId)

                        && (keyword == "" || (keyword.Length > 0 && (r.ProductCode.ToLower().Contains(keyword) || r.Name.ToLower().Contains(keyword))))

                        && _stockRepo.ReadOnly().Where(s => s.DeleteDatetime == null
                                && (postBody.SeatWidthAttrs == null
                                    || postBody.SeatWidthAttrs.Count == 0
                                    || postBody.SeatWidthAttrs.Contains(s.SeatWidthAttrId.Value)))
                                .Select(s => s.ProductId).Contains(r.Id)
                    ).OrderBy(r => r.Sort).ThenBy(r => r.Id);
                    
                    // 'x in [a,b,c]' ==> 直接 a.Contains(x) , 因為IN查詢 代表 x從a,b,c集合中,挑一個,只要挑到一個,即結果成立

                Debug.AppendLog(query.ToQueryString(), true);

                // The count runs as its own query before paging. CurrentPage is 1-based: PageSize
                // 20 and CurrentPage 3 skip 40 rows and take the next 20.
                int totalCount = query.Count(); 
                var dt = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();
                #endregion

                var productMainIds = dt.Select(o => o.Id).ToList();

                #region 取 此商品 所有庫存
                // Loads stock rows with Status 100 only for products on this page, so counts below
                // refer to those rows alone.
                var ltStockAll = await _stockRepo.ReadOnly()
                        .Where(r => r.DeleteDatetime == null && (int)r.Status == 100 && productMainIds.Contains(r.ProductId)
                        ).ToListAsync();
                

                // Read once per call and compared with each product's CategoryId in the loop.
                long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                // 取 座寬屬性
                var x = await GetltAttributes(Enums.ProductAttributes.Type.座寬);
                #endregion

                #region 封裝
                var ltItems = new List<Models.Product.ListItem>();
                foreach (var entity in dt)
                {
                    var t = new Models.Product.ListItem();
                    // The item is filled from the entity first; the stock and seat-width fields
                    // are set afterwards.
                    ConvertHelper.Reflection(t, entity);

                    if (ltStockAll != null)
                    {
                        // Starts empty; it is replaced only when the request itself carries
                        // Stocks.
                        t.Stocks = new List<Models.Product.StockItem>();
                        var productStocks = ltStockAll.Where(o => o.ProductId == entity.Id).ToList();

                        #region 取 座寬列表
                        // For wheelchair products, each seat width allowed by the request filter
                        // gets AvailableQty from this product's stock rows, and only widths with a
                        // positive count are added. Example: stock widths 5, 5 and 7 against
                        // attributes 5, 7 and 9 with no filter give 5 with 2 and 7 with 1, and 9
                        // is skipped.
                        if (wheelchairCateId == entity.CategoryId)
                        {
                            t.SeatWidthAttrs = new List<Models.Product.AttributesItem>();
                            foreach (ListItem g in x)
                            {
                                if(postBody.SeatWidthAttrs==null || postBody.SeatWidthAttrs.Count==0 || postBody.SeatWidthAttrs.Contains(g.Id))
                                {
                                    // A wheelchair product with no Status 100 stock ends with an
                                    // empty SeatWidthAttrs list.
                                    if (productStocks != null && productStocks.Count > 0)
                                    {
                                        var attrObj = new Models.Product.AttributesItem
                                        {
                                            Id = g.Id,
                                            Name = g.Name
                                        };

                                        attrObj.AvailableQty = productStocks.Where(o => o.SeatWidthAttrId == attrObj.Id).Count();
                                        // Stocks here are echoed from the request entries for this
                                        // product and width, not read from the database.
                                        if (postBody.Stocks != null && postBody.Stocks.Count > 0)
                                            attrObj.Stocks = postBody.Stocks.Where(o => o.ProductId == entity.Id && o.SeatWidthAttrId == attrObj.Id).ToList();
                                        
                                        if (attrObj.AvailableQty > 0)
                                        {
                                            t.SeatWidthAttrs.Add(attrObj);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other products get one total count of their Status 100 stock rows,
                            // plus the request's stock entries for this product.
                            t.AvailableQty = productStocks.Count();
                            if (postBody.Stocks != null && postBody.Stocks.Count > 0)
                                t.Stocks = postBody.Stocks.Where(o => o.ProductId == entity.Id).ToList();
                        }
                        #endregion
                    }

                    ltItems.Add(t);
                }
                #endregion

                // totalCount is the filtered total before paging, so the page metadata reflects
                // all matches and not just this page.
                return ConvertHelper.GetPageList(ltItems, totalCount, postBody.CurrentPage, postBody.PageSize);
            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows with throw, which keeps the original stack
                // trace for the caller.
                Debug.AppendLog(ex.ToString(), true);
                throw;
            }
        }
        #endregion
    }
}
