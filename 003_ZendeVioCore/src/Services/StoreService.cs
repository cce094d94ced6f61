/*
 * Serves store and market lookups, stock listings for one store, and store referral QR codes,
 * reading every entity through the repositories' ReadOnly() queries. Each stock listing starts
 * from the store's Stock rows filtered by status. It loads the order details and order mains those
 * rows point to and pages the distinct products that own the stock. For each product it builds a
 * StockListItem through StockUtil, which receives the shared lists and picks per product either
 * seat-width attributes or orders, depending on the wheelchair category. The grouped listings add
 * a pre-pass that decides which stock counts as "main" before products are chosen.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Store.Input;
using static ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Store = ZendeVio.Core.Entities.Store;
using Market = ZendeVio.Core.Entities.Market;
using Stock = ZendeVio.Core.Entities.Stock;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderDetailStock = ZendeVio.Core.Entities.OrderDetailStock;

namespace ZendeVio.Core.Services
{
    public class StoreService : IStoreService
    {
        /// <summary>
        /// Every query in this class goes through ReadOnly() on these repositories; none of the
        /// shown methods writes through them.
        /// </summary>
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<Market> _marketRepo;

        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;

        /// <summary>
        /// The product service supplies bundle relations (組合品) and seat-width (座寬) attributes for
        /// the stock listings; the config service supplies the wheelchair category id and the site
        /// root URL used in QR codes.
        /// </summary>
        private readonly IProductService _productService;
        private readonly ISysConfigService _sysConfigService;

        public StoreService(
            IRepository<Store> storeRepo, 
            IRepository<Market> marketRepo,
            IRepository<Stock> stockRepo,
            IRepository<ProductMain> productMainRepo,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IProductService productService,
            ISysConfigService sysConfigService)
        {
            _storeRepo = storeRepo;
            _marketRepo = marketRepo;
            _stockRepo = stockRepo;
            _productMainRepo = productMainRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _productService = productService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// A marketId of -1 disables the market filter, so every active store is returned. Any
        /// other value, including 0, matches only stores with that exact MarketId. A store is kept
        /// only if it is undeleted with Status 1 and its market is also undeleted with Status 1.
        /// The market id subquery becomes an SQL IN, so everything runs as one round trip. Results
        /// are ordered by zip code, then name, then newest id first.
        /// </summary>
        public async Task<List<Models.Store.Output.GetOne>> GetMarketStoreList(long marketId)
        {
            var ltEntity = await _storeRepo.ReadOnly().Where(x => x.DeleteDatetime == null && (marketId == -1 || x.MarketId == marketId) && x.Status == 1 &&
                    _marketRepo.ReadOnly().Where(m => m.DeleteDatetime == null && m.Status == 1).Select(m => m.Id).Contains(x.MarketId))
                    .OrderBy(o => o.ZipCode)
                    .ThenBy(o => o.Name)
                    .ThenByDescending(o => o.Id)
                    .ToListAsync();

            var ltTarget = new List<Models.Store.Output.GetOne>();
            foreach (var m in ltEntity)
            {
                var dto = new Models.Store.Output.GetOne();
                ConvertHelper.Reflection(dto, m);

                ltTarget.Add(dto);
            }

            return ltTarget;
        }        



        /// <summary>
        /// The flag picks one of two disjoint sets. True returns only markets with Is_OemAgency 0,
        /// and false returns only markets with Is_OemAgency 1, never both. Either way, only
        /// undeleted markets with Status 1 are listed.
        /// </summary>
        public async Task<List<Models.Market.Output.GetOne>> GetMarketList(bool ExcludeOem = true)
        {

            var ltEntity = await _marketRepo.ReadOnly().Where(x => x.DeleteDatetime == null && x.Status == 1 &&
            ((ExcludeOem == true && x.Is_OemAgency==0) || ExcludeOem == false && x.Is_OemAgency==1))
                   .OrderByDescending(o => o.Status)
                   .ThenBy(o => o.Name)
                   .ThenByDescending(o => o.Id)
                   .ToListAsync();

            var ltTarget = new List<Models.Market.Output.GetOne>();
            foreach (var m in ltEntity)
            {
                var dto = new Models.Market.Output.GetOne();
                ConvertHelper.Reflection(dto, m);

                ltTarget.Add(dto);
            }

            return ltTarget;
        }

        /// <summary>
        /// A market that is missing, deleted or has a Status other than 1 is reported as NotFound
        /// rather than returned as null.
        /// </summary>
        public async Task<Models.Market.Output.GetOne> GetMarket(long marketId)
        {
            var entity = await _marketRepo.ReadOnly().FirstOrDefaultAsync(x => x.DeleteDatetime == null && x.Status == 1 && x.Id == marketId);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }


            var dto = new Models.Market.Output.GetOne();
            ConvertHelper.Reflection(dto, entity);

            return dto;
        }

        /// <summary>
        /// The store must be undeleted with Status 1, or NotFound is thrown. When MarketId is
        /// positive, the market is looked up by deletion only, not by status. The store then takes
        /// the market's name and its two COD flags. A missing market also throws NotFound. A
        /// MarketId of 0 or less skips the enrichment and leaves MarketName at its default.
        /// </summary>
        public async Task<Models.Store.Output.GetOne> GetStore(long storeId)
        {
            var entity = await _storeRepo.ReadOnly().FirstOrDefaultAsync(x => x.DeleteDatetime == null && x.Status == 1 && x.Id == storeId);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var dto = new Models.Store.Output.GetOne();
            ConvertHelper.Reflection(dto, entity);

            if (dto.MarketId > 0) {
                var market = await _marketRepo.ReadOnly().FirstOrDefaultAsync(x => x.DeleteDatetime == null && x.Id == dto.MarketId);
                if (market == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                dto.MarketName = market.Name;

                dto.Is_CodConsumableFee = market.Is_CodConsumableFee;
                dto.Is_CodFreight = market.Is_CodFreight;

            }


            return dto;
        }

        /// <summary>
        /// Lists products that have stock with status 900 in the given store, logging each
        /// generated SQL through Debug.AppendLog. Paging counts distinct products, not stock rows.
        /// For example, PageSize 20 and CurrentPage 3 skip 40 products and take the next 20, while
        /// totalRow holds the full product count.
        /// </summary>
        public async Task<object> GetDisplayStockList(GetStockList postBody)
        {

            Debug.AppendLog("=======================StoreController.GetDisplayStockList=======================");

            var qStock = _stockRepo.ReadOnly()
                        .Where(r => r.DeleteDatetime == null && r.StoreId == postBody.StoreId && r.Status == 900);
            Debug.AppendLog($" === ltStockAll: {qStock.ToQueryString()}");

            var ltStockAll = await qStock.ToListAsync();




            var ltFormat = new List<Models.Store.Output.StockListItem>();
            int totalRow = 0;

            // With no matching stock, totalRow stays 0 and an empty list is still wrapped by
            // GetPageList, so the caller gets an empty page instead of null.
            if (ltStockAll != null && ltStockAll.Count > 0)
            {
                var qProductAll = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => o.ProductId).Contains(r.Id))
                    .OrderBy(o => o.Name)
                    .ThenByDescending(o => o.Id);
                Debug.AppendLog(qProductAll.ToQueryString());
                totalRow = qProductAll.Count();
                var ltProductAll = await qProductAll.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

                // First collects the order ids of details that stock points at (cast to long? so
                // the nullable OrderDetailId can be compared). It then loads every undeleted
                // detail of those orders, so sibling lines of the same order come along for
                // StockUtil.
                var qStockDetail = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => (long?)o.OrderDetailId).Contains((long?)r.Id)).Select(o=>o.OrderId);
                var qDetailAll = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStockDetail.Contains(r.OrderId));
                Debug.AppendLog($" === ltOrderDetailAll: {qDetailAll.ToQueryString()}");

                var ltOrderDetailAll = await qDetailAll.ToListAsync();                

                // Order mains are filtered only by id, so deleted order mains are still included
                // here.
                var qOrderMain = _orderMainRepo.ReadOnly().Where(r =>  qDetailAll.Select(o=>o.OrderId).Contains(r.Id));
                Debug.AppendLog($" === ltOrderMainAll: {qOrderMain.ToQueryString()}");
                var ltOrderMainAll = await qOrderMain.ToListAsync();

                var ltProductId = ltProductAll.Select(o => o.Id).ToList();                
                // Bundle relations are fetched only for the products on the current page, while
                // stock, details and orders cover the whole store.
                var ltBundlesAll = await _productService.GetProductRelations(ltProductId, Enums.ProductRelation.RelationType.組合品);

                Debug.AppendLog("-----------------------BundlesAll-----------------------");

                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

                var wheelchairCategoryId = await _sysConfigService.GetCateId_Wheelchair();

                foreach (var productObj in ltProductAll)
                {                        
                    Debug.AppendLog("================Product================");
                    Debug.AppendLog($"{productObj.Id}.{productObj.Name}");
                    // StockUtil receives the store-wide lists plus one product and does the
                    // per-product filtering itself; a new instance is built for every product.
                    var _stockUtil = new Helpers.Store.TransformTo.StockUtil() { productObj = productObj, ltOrderMainAll = ltOrderMainAll, ltOrderDetailAll = ltOrderDetailAll, ltStockAll = ltStockAll, ltBundlesAll = ltBundlesAll, ltSeatWidthAttrAll = ltSeatWidthAttrAll }; 

                    ltFormat.Add(new Models.Store.Output.StockListItem()
                    {
                        ProductId = productObj.Id,
                        ProductCode = productObj.ProductCode,
                        ProductName = productObj.Name,
                        CoverImage = productObj.CoverImage,
                        Status = productObj.Status,
                        ltSeatWidthAttrs = productObj.CategoryId == wheelchairCategoryId ? _stockUtil.GetltSeatWidthAttrs() : null,
                        ltOrders = productObj.CategoryId == wheelchairCategoryId ? null : _stockUtil.GetltOrders(),
                    });
                }
            }


            var pageList = ConvertHelper.GetPageList(ltFormat, totalRow, postBody.CurrentPage, postBody.PageSize);

            return pageList;

        }

        /// <summary>
        /// Renting stock is any status above 301 except 900, 1000, 5000 and 9999. For example, 301
        /// and 900 are left out, while 302 is kept. The remaining pipeline matches
        /// GetDisplayStockList, without the query logging.
        /// </summary>
        public async Task<object> GetRentingStockList(GetStockList postBody)
        {
            // These excluded codes are sent into the query as a parameter list and translated to a
            // NOT IN.
            var ltExcludeStatus = new List<short>() { 900, 1000, 5000, 9999 };
            var qStock = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == postBody.StoreId && r.Status > 301 &&
            !ltExcludeStatus.Contains(r.Status)
            );

            var ltStockAll = await qStock.ToListAsync();




            var ltFormat = new List<Models.Store.Output.StockListItem>();
            int totalRow = 0;

            if (ltStockAll != null && ltStockAll.Count > 0)
            {
                var qProductAll = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => o.ProductId).Contains(r.Id))
                    .OrderBy(o => o.Name)
                    .ThenByDescending(o => o.Id);
                totalRow = qProductAll.Count();
                var ltProductAll = await qProductAll.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

                var qStockDetail = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => (long?)o.OrderDetailId).Contains((long?)r.Id)).Select(o => o.OrderId);
                var qDetailAll = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStockDetail.Contains(r.OrderId));
                var ltOrderDetailAll = await qDetailAll.ToListAsync();

                var qOrderMain = _orderMainRepo.ReadOnly().Where(r => qDetailAll.Select(o => o.OrderId).Contains(r.Id));
                var ltOrderMainAll = await qOrderMain.ToListAsync();

                var ltProductId = ltProductAll.Select(o => o.Id).ToList();
                var ltBundlesAll = await _productService.GetProductRelations(ltProductId, Enums.ProductRelation.RelationType.組合品);

                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

                var wheelchairCategoryId = await _sysConfigService.GetCateId_Wheelchair();

                foreach (var productObj in ltProductAll)
                {
                    var _stockUtil = new Helpers.Store.TransformTo.StockUtil() { productObj = productObj, ltOrderMainAll = ltOrderMainAll, ltOrderDetailAll = ltOrderDetailAll, ltStockAll = ltStockAll, ltBundlesAll = ltBundlesAll, ltSeatWidthAttrAll = ltSeatWidthAttrAll };

                        ltFormat.Add(new Models.Store.Output.StockListItem()
                        {
                            ProductId = productObj.Id,
                            ProductCode = productObj.ProductCode,
                            ProductName = productObj.Name,
                            CoverImage = productObj.CoverImage,
                            Status = productObj.Status,
                            ltSeatWidthAttrs = productObj.CategoryId == wheelchairCategoryId ? _stockUtil.GetltSeatWidthAttrs() : null,
                            ltOrders = productObj.CategoryId == wheelchairCategoryId ? null : _stockUtil.GetltOrders(),
                        });
                    
                }
            }


            var pageList = ConvertHelper.GetPageList(ltFormat, totalRow, postBody.CurrentPage, postBody.PageSize);

            return pageList;
        }

        /// <summary>
        /// Display groups use status 900 stock and let combo sub-lines be flattened into the main
        /// branch.
        /// </summary>
        public async Task<object> GetDisplayStockGroups(GetStockList postBody)
        {
            var qStock = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == postBody.StoreId && r.Status == 900);
            return await BuildMainProductStockList(qStock, postBody, true);
        }

        /// <summary>
        /// Renting groups use the same status rule as GetRentingStockList but do not flatten combo
        /// sub-lines, so only outer and promoted stock become main.
        /// </summary>
        public async Task<object> GetRentingStockGroups(GetStockList postBody)
        {
            var ltExcludeStatus = new List<short>() { 900, 1000, 5000, 9999 };
            var qStock = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == postBody.StoreId && r.Status > 301 && !ltExcludeStatus.Contains(r.Status));
            return await BuildMainProductStockList(qStock, postBody, false);
        }

        /// <summary>
        /// Classifies the store's stock into a set of main stock ids and pages only the products
        /// that own main stock. For each product it passes the classification, the set numbers and
        /// each main stock's root order detail to StockUtil. Details with EN_Status 9999 are
        /// excluded before classification. A stock pointing at such a detail is therefore absent
        /// from the detail dictionary and can never become main.
        /// </summary>
        private async Task<object> BuildMainProductStockList(IQueryable<Stock> qStock, GetStockList postBody, bool flattenCombinedSubs)
        {
            var ltStockAll = await qStock.ToListAsync();

            var ltFormat = new List<Models.Store.Output.StockListItem>();
            int totalRow = 0;

            if (ltStockAll != null && ltStockAll.Count > 0)
            {
                // For each stock, the SetNo is taken from its OrderDetailStock row with the
                // highest Id, so the most recent link wins. Stock without any link row has no
                // entry.
                var ltOrderDetailStock = await _orderDetailStockRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltStockAll.Select(s => s.Id).Contains(r.StockId))
                    .ToListAsync();
                var ltSetNoByStockId = ltOrderDetailStock
                    .GroupBy(r => r.StockId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First().SetNo);

                // OrderDetail batch count can exceed SQL Express 1 MB result limit for large stores.
                // Prefer loading only OrderDetails referenced by Stock, then their parent OrderMains.
                var ltStockDetailIds = ltStockAll.Select(s => s.OrderDetailId)
                    .Where(id => id.HasValue).Select(id => id.Value).Distinct().ToList();
                // Only the distinct order ids are fetched in this step; the second query then
                // loads full details for those orders only.
                var ltStockDetailOrderIds = await _orderDetailRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && ltStockDetailIds.Contains(r.Id))
                    .Select(r => r.OrderId).Distinct().ToListAsync();
                var ltOrderDetailAll = await _orderDetailRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                             && r.EN_Status != 9999
                             && ltStockDetailOrderIds.Contains(r.OrderId))
                    .ToListAsync();
                // Order mains are matched by the same order id list, without a deletion filter.
                var ltOrderMainAll = await _orderMainRepo.ReadOnly()
                    .Where(r => ltStockDetailOrderIds.Contains(r.Id))
                    .ToListAsync();

                // Details are keyed by Id, so the lookups below run in memory instead of
                // re-querying per stock.
                var ltDetailById = ltOrderDetailAll.ToDictionary(d => d.Id);

                // Ids of details that at least one stock points at. This is used to tell an
                // accessory line without stock apart from one with stock.
                var ltDetailIdsHavingStock = new HashSet<long>(
                    ltStockAll.Where(s => s.OrderDetailId.HasValue).Select(s => s.OrderDetailId.Value));

                // 外帶的 Stock（ParentProductId == -1 的 detail）
                var ltOuterStockIds = ltStockAll
                    .Where(s => s.OrderDetailId.HasValue
                             && ltDetailById.TryGetValue(s.OrderDetailId.Value, out var d)
                             && d.ParentProductId == -1)
                    .Select(s => s.Id).ToHashSet();

                // 純「附屬品」detail：ParentProductId == -1 且沒有任何關聯 Stock
                var ltExtraAccessoryDetails = ltOrderDetailAll
                    .Where(d => d.ParentProductId == -1 && !ltDetailIdsHavingStock.Contains(d.Id))
                    .ToList();

                // Among the stockless accessory details, only products of type 200 are treated as
                // combined products. Their bundle relations are then mapped from the main product
                // id to the set of component product ids. A null relation result becomes an empty
                // map, so the loop below simply finds nothing.
                var combinedProductIds = ltExtraAccessoryDetails
                    .Select(d => d.ProductId).Distinct().ToList();
                var combinedProducts = await _productMainRepo.ReadOnly()
                    .Where(p => combinedProductIds.Contains(p.Id) && p.EN_ProductType == 200)
                    .Select(p => p.Id).ToListAsync();
                var combinedProductIdSet = new HashSet<long>(combinedProducts);

                var ltParentProductRelations = await _productService.GetProductRelations(combinedProducts, Enums.ProductRelation.RelationType.組合品);
                var parentRelMap = ltParentProductRelations?.GroupBy(r => r.MainProductId)
                    .ToDictionary(g => g.Key, g => g.Select(r => r.ProductId).ToHashSet())
                    ?? new Dictionary<long, HashSet<long>>();

                // body 商品的 Stock.OrderDetailId 直接指向 body 子 detail 而非盒父 detail。
                // 這裡掃這些子 detail，把「指向 body」的 Stock 合併進 mainStockIds。
                var promotedDetailIds = new HashSet<long>();
                // Example trace: order 10 has detail 100 for combined product P with no stock, and
                // detail 101 with ParentOrderDetailId 100 for product Q, where Q is a component of
                // P. Detail 101 is promoted, so any stock whose OrderDetailId is 101 joins the
                // main branch.
                foreach (var mainDetail in ltExtraAccessoryDetails)
                {
                    if (combinedProductIdSet.Contains(mainDetail.ProductId)
                        && parentRelMap.TryGetValue(mainDetail.ProductId, out var bodyProductIds))
                    {
                        foreach (var child in ltOrderDetailAll.Where(d =>
                            d.OrderId == mainDetail.OrderId
                            && d.ParentOrderDetailId == mainDetail.Id
                            && bodyProductIds.Contains(d.ProductId)))
                        {
                            promotedDetailIds.Add(child.Id);
                        }
                    }
                }
                var promotedStockIds = ltStockAll
                    .Where(s => s.OrderDetailId.HasValue
                             && promotedDetailIds.Contains(s.OrderDetailId.Value))
                    .Select(s => s.Id).ToHashSet();

                // 主分支：外帶的 Stock 加上指向套裝 body 子 detail 的 Stock
                var mainStockIds = new HashSet<long>(ltOuterStockIds);
                mainStockIds.UnionWith(promotedStockIds);

                // When flattening, stock on any detail whose ParentProductId is positive and names
                // a type 200 product joins the main branch. That parent may come from the
                // stockless accessory set or from the type check on all parent product ids.
                if (flattenCombinedSubs)
                {
                    var flatComboParentIds = ltOrderDetailAll
                        .Where(d => d.ParentProductId > 0).Select(d => d.ParentProductId).Distinct().ToList();

                    var flatComboProducts = await _productMainRepo.ReadOnly()
                        .Where(p => flatComboParentIds.Contains(p.Id) && p.EN_ProductType == 200)
                        .Select(p => p.Id).ToListAsync();
                    var flatComboProductIdSet = new HashSet<long>(flatComboProducts);

                    var flatComboStockIds = ltStockAll
                        .Where(s => s.OrderDetailId.HasValue
                                 && ltDetailById.TryGetValue(s.OrderDetailId.Value, out var d)
                                 && d.ParentProductId > 0
                                 && (combinedProductIdSet.Contains(d.ParentProductId) || flatComboProductIdSet.Contains(d.ParentProductId)))
                        .Select(s => s.Id).ToHashSet();

                    mainStockIds.UnionWith(flatComboStockIds);
                }

                // Only products owning main stock are paged, so a product whose stock all sits on
                // ordinary sub-lines does not appear as a row.
                var mainStockProductIds = ltStockAll
                    .Where(s => mainStockIds.Contains(s.Id))
                    .Select(s => s.ProductId).Distinct().ToList();

                // Stock.Id → owner OrderDetail.Id (parent if detail has parent, else itself)
                var ltMainStockRootOrderDetailId = ltStockAll
                    .Where(s => mainStockIds.Contains(s.Id) && s.OrderDetailId.HasValue && ltDetailById.ContainsKey(s.OrderDetailId.Value))
                    .ToDictionary(s => s.Id, s =>
                    {
                        // The root is the parent detail when ParentOrderDetailId is not -1,
                        // otherwise the detail itself. For example, stock on detail 101 with
                        // parent 100 maps to 100, and stock on detail 100 maps to 100. Main stock
                        // whose detail was not loaded gets no entry.
                        var d = ltDetailById[s.OrderDetailId.Value];
                        return d.ParentOrderDetailId != -1 ? d.ParentOrderDetailId : d.Id;
                    });

                // This listing orders products by Sort, then Id, unlike the Name ordering of the
                // older lists; totalRow is again the product count.
                var qProductAll = _productMainRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null && mainStockProductIds.Contains(r.Id))
                    .OrderBy(r => r.Sort)
                    .ThenBy(r => r.Id);
                totalRow = qProductAll.Count();
                var ltProductAll = await qProductAll.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

                var ltBundlesAll = await _productService.GetProductRelations(ltProductAll.Select(o => o.Id).ToList(), Enums.ProductRelation.RelationType.組合品);

                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

                var wheelchairCategoryId = await _sysConfigService.GetCateId_Wheelchair();

                // The lookup covers every product that has stock in the store, not just the page.
                // StockUtil can therefore resolve names of products that are not themselves
                // listed.
                var allStockProductIds = ltStockAll.Select(s => s.ProductId).Distinct().ToList();
                var ltProductLookup = await _productMainRepo.ReadOnly()
                    .Where(p => allStockProductIds.Contains(p.Id))
                    .ToListAsync();

                foreach (var productObj in ltProductAll)
                {
                    var _stockUtil = new Helpers.Store.TransformTo.StockUtil() { productObj = productObj, ltOrderMainAll = ltOrderMainAll, ltOrderDetailAll = ltOrderDetailAll, ltStockAll = ltStockAll, ltBundlesAll = ltBundlesAll, ltSeatWidthAttrAll = ltSeatWidthAttrAll, ltProductLookup = ltProductLookup, ltMainStockIds = mainStockIds, ltMainStockRootOrderDetailId = ltMainStockRootOrderDetailId, ltSetNoByStockId = ltSetNoByStockId };

                    ltFormat.Add(new Models.Store.Output.StockListItem()
                    {
                        ProductId = productObj.Id,
                        ProductCode = productObj.ProductCode,
                        ProductName = productObj.Name,
                        CoverImage = productObj.CoverImage,
                        Status = productObj.Status,
                        ltSeatWidthAttrs = productObj.CategoryId == wheelchairCategoryId ? _stockUtil.GetltSeatWidthAttrs() : null,
                        ltOrders = productObj.CategoryId == wheelchairCategoryId ? null : _stockUtil.GetltOrders(),
                    });
                }
            }

            return ConvertHelper.GetPageList<Models.Store.Output.StockListItem>(ltFormat, totalRow, postBody.CurrentPage, postBody.PageSize);            
        }

        /// <summary>
        /// Unlike GetStore, this ignores Status and returns null instead of throwing when no
        /// undeleted store has the id.
        /// </summary>
        public async Task<Store> GetOne(long id)
        {
            return await _storeRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        }

        /// <summary>
        /// Returns null when no undeleted market has the id; Status is not checked.
        /// </summary>
        public async Task<Market> GetOneMarket(long id)
        {
            return await _marketRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
        }
        /// <summary>
        /// The code is split by StoreHelper into a referrer code and a store id, and both must
        /// match the same undeleted store. A null or empty code, an empty referrer part or a store
        /// id of 0 or less returns null. A well-formed code with no matching store throws NotFound
        /// instead.
        /// </summary>
        public async Task<Store> GetByRefCode(string code)
        {
            if (code != null && code.Length > 0)
            {
                var refCode = StoreHelper.GetReferrerCode(code);
                var storeId = StoreHelper.GetStoreIdByReferrerCode(code);

                if (refCode.Length > 0 && storeId > 0)
                {
                    var store = await _storeRepo.ReadOnly().FirstOrDefaultAsync(r => r.ReferrerCode == refCode && r.Id == storeId && r.DeleteDatetime == null);

                    if (store == null)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    }

                    return store;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when both ids are 0 or less, not a query over all stores, so callers must
        /// handle null. Otherwise it returns a deferred id query: marketId 2 with storeId 0 gives
        /// every store of market 2. Both ids set give that store only if it belongs to that market.
        /// </summary>
        public IQueryable<long> GetStoreIds(long marketId, long storeId)
        {
            IQueryable<long> IQStoreIds = null;

            if (marketId > 0 || storeId > 0)
            {
                IQStoreIds = _storeRepo.ReadOnly()
                        .Where(r => r.DeleteDatetime == null &&
                                (marketId <= 0 || marketId > 0 && r.MarketId == marketId) && // 不分市場 
                                (storeId <= 0 || storeId > 0 && r.Id == storeId)) //  不分店家
                    .Select(r => r.Id);
            }
            return IQStoreIds;
        }

        /// <summary>
        /// Matches undeleted stores by id through an SQL IN; Status is not checked.
        /// </summary>
        public async Task<List<Store>> GetList(List<long> ltStoreIds)
        {
            return await _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStoreIds.Contains(r.Id)).ToListAsync();
        }
        public async Task<List<Store>> GetStoreAll()
        {
            var qQuery = _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null);

            return await qQuery.ToListAsync();
        }

        public async Task<List<Market>> GetMarketAll()
        {
            var qQuery = _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null);

            return await qQuery.ToListAsync();
        }

        /// <summary>
        /// A null list means every undeleted store. The inner join drops stores whose market is
        /// missing or deleted, so the result can be shorter than the id list.
        /// </summary>
        public async Task<List<Models.Store.Output.StoreWithMarket>> GetStoreWithMarketList(List<long> ltStoreIds = null)
        {
            var qQuery = _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (ltStoreIds == null || ltStoreIds.Contains(r.Id)))
                .Join(
                    _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                    store => store.MarketId,
                    market => market.Id,
                    (_store, _market) => new StoreWithMarket
                    {
                        StoreId = _store.Id,
                        StoreName = _store.Name,
                        ShortName = _store.ShortName,
                        MarketId = _market.Id,
                        MarketName = _market.Name,

                        Is_CodConsumableFee = _market.Is_CodConsumableFee,
                        Is_CodFreight = _market.Is_CodFreight
                    }
                );

            return await qQuery.ToListAsync();
        }

        /// <summary>
        /// Returns null when the store is missing, deleted or its market is missing or deleted,
        /// because the join removed it.
        /// </summary>
        public async Task<Models.Store.Output.StoreWithMarket> GetStoreWithMarket(long storeId)
        {
            return (await GetStoreWithMarketList(new List<long>() { storeId })).FirstOrDefault();

        }

        /// <summary>
        /// 產生 Store 專屬 QRCode QRCode的內容為「storeref 路徑(webRoot + "storeref/" + referrerCode)」
        /// </summary>
        /// <param name="id">Store.Id</param>
        /// <param name="_uploadDirectory"></param>
        /// <param name="size">內容大小(px)</param>
        /// <param name="drawQuietZones">是否需繪制qr code外部白邊</param>
        /// <returns>
        ///   ShortName : 分店地名
        ///   url : storeref 路徑
        ///   png : base64 格式的 QRCode 字串
        /// </returns>
        /// <exception cref="CustomException{ApiStatus}"></exception>
        public async Task<object> GetByQRCode(long id, string _uploadDirectory, int size = 10, bool drawQuietZones = true)
        {
            // The URL is formed by plain concatenation, so webRoot must already end with a slash
            // to produce a path of the form root/storeref/code.
            var webRoot = await _sysConfigService.GetUrlZendeVio();
            var store = await GetOne(id);
            if (store == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The encoded code combines the store id with its ReferrerCode, so the URL identifies
            // both.
            var _referrerCodeEncode = StoreHelper.GetReferrerCodeEncode(store.Id, store.ReferrerCode);
            var _referrerUrl = $"{webRoot}storeref/{_referrerCodeEncode}";

            byte[] bytes = (byte[])QRCodeHelper.GetQRCode(_referrerUrl, size, drawQuietZones);

            // The PNG bytes are returned inline as a base64 data URI, so nothing is written to
            // disk here.
            return new
            {
                ShortName = store.ShortName,
                url = _referrerUrl,
                png = "data:image/png;base64, " + Convert.ToBase64String(bytes)
            };
        }
        /// <summary>
        /// Saves the image bytes as a PNG under a per-day folder named yyyyMMdd inside the upload
        /// directory. The file name is a millisecond timestamp followed by five random characters.
        /// It returns the web path starting with /upload/, not the disk path.
        /// Directory.CreateDirectory does nothing when the folder already exists, so repeated calls
        /// on the same day reuse it.
        /// </summary>
        public object CreateQrCodeImg(byte[] src, string _uploadDirectory)
        {
            // DateTime.Now is local server time, so the folder and file names follow the server's
            // clock and time zone.
            var now = DateTime.Now;
            var date = now.ToString("yyyyMMdd");
            Directory.CreateDirectory(_uploadDirectory + "/" + date);
            var fileId = $"{now.ToString("yyyyMMddHHmmssfff")}{CryptographicHelper.GetSpecificLengthRandomString(5, true)}";
            var extension = ".png";
            var fullFile = $"{_uploadDirectory}/{date}/{fileId}{extension}";

            FileHelper.SaveImg(new MemoryStream(src), fullFile, null, null, 90);

            return $"/upload/{date}/{fileId}{extension}";
        }
    }
}
