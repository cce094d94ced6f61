/*
 * Serves store and market lookups, paged stock listings for a store, referral-code resolution and
 * store QR codes, all read through the injected repositories. StoreService keeps only the injected
 * repositories and services, so each call stands alone and needs no call order. The two stock
 * listings pass the stock filter on as an unexecuted query. It becomes a subquery inside the
 * product, order-detail and order queries, and the loaded lists go to StockUtil for each product
 * on the page. Single-item lookups split into two kinds: GetStore and GetMarket require Status 1
 * and throw NotFound, while GetOne and GetOneMarket return null.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
 
using System.Collections.Generic;
using ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Models.Store.Input;
using System;
using System.IO;
using System.Linq;
using static ZendeVio.Core.Enums.OrderMain;
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.Order.Input;
using System.Threading.Tasks;
using ZendeVio.Core.Models.Bundles.Output;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Implements IStoreService by pairing repository queries with helpers for paging, referral
    /// codes and QR images.
    /// </summary>
    public class StoreService : IStoreService
    {
        /// <summary>
        /// Each repository is used through ReadOnly() in the code below, so nothing here writes
        /// through them.
        /// </summary>
        private readonly IRepository<ZendeVio.Core.Entities.Store> _storeRepo;
        private readonly IRepository<ZendeVio.Core.Entities.Market> _marketRepo;
        private readonly IRepository<ZendeVio.Core.Entities.Stock> _stockRepo;
        private readonly IRepository<ZendeVio.Core.Entities.ProductMain> _productMainRepo;
        private readonly IRepository<ZendeVio.Core.Entities.OrderMain> _orderMainRepo;
        private readonly IRepository<ZendeVio.Core.Entities.OrderDetail> _orderDetailRepo;
        private readonly IProductService _productService;
        private readonly ISysConfigService _sysConfigService;

        /// <summary>
        /// Stores the injected dependencies as they are passed in.
        /// </summary>
        public StoreService(
            IRepository<ZendeVio.Core.Entities.Store> storeRepo,
            IRepository<ZendeVio.Core.Entities.Market> marketRepo,
            IRepository<ZendeVio.Core.Entities.Stock> stockRepo,
            IRepository<ZendeVio.Core.Entities.ProductMain> productMainRepo,
            IRepository<ZendeVio.Core.Entities.OrderMain> orderMainRepo,
            IRepository<ZendeVio.Core.Entities.OrderDetail> orderDetailRepo,

            IProductService productService,
            ISysConfigService sysConfigService
        )
        {
            _storeRepo = storeRepo;
            _marketRepo = marketRepo;
            _stockRepo = stockRepo;
            _productMainRepo = productMainRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;

            _productService = productService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// Returns active, non-deleted stores, sorted by zip code, then name, then newest id first.
        /// Any marketId of zero or below drops the market filter, so 0 returns active stores from
        /// every market.
        /// </summary>
        public async Task<List<GetOne>> GetMarketStoreList(long marketId)
        {
            var qStoreAll = await _storeRepo.ReadOnly()
                                              .Where(r => r.DeleteDatetime == null && r.Status == 1 &&
                                                         (marketId<=0 || (marketId > 0 && r.MarketId == marketId)))
                                              .OrderByDescending(r => r.Status)
                                              .ThenBy(r => r.ZipCode)
                                              .ThenBy(r => r.Name)
                                              .ThenByDescending(r => r.Id)
                                              .ToListAsync();

            List<GetOne> _marketStoreList = new List<GetOne>();

            foreach (var _store in qStoreAll)
            {
                // One output model per entity, filled by Reflection from the loaded store row.
                GetOne _model = new GetOne();

                _model.Reflection(_store);

                _marketStoreList.Add(_model);
            }

            return _marketStoreList;
        }

        /// <summary>
        /// ExcludeOem picks between two exclusive sets rather than widening the result: true
        /// returns only markets with Is_OemAgency 0, false returns only markets with Is_OemAgency
        /// 1. A market with any other Is_OemAgency value is returned by neither.
        /// </summary>
        public async Task<List<ZendeVio.Core.Models.Market.Output.GetOne>> GetMarketList(bool ExcludeOem = true)
        {
            var ltMarket = await _marketRepo.ReadOnly()
                                       .Where(x => x.DeleteDatetime == null &&
                                                  x.Status == 1 &&
                                                  ((ExcludeOem && x.Is_OemAgency == 0) ||
                                                  (ExcludeOem == false && x.Is_OemAgency == 1))
                                        )
                                       .OrderByDescending(o => o.Status)
                                       .ThenBy(o => o.Name)
                                       .ThenBy(o => o.Id)
                                       .ToListAsync();

            List<ZendeVio.Core.Models.Market.Output.GetOne> reVal = new List<ZendeVio.Core.Models.Market.Output.GetOne>();

            foreach (var market in ltMarket)
            {
                ZendeVio.Core.Models.Market.Output.GetOne model = new ZendeVio.Core.Models.Market.Output.GetOne();
                model.Reflection(market);
                reVal.Add(model);
            }

            return reVal;
        }

        /// <summary>
        /// Only an active (Status 1), non-deleted market counts as found. Any other case throws
        /// NotFound instead of returning null.
        /// </summary>
        public async Task<ZendeVio.Core.Models.Market.Output.GetOne> GetMarket(long marketId)
        {
            var o = await _marketRepo.ReadOnly()
                                       .Where(x => x.DeleteDatetime == null &&
                                               x.Status == 1 &&
                                               x.Id == marketId
                                       )
                                       .FirstOrDefaultAsync();

            if (o == null) { throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }

            ZendeVio.Core.Models.Market.Output.GetOne _store = new ZendeVio.Core.Models.Market.Output.GetOne();
            _store.Reflection(o);

            return _store;

        }

        /// <summary>
        /// Loads an active store and, when it has a MarketId above zero, adds the market name and
        /// the two COD flags from that market.
        /// </summary>
        public async Task<ZendeVio.Core.Models.Store.Output.GetOne> GetStore(long storeId)
        {
            var o = await _storeRepo.ReadOnly()
                                       .Where(x => x.DeleteDatetime == null &&
                                               x.Status == 1 &&
                                               x.Id == storeId
                                       )
                                       .FirstOrDefaultAsync();

            if (o == null) { throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }

            ZendeVio.Core.Models.Store.Output.GetOne _store = new ZendeVio.Core.Models.Store.Output.GetOne();
            _store.Reflection(o);

            // A MarketId of zero or below skips the market lookup and leaves MarketName and the
            // COD flags at the model's defaults.
            if (_store.MarketId > 0)
            {
                // Unlike the store lookup, this market query does not require Status 1, so an
                // inactive market that is not deleted still fills the fields.
                var _market = await _marketRepo.ReadOnly()
                                       .Where(x => x.DeleteDatetime == null  &&
                                               x.Id == _store.MarketId
                                       )
                                       .FirstOrDefaultAsync();

                // A store that points at a deleted or missing market fails the whole call with
                // NotFound rather than returning a partial model.
                if (_market == null) { throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }

                _store.MarketName = _market.Name;
                _store.Is_CodConsumableFee = _market.Is_CodConsumableFee;
                _store.Is_CodFreight = _market.Is_CodFreight;
            }

            return _store;

        }

        /// <summary>
        /// Pages over distinct products that have stock at the store with status 投放中, not over
        /// stock rows. For each product on the page, it builds either seat-width data (wheelchair
        /// category) or order data (any other category).
        /// </summary>
        public async Task<object> GetDisplayStockList(GetStockList postBody)
        {
            Velvevio.Debug.AppendLog("=======================StoreController.GetDisplayStockList=======================", true);

            // Kept as an IQueryable on purpose: the queries below embed it as a subquery, so the
            // database repeats the same stock filter in each of them.
            var qStock = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null &&
                                                          r.StoreId == postBody.StoreId &&
                                                          r.Status == (short)ZendeVio.Core.Enums.Stock.StockStatus.投放中);

            Velvevio.Debug.AppendLog(" === ltStockAll: " + qStock.ToQueryString());

            var ltStockAll = await qStock.ToListAsync();

            List<StockListItem> ltStockList = new List<StockListItem>();

            int TotalCount = 0;

            // With no matching stock, the method skips all further queries and returns an empty
            // page with TotalCount 0.
            if (ltStockAll != null && ltStockAll.Count > 0)
            {
                var qProductAll = _productMainRepo.ReadOnly()
                                              .Where(r =>
                                                       r.DeleteDatetime == null && qStock.Select(o => o.ProductId).Contains(r.Id)
                                              )
                                              .OrderBy(p=> p.Name)
                                              .ThenByDescending(p => p.Id);

                Velvevio.Debug.AppendLog(qProductAll.ToQueryString());

                // TotalCount counts every matching product before paging, so the page helper can
                // work out the page count from it.
                TotalCount = qProductAll.Count();

                // Zero-based offset from a one-based page number: PageSize 10 and CurrentPage 3
                // skip 20 products and take products 21 to 30.
                var ltProductAll = await qProductAll.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();


                // First finds the order details that the store's stock rows point at through
                // OrderDetailId.
                var qStockDetail = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => o.OrderDetailId).Contains(r.Id));

                // Then widens to every non-deleted detail in the same orders, so sibling lines of
                // each order are loaded too, not just the stocked line.
                var qDetailAll = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStockDetail.Select(o => o.OrderId).Contains(r.OrderId));
                Velvevio.Debug.AppendLog(" === ltOrderDetailAll: " + qDetailAll.ToQueryString());
                var ltOrderDetailAll = await qDetailAll.ToListAsync();

                // Order headers are matched only by the ids found in those details. No
                // DeleteDatetime condition is applied here.
                var qOrderAll = _orderMainRepo.ReadOnly().Where(r => qDetailAll.Select(o => o.OrderId).Contains(r.Id));
                Velvevio.Debug.AppendLog(" === ltOrderMainAll: " + qOrderAll.ToQueryString());
                var ltOrderMainAll = await qOrderAll.ToListAsync();

                // Bundle relations are fetched only for the products on the current page, while
                // stock, detail and order lists cover the whole store.
                var ltBundlesAll = await _productService.GetProductRelations(ltProductAll.Select(o => o.Id).ToList(), Enums.ProductRelation.RelationType.組合品);

                Velvevio.Debug.AppendLog($"-----------------------BundlesAll-----------------------");

                // All seat-width attributes are loaded once and shared by every product on the
                // page.
                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

                var WheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();

                foreach (var product in ltProductAll)
                {
                    Velvevio.Debug.AppendLog("================Product================");
                    Velvevio.Debug.AppendLog(product.Id + "." + product.Name);

                    // Gets the same shared lists for every product. The product in productObj is
                    // the only part that changes per iteration.
                    var ConvertStock = new Helpers.Store.TransformTo.StockUtil
                    {
                        productObj = product,
                        ltOrderMainAll = ltOrderMainAll,
                        ltOrderDetailAll = ltOrderDetailAll,
                        ltStockAll = ltStockAll,
                        ltBundlesAll = ltBundlesAll,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };

                    // Exactly one of ltSeatWidthAttrs and ltOrders is filled: wheelchair-category
                    // products get seat-width data and null orders, and every other product gets
                    // the reverse.
                    ltStockList.Add(
                        new StockListItem
                        {
                            ProductId = product.Id,
                            ProductCode = product.ProductCode,
                            ProductName = product.Name,
                            CoverImage = product.CoverImage,
                            Status = product.Status,

                            ltSeatWidthAttrs = product.CategoryId == WheelchairCateId ? ConvertStock.GetltSeatWidthAttrs() : null,
                            ltOrders = product.CategoryId == WheelchairCateId ? null : ConvertStock.GetltOrders(),

                        }
                    );
                }

            }
            // Wraps the page items with the total and the paging values that were sent in.
            return ConvertHelper.GetPageList<StockListItem>(ltStockList, TotalCount, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// Same flow as GetDisplayStockList but with a different stock filter, and without the
        /// per-product debug logging.
        /// </summary>
        public async Task<object> GetRentingStockList(GetStockList postBody)
        {
            Velvevio.Debug.AppendLog("=======================StoreController.GetRentingStockList=======================", true);

            // These four statuses are removed even when their numeric value is above 預約.
            List<short> ltExcludeStatus = new List<short> { (short)ZendeVio.Core.Enums.Stock.StockStatus.異常停用,
                                                            (short)ZendeVio.Core.Enums.Stock.StockStatus.結束,
                                                            (short)ZendeVio.Core.Enums.Stock.StockStatus.已釘選,
                                                            (short)ZendeVio.Core.Enums.Stock.StockStatus.尚未釘選
                                                           };

            // A row qualifies only when its status is strictly greater than 預約 and is not in the
            // exclusion list. Contains on the local list becomes an IN-style condition in the
            // query.
            var qStock = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null &&
                                                          r.StoreId == postBody.StoreId &&
                                                          r.Status > (short)ZendeVio.Core.Enums.Stock.StockStatus.預約 &&
                                                          ltExcludeStatus.Contains(r.Status) == false);

            var ltStockAll = await qStock.ToListAsync();

            List<StockListItem> ltStockList = new List<StockListItem>();

            int TotalCount = 0;

            // An empty stock result skips every later query and yields an empty page with
            // TotalCount 0.
            if (ltStockAll != null && ltStockAll.Count > 0)
            {
                var qProductAll = _productMainRepo.ReadOnly()
                                              .Where(r =>
                                                       r.DeleteDatetime == null && qStock.Select(o => o.ProductId).Contains(r.Id)
                                              )
                                              .OrderBy(p => p.Name)
                                              .ThenByDescending(p => p.Id);

                Velvevio.Debug.AppendLog(qProductAll.ToQueryString());

                TotalCount = qProductAll.Count();

                // Same one-based paging as the display list: the offset is PageSize times
                // (CurrentPage minus 1).
                var ltProductAll = await qProductAll.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();


                // Details referenced by the stock rows, then every detail of the same orders, then
                // those orders' headers, each as a subquery on the stock filter.
                var qStockDetail = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStock.Select(o => o.OrderDetailId).Contains(r.Id));

                var qDetailAll = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && qStockDetail.Select(o => o.OrderId).Contains(r.OrderId));
                Velvevio.Debug.AppendLog(" === ltOrderDetailAll: " + qDetailAll.ToQueryString());
                var ltOrderDetailAll = await qDetailAll.ToListAsync();

                var qOrderAll = _orderMainRepo.ReadOnly().Where(r => qDetailAll.Select(o => o.OrderId).Contains(r.Id));
                Velvevio.Debug.AppendLog(" === ltOrderMainAll: " + qOrderAll.ToQueryString());
                var ltOrderMainAll = await qOrderAll.ToListAsync();

                var ltBundlesAll = await _productService.GetProductRelations(ltProductAll.Select(o => o.Id).ToList(), Enums.ProductRelation.RelationType.組合品);

                Velvevio.Debug.AppendLog($"-----------------------BundlesAll-----------------------");

                var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

                var WheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();

                // Builds one list item per product on the page, choosing seat-width data or orders
                // by the wheelchair category id.
                foreach (var product in ltProductAll)
                {
                    var ConvertStock = new Helpers.Store.TransformTo.StockUtil
                    {
                        productObj = product,
                        ltOrderMainAll = ltOrderMainAll,
                        ltOrderDetailAll = ltOrderDetailAll,
                        ltStockAll = ltStockAll,
                        ltBundlesAll = ltBundlesAll,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };

                    ltStockList.Add(
                        new StockListItem
                        {
                            ProductId = product.Id,
                            ProductCode = product.ProductCode,
                            ProductName = product.Name,
                            CoverImage = product.CoverImage,
                            Status = product.Status,

                            ltSeatWidthAttrs = product.CategoryId == WheelchairCateId ? ConvertStock.GetltSeatWidthAttrs() : null,
                            ltOrders = product.CategoryId == WheelchairCateId ? null : ConvertStock.GetltOrders(),

                        }
                    );
                }

            }
            return ConvertHelper.GetPageList<StockListItem>(ltStockList, TotalCount, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// Returns the non-deleted store whatever its Status, or null when none matches. Unlike
        /// GetStore, it does not throw.
        /// </summary>
        public async Task<ZendeVio.Core.Entities.Store> GetOne(long id)
        {
            return await _storeRepo.ReadOnly()
                             .Where(r => r.Id == id
                                    && r.DeleteDatetime == null)
                             .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Non-deleted market by id with no Status filter. Returns null when missing.
        /// </summary>
        public async Task<ZendeVio.Core.Entities.Market> GetOneMarket(long id)
        {
            return await _marketRepo.ReadOnly()
                             .Where(r => r.Id == id
                                    && r.DeleteDatetime == null)
                             .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Null or empty code returns null. A code that StoreHelper cannot turn into both a
        /// non-empty referrer code and a positive store id also returns null. A code that parses
        /// but matches no non-deleted store throws NotFound.
        /// </summary>
        public async Task<ZendeVio.Core.Entities.Store> GetByRefCode(string code)
        {
            // 推薦代碼
            if ((code != null) && (code.Length > 0))
            {
                string refCode = Helpers.StoreHelper.GetReferrerCode(code);

                long storeId = Helpers.StoreHelper.GetStoreIdByReferrerCode(code);

                if ((refCode.Length > 0) && (storeId > 0))
                {
                    // Both parts must agree: the row's ReferrerCode must equal the parsed code and
                    // its Id must equal the parsed store id.
                    var o = await _storeRepo.ReadOnly()
                        .Where(r => r.ReferrerCode == refCode
                               && r.Id == storeId
                               && r.DeleteDatetime == null)
                        .FirstOrDefaultAsync();

                    if (o == null) { throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }

                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an unexecuted query of store ids so callers can embed it in their own queries.
        /// When both ids are zero or below, it returns null instead of a query.
        /// </summary>
        public IQueryable<long> GetStoreIds(long marketId, long storeId)
        {
            IQueryable<long> ltStoreIds = null;
            // Either argument alone narrows the result. Giving both keeps only a store that has
            // that id and also belongs to that market.
            if ((marketId > 0) || (storeId > 0))
            {
                ltStoreIds = _storeRepo.ReadOnly()
                   .Where(r =>
                      r.DeleteDatetime == null &&
                      (marketId <= 0 || (marketId > 0 && r.MarketId == marketId)) &&
                      (storeId <= 0 || (storeId > 0 && r.Id == storeId)))
                   .Select(r => r.Id);
            }
            return ltStoreIds;
        }

        /// <summary>
        /// Loads non-deleted stores whose ids appear in the given list. Ids with no matching row
        /// are simply absent from the result.
        /// </summary>
        public async Task<List<ZendeVio.Core.Entities.Store>> GetList(List<long> ltStoreIds)
        {
            return await _storeRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null &&
                           ltStoreIds.Contains(r.Id)
                    )
                    .ToListAsync();
        }

        /// <summary>
        /// Every non-deleted store regardless of Status or market.
        /// </summary>
        public async Task<List<ZendeVio.Core.Entities.Store>> GetStoreAll()
        {
            return await _storeRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                    )
                    .ToListAsync();
        }

        /// <summary>
        /// Every non-deleted market regardless of Status or OEM flag.
        /// </summary>
        public async Task<List<ZendeVio.Core.Entities.Market>> GetMarketAll()
        {
            return await _marketRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                    )
                    .ToListAsync();
        }

        /// <summary>
        /// Passing null returns all non-deleted stores. The inner join drops any store whose
        /// MarketId has no non-deleted market, so stores without a valid market never appear.
        /// </summary>
        public async Task<List<ZendeVio.Core.Models.Store.Output.StoreWithMarket>> GetStoreWithMarketList(List<long> ltStoreIds = null)
        {
            return await _storeRepo.ReadOnly()
                                   .Where(r => r.DeleteDatetime == null &&
                                               (ltStoreIds == null || (ltStoreIds.Contains(r.Id) == true)))
                                   .Join(_marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                                        store => store.MarketId,
                                        market => market.Id,
                                        (_store, _market) => new ZendeVio.Core.Models.Store.Output.StoreWithMarket
                                        {
                                            StoreId = _store.Id,
                                            StoreName = _store.Name,
                                            ShortName = _store.ShortName,

                                            MarketId = _market.Id,
                                            MarketName = _market.Name,
                                            Is_CodConsumableFee = _market.Is_CodConsumableFee,
                                            Is_CodFreight = _market.Is_CodFreight
                                        })
                                   .ToListAsync();
        }

        public async Task<ZendeVio.Core.Models.Store.Output.StoreWithMarket> GetStoreWithMarket(long storeId)
        {
            // Reuses the list query with a single id. FirstOrDefault yields null when the store is
            // deleted or its market is missing.
            return (await GetStoreWithMarketList(new List<long> { storeId }))
                                    .FirstOrDefault();
        }

        /// <summary>
        /// Builds the store's referral URL from the configured web root plus "storeref/" and the
        /// encoded id and referrer code. It renders that URL as a PNG QR code and returns it inline
        /// as a base64 data URI.
        /// </summary>
        public async Task<object> GetByQRCode(long id, string _uploadDirectory, int size = 10, bool drawQuietZones = true)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            var store = await GetOne(id);

            // GetOne ignores Status, so inactive stores still get a QR code. Only a missing or
            // deleted store throws NotFound.
            if (store == null) { throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound); }

            string qrcode = Helpers.StoreHelper.GetReferrerCodeEncode(store.Id, store.ReferrerCode);

            string url = webRoot + "storeref/" + qrcode;

            // size and drawQuietZones are passed straight to the QR helper.
            byte[] barcode = QRCodeHelper.GetQRCode(url, size, drawQuietZones);

            return new { store.ShortName, url, qrcode = "data:image/png;base64, " + Convert.ToBase64String(barcode) };
        }

        /// <summary>
        /// Writes the image bytes as a PNG into a per-day subfolder of _uploadDirectory and returns
        /// a web path for it.
        /// </summary>
        public object CreateQrCodeImg(byte[] src, string _uploadDirectory)
        {
            // One DateTime.Now value feeds both the folder name and the file name, so the file
            // always lands in the folder for its own timestamp.
            var now = DateTime.Now;
            string dateFolder = now.ToString("yyyyMMdd");

            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // calls on the same day are fine.
            Directory.CreateDirectory(_uploadDirectory + "/" + dateFolder);

            // File name is the timestamp to the millisecond plus 5 random characters from the
            // helper. Two calls in the same millisecond then differ by those characters.
            var fileName = now.ToString("yyyyMMddHHmmssfff") + CryptographicHelper.GetSpecificLengthRandomString(5, true);
            string extension = ".png";

            FileHelper.SaveImg(new MemoryStream(src), $"{_uploadDirectory}/{dateFolder}/{fileName}{extension}", null, null, 90);

            // The returned path always starts with /upload/ followed by the date folder and file
            // name, whatever _uploadDirectory was.
            return ($"/upload/{dateFolder}/{fileName}{extension}");
        }
    }
}
