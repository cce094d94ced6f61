/*
 * Reads and changes stock items: it writes status logs that also move each stock's status, store
 * and order links, and it pages a stock item's history. It also builds the paged product list for
 * stock management and looks up stocks by barcode, product, store or id. History and list queries
 * read through ReadOnly repositories; only the CreateLog overloads write, and ConfirmQC routes its
 * changes through the batch CreateLog. Product relations, reserved order details, the wheelchair
 * category id and seat width attributes come from the injected product, order and config services
 * and are merged in memory.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Helpers.Stock;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.StockService;
using ZendeVio.Core.Models.StockService.Input;
using ZendeVio.Core.Models.StockService.Output;
using ZendeVio.Core.Models.Stock;
using ZendeVio.Core.Models.Stock.Input;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using Su = ZendeVio.Core.Su;
using Stock = ZendeVio.Core.Entities.Stock;
using ProductRelation = ZendeVio.Core.Entities.ProductRelation;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Holds no state besides the injected repositories and services, so every method works only on
    /// what it loads per call.
    /// </summary>
    public class StockService : IStockService
    {
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<ProductCategory> _productCategoryRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<StockLog> _stockLogRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<SaleOrderMain> _saleOrderMainRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<StockRepairing> _stockRepairingRepo;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly ISysConfigService _sysConfigService;

        public StockService(
            IRepository<ProductMain> productMainRepo,
            IRepository<ProductCategory> productCategoryRepo,
            IRepository<Stock> stockRepo,
            IRepository<StockLog> stockLogRepo,
            IRepository<OrderMain> orderMainRepo,
            IRepository<SaleOrderMain> saleOrderMainRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<Store> storeRepo,
            IRepository<StockRepairing> stockRepairingRepo,
            IOrderService orderService,
            IProductService productService,
            ISysConfigService sysConfigService)
        {
            this._productMainRepo = productMainRepo;
            this._productCategoryRepo = productCategoryRepo;
            this._stockRepo = stockRepo;
            this._stockLogRepo = stockLogRepo;
            this._orderMainRepo = orderMainRepo;
            this._saleOrderMainRepo = saleOrderMainRepo;
            this._packingMainRepo = packingMainRepo;
            this._storeRepo = storeRepo;
            this._stockRepairingRepo = stockRepairingRepo;
            this._orderService = orderService;
            this._productService = productService;
            this._sysConfigService = sysConfigService;
        }

        /// <summary>
        /// One Item
        /// </summary>
        public async Task CreateLog(Models.StockService.Input.Create input, long creatorId)
        {
            // With async flow enabled the ambient transaction follows the awaits below, so the log
            // insert and the stock update commit or roll back together.
            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                await _stockLogRepo.AddAsync(new StockLog()
                {
                    StockId = input.StockId,
                    Status = input.Status,
                    Memo = input.Memo
                }, creatorId);

                // The Stock passed here carries only Id and Status, so what happens to its other
                // columns is up to the repository's UpdateAsync.
                await _stockRepo.UpdateAsync(new Stock()
                {
                    Id = input.StockId,
                    Status = input.Status
                }, creatorId);

                // Without Complete, disposing the scope at the end of the using block rolls back
                // both writes.
                tran.Complete();
            }
        }

        /// <summary>
        /// 批量新增庫存日誌
        /// </summary>
        public async Task CreateLog(List<Models.StockService.Input.Create> inputs, long creatorId)
        {
            // Loads every live stock named by the inputs in one query; ids that are deleted or
            // unknown simply find no match below.
            List<Stock> ltStock = await _stockRepo.Where(r => r.DeleteDatetime == null && inputs.Select(o => o.StockId).Contains(r.Id)).ToListAsync();
            List<Stock> entities = new List<Stock>();
            List<StockLog> logs = new List<StockLog>();

            // Every input yields a log row even when its stock was not found; only found stocks
            // get their fields changed.
            foreach (Models.StockService.Input.Create item in inputs)
            {
                logs.Add(new StockLog()
                {
                    StockId = item.StockId,
                    Status = item.Status,
                    Memo = item.Memo,
                    OrderMainId = item.OrderMainId,
                    OrderDetailId = item.OrderDetailId
                });

                // If the same StockId occurs twice in inputs, both logs are written and the shared
                // entity ends up with the later input's values.
                Stock? by = ltStock.Where(o => o.Id == item.StockId).FirstOrDefault();
                if (by != null)
                {
                    by.Status = item.Status;

                    // For the 代工商 status the stock leaves any store (StoreId -1) and loses its
                    // order links; every other status copies store and order links from the input,
                    // so null input values clear them.
                    if (item.Status == (int)Enums.Stock.Status.代工商)  //代工商，依收料單【商品】入代工商庫存，須有倉儲點，應該先前已經處理過了
                    {
                        by.StoreId = -1;
                        by.OrderMainId = null;
                        by.OrderDetailId = null;
                    }
                    else
                    {
                        by.StoreId = item.StoreId;
                        by.OrderMainId = item.OrderMainId;
                        by.OrderDetailId = item.OrderDetailId;
                    }

                    entities.Add(by);
                }
            }

            // Logs are inserted before the stocks are updated, each as a separate call with no
            // transaction scope here.
            await _stockLogRepo.AddRangeAsync(logs, creatorId);
            Su.Debug.AppendLog(">>ADD NEW STOCK LOG<< " + JsonHelper.ToJson(logs));

            await _stockRepo.UpdateRangeAsync(entities, creatorId);
            Su.Debug.AppendLog(">>UPDATE STOCK<< " + JsonHelper.ToJson(entities));
        }

        public async Task<object> GetHistory(int currentPage, int pageSize, long stockId)
        {
            // Newest first, with Id as the tie breaker so rows created at the same time keep a
            // fixed order across pages.
            var qLog = _stockLogRepo.ReadOnly()
                .Where(r => r.StockId == stockId && r.DeleteDatetime == null)
                .OrderByDescending(o => o.CreateDatetime)
                .ThenByDescending(o => o.Id);

            // The total is counted on the unpaged query, so it covers all matching logs for the
            // page metadata.
            int qCount = qLog.Count();
            // currentPage is 1-based: page 3 with pageSize 20 skips 40 rows and takes the next 20.
            var ltStockLog = await qLog.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();  //分頁

            // A positive OrderMainId on a log points at an OrderMain row; zero or null points at
            // nothing.
            List<long?> ltOrderMainIds = ltStockLog.Where(o => o.OrderMainId != null && o.OrderMainId > 0).Select(o => o.OrderMainId).ToList();
            var orders = await _orderMainRepo.ReadOnly().Where(r => ltOrderMainIds.Contains(r.Id)).ToListAsync();

            // A negative OrderMainId holds a sale order id with its sign flipped, so -57 is looked
            // up as 57 on packings with EN_Type 300.
            List<decimal> ltSaleOrderMainIds = ltStockLog.Where(o => o.OrderMainId != null && o.OrderMainId < 0).Select(o => Math.Abs((decimal)o.OrderMainId!)).ToList();
            var packings = await _packingMainRepo.ReadOnly().Where(r => r.EN_Type == 300 && ltSaleOrderMainIds.Contains(r.OrderMainId)).ToListAsync();

            // Stores are fetched only for the owner stores of the orders loaded above, so each
            // order needs one lookup in memory instead of a query.
            var ltStore = await _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orders.Select(o => o.OwnerStoreId).Contains(r.Id)).ToListAsync();

            List<HistoryItem> items = new List<HistoryItem>();
            foreach (var entity in ltStockLog)
            {
                HistoryItem item = new HistoryItem();
                // Copies the log's matching properties onto the history item before order or
                // packing details are layered on top.
                ConvertHelper.Reflection(item, entity);

                if (entity.OrderMainId != null && entity.OrderMainId > 0)
                {
                    OrderMain? order = orders.FirstOrDefault(o => o.Id == entity.OrderMainId);
                    if (order != null)
                    {
                        item.OrderDeleteDatetime = order.DeleteDatetime;
                        item.OrderNum = order.OrderNum;
                        item.TenantName = order.TenantName;
                        item.TenantMobile = order.TenantMobile;
                        item.OwnerStoreId = order.OwnerStoreId;
                        item.EN_RentedFor = order.EN_RentedFor;

                        // An owner store id of zero or less leaves StoreName unset; so does a
                        // store that is deleted, since the store query dropped it.
                        if (order.OwnerStoreId > 0)
                        {
                            Store? store = ltStore.FirstOrDefault(o => o.Id == order.OwnerStoreId);
                            if (store != null)
                                item.StoreName = store.Name;
                        }
                    }
                }
                else if (entity.OrderMainId != null && entity.OrderMainId < 0)
                {
                    // Packings are matched on the absolute value of the negative id, and the
                    // packing number stands in as the order number.
                    PackingMain? packing = packings.FirstOrDefault(o => o.OrderMainId == Math.Abs(((decimal)entity.OrderMainId!)));   //銷貨單 OrderMainId
                    if (packing != null)
                    {
                        item.OrderDeleteDatetime = packing.DeleteDatetime;
                        item.OrderNum = packing.PackingNum;
                    }
                }

                items.Add(item);
            }

            // Wraps the page of items with the total count and paging values taken from the
            // caller.
            object result = ConvertHelper.GetPageList(items, qCount, currentPage, pageSize);
            return result;
        }

        /// <summary>
        /// Statuses listed here are left out of the status list that StockStatus returns.
        /// </summary>
        public List<Enums.Stock.Status> ltExcludeStockStatus()
        {
            return new List<Enums.Stock.Status>()
            {
                Enums.Stock.Status.維修待確認,
                Enums.Stock.Status.租轉售待確認,
                Enums.Stock.Status.報廢待確認,
                Enums.Stock.Status.轉回代工倉庫
            };
        }

        public List<object> StockStatus()
        {
            // Both sides are compared as the decimal text of the enum's integer value, which
            // matches exactly when the integers match.
            var ltStatus = ltExcludeStockStatus().Select(enValue => ((int)enValue).ToString()).ToList();
            List<object> result = new List<object>();
            // Keeps EnumToList's order, dropping only the excluded statuses.
            foreach (var item in EnumHelper<Enums.Stock.Status>.EnumToList())
            {
                int intType = (int)item.Value;
                if (!ltStatus.Contains(intType.ToString()))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// 庫存管理-商品列表
        /// </summary>
        /// <returns></returns>
        public async Task<object> GetList(Models.StockService.Input.Query postBody)
        {
            // Ids of categories whose direct parent is the requested ParentId, used below as an IN
            // subquery rather than loaded first.
            var qCate = _productCategoryRepo.ReadOnly()
                .Where(r => r.ParentId == postBody.ParentId)
                .Select(r => r.Id);

            string keyword = "";
            // A null, empty or whitespace keyword leaves keyword empty, which turns off the code
            // and name filter.
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // ParentId or CategoryId of null or -1 turns that filter off. A product is kept only
            // if at least one live stock of it passes the seat width, status and property number
            // filters, where a null or empty list means no filter. E.g. Status [A] keeps a product
            // that has one stock in A, even if its other stocks are not in A.
            var q = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                 && (postBody.ParentId == null
                     || postBody.ParentId == -1
                     || qCate.Contains(r.CategoryId))
                 && (postBody.CategoryId == null
                     || postBody.CategoryId == -1
                     || r.CategoryId == postBody.CategoryId)
                 && (keyword == ""
                     || (keyword.Length > 0 && (r.ProductCode.ToLower().Contains(keyword) || r.Name.ToLower().Contains(keyword))))
                 && _stockRepo.ReadOnly().Where(s => s.DeleteDatetime == null
                     && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)s.SeatWidthAttrId!))
                     && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)s.Status))
                     && (postBody.PropertyNo == null || (postBody.PropertyNo != null && s.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))))
                     .Select(s => s.ProductId)
                     .Contains(r.Id))
                 .OrderBy(r => r.Sort).ThenBy(r => r.Id);

            //原本庫存數查詢方法效能較差，這邊改為先取出商品，然後去抓 庫存，以List來找，而非在程式中過濾
            int qCount = q.Count();
            // CurrentPage is 1-based, so only the products of the requested page go on to the
            // stock and reservation lookups.
            var qProductMain = (from p in q select p).Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize);  //分頁
            List<ProductMain> ltProductMain = await qProductMain.ToListAsync();

            List<long> productIds = ltProductMain.Select(o => o.Id).ToList();

            // Writes the page's product ids to the debug log, followed below by the property
            // numbers loaded for them.
            Su.Debug.AppendLog(string.Join(", ", productIds));

            // Loads every live stock of the page's products whatever its status; the status and
            // seat width filters are applied later by the transform helper.
            var ltStockAll = await GetProductStocks(productIds, null);  //庫存全撈

            Su.Debug.AppendLog(string.Join(", ", ltStockAll.Select(o => o.PropertyNo)));

            // The subquery above only decides which products appear; this in-memory filter keeps
            // just the stocks whose property number contains the search text, compared the same
            // case-insensitive way.
            if (ltStockAll != null && postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length > 0)  //用於模糊查ping
            {
                ltStockAll = ltStockAll.Where(o => o.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())).ToList();

                Su.Debug.AppendLog(string.Join(", ", ltStockAll.Select(o => o.PropertyNo)));
            }

            // Repair records for the stocks left after the property number filter, fetched in one
            // query.
            var ltRepairingAll = await _stockRepairingRepo.ReadOnly()
                .Where(r => ltStockAll.Select(o => o.Id).Contains(r.StockId))
                .ToListAsync();

            //取得組合品的其他商品資訊 (如 輪椅)，輪椅商品
            var ltProduct = await _productService.GetProductRelations(productIds, Enums.ProductRelation.RelationType.組合品);
            // Related products are added after stocks were loaded, so they widen only the
            // reserved-order lookup below and not ltStockAll.
            if (ltProduct != null)
                productIds.AddRange(ltProduct.Select(o => o.ProductId).ToList());
            // Distinct drops ids that were both on the page and related to another page product.
            productIds = productIds.Distinct().ToList();

            //預約單商品(出貨庫存是否足夠參考)
            List<OrderDetail> ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productIds, -1);

            // A product whose CategoryId equals this id is treated as a wheelchair in the loop
            // below.
            long cateId_Wheelchair = await _sysConfigService.GetCateId_Wheelchair();

            //商品屬性-輪椅寬度
            List<Models.ProductAttributes.ListItem> ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

            //庫存狀態
            List<object> ltStockStatus = StockStatus();

            // Built in the same Sort then Id order as the product page.
            List<ListItem> result = new List<ListItem>();

            //取得庫存資訊↓

            foreach (ProductMain o in ltProductMain)
            {
                // ltStatus starts empty and ReservedQty at zero, so wheelchairs keep those values
                // and get seat width groupings instead.
                ListItem item = new ListItem()
                {
                    Id = o.Id,
                    Sort = o.Sort,
                    Name = o.Name,
                    CoverImage = o.CoverImage,
                    ProductCode = o.ProductCode,
                    ltStatus = new List<StatusItem>(),
                    ReservedQty = 0,
                    IsWheelchair = o.CategoryId == cateId_Wheelchair
                };

                // Hands the shared, page-wide lists to the helper, which picks out this product's
                // entries by productId.
                TransformTo.StatusItem statusTransform = new TransformTo.StatusItem()
                {
                    ltStockStatus = ltStockStatus,
                    productId = item.Id,
                    ltStatus = postBody.Status,
                    ltSeatWidthAttrIds = postBody.SeatWidthAttrs,
                    ltStockAll = ltStockAll,
                    ltRepairingAll = ltRepairingAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };

                // Non-wheelchairs get a breakdown by status plus the reserved quantity;
                // wheelchairs get a breakdown by seat width.
                if (!item.IsWheelchair)
                {
                    if (ltStockAll != null)
                    {
                        //抓各個庫存種類的明細資訊
                        item.ReservedQty = ProductHelper.GetExpectedStocks(item.Id, ltReservedDetailAll);
                    }

                    item.ltStatus = statusTransform.GetltStatusItems();
                }
                else
                {
                    item.ltSeatWidthAttrs = statusTransform.GetltSeatWidthAttrs();  //輪椅，坐寬
                }

                result.Add(item);
            }

            // The total is the unpaged product count, while the items cover only the current page.
            return ConvertHelper.GetPageList(result, qCount, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// 依 PS 中黑色貼紙號碼回傳該庫存資訊
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public async Task<object> GetByBarcode(string barcode)
        {
            // Matches the trimmed barcode exactly against PropertyNo; the first live match is
            // returned.
            var stock = await _stockRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null
                && r.PropertyNo == barcode.Trim());

            // An unknown or deleted barcode surfaces as a NotFound API status rather than a null
            // result.
            if (stock == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // This lookup does not filter on DeleteDatetime, and product is null if no product row
            // has that id.
            var product = await _productMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == stock.ProductId);

            // First throws InvalidOperationException if the stock's status is not a member of the
            // status enum.
            var enStatus = EnumHelper<Enums.Stock.Status>.EnumToList().Where(o => (int)o.Value == stock.Status).First();
            // isPing is true only when the stock's status is 可租用.
            bool isPing = stock.Status == (int)Enums.Stock.Status.可租用;

            return new
            {
                product,
                stock,
                isPing,
                enStatus
            };
        }

        /// <summary>
        /// 依商品、庫存狀態撈庫存，給進貨頁使用(含派車)
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.StockItem>> GetList(long productId, int status)
        {
            // Returns live stocks of one product in one exact status, sorted by property number.
            List<Stock> ltStock = await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && r.ProductId == productId
                    && r.Status == status)
                .OrderBy(o => o.PropertyNo)
                .ToListAsync();

            // ToListAsync returns an empty list when nothing matches, so callers see an empty
            // result on no match.
            if (ltStock == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var result = ltStock.Select(o => new Models.StockService.Output.StockItem()
            {
                Id = o.Id,
                PropertyNo = o.PropertyNo,
                SeatWidthAttrId = o.SeatWidthAttrId,
                ModifyDatetime = o.ModifyDatetime == null ? o.CreateDatetime : o.ModifyDatetime
            })
            .ToList();

            return result;
        }

        /// <summary>
        /// 依商品，庫存狀態取得庫存
        /// </summary>
        /// <param name="productMainId">商品id</param>
        /// <param name="enStatus">庫存狀態，no filter使用 null</param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStocks(long productMainId, Enums.Stock.Status? enStatus, long storeId = -1)
        {
            // Shares its filter with the list overload below; only the product condition differs.
            List<Stock> result = new List<Stock>();
            // A null enStatus disables the status filter. With a positive storeId, stocks of this
            // product held at that store with status 900 are also returned whatever enStatus asks
            // for; the product condition applies to both branches.
            result = await _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && (enStatus == null || (int)enStatus == r.Status
                || (storeId > 0 && r.StoreId == storeId && r.Status == 900))
            && r.ProductId == productMainId)
            .ToListAsync();

            return result;
        }

        /// <summary>
        /// 依商品，庫存狀態取得庫存
        /// </summary>
        /// <param name="productMainIds">商品id</param>
        /// <param name="enStatus">庫存狀態，no filter使用 null</param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long storeId = -1)
        {
            List<Stock> result = new List<Stock>();
            // Same rule as the single-product overload: enStatus X with storeId 5 returns these
            // products' stocks in X plus their status 900 stocks held at store 5.
            result = await _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && (enStatus == null || (int)enStatus == r.Status
                || (storeId > 0 && r.StoreId == storeId && r.Status == 900))
            && productMainIds.Contains(r.ProductId))
            .ToListAsync();

            return result;
        }

        /// <summary>
        /// 依店鋪ID取得庫存商品，工單商品(排程派車的商品篩選用)
        /// </summary>
        /// <param name="storeId">倉儲點id</param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStoreStocks(long storeId = -1)
        {
            // A storeId of zero or less skips the query and returns null, so callers must check
            // for null rather than an empty list.
            if (storeId > 0)
            {
                Su.Debug.AppendLog("======================= StockService.GetStoreStocks =======================");
                var queryStore = _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                && r.StoreId == storeId
                && r.Status == 900);

                // Writes the generated SQL to the debug log before running it.
                Su.Debug.AppendLog(queryStore.ToQueryString() + "\r\n\r\n", false);
                return await queryStore.ToListAsync();
            }

            return null;
        }

        /// <summary>
        /// 依商品，庫存狀態，坐寬 取得庫存
        /// </summary>
        /// <param name="productMainIds">商品id</param>
        /// <param name="enStatus">庫存狀態，no filter使用 null</param>
        /// <param name="seatWidthAttrId">坐寬</param>
        /// <returns></returns>
        public async Task<List<Stock>> GetProductStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null)
        {
            List<Stock> result = new List<Stock>();
            // seatWidthAttrId of null or -1 matches every seat width, and enStatus null matches
            // every status.
            result = await _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && (seatWidthAttrId == null || seatWidthAttrId == -1 || seatWidthAttrId == r.SeatWidthAttrId)
            && (enStatus == null || (int)enStatus == r.Status)
            && productMainIds.Contains(r.ProductId))
            .ToListAsync();

            return result;
        }

        /// <summary>
        /// 依商品，庫存狀態 取得商品往上下連結的庫存
        /// </summary>
        /// <param name="productMainId">商品id</param>
        /// <param name="enStatus">庫存狀態，no filter使用 null</param>
        /// <returns></returns>
        public async Task<List<Stock>> GetProductStocksWithRelations(long productMainId, Enums.Stock.Status? enStatus)
        {
            // The product's own stocks are always included along with those of its related
            // products.
            List<long> productMainIds = new List<long>() { productMainId };

            // Ids from the relations are merged into one IN list; an id listed twice does not
            // change the result.
            List<ProductRelation>? ltRelation = await _productService.GetProductRelations(productMainId);    //取得所有此商品下的商品
            if (ltRelation != null && ltRelation.Count > 0)
                productMainIds.AddRange(ltRelation.Select(o => o.ProductId).ToList());

            List<Stock> result = await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                && (enStatus == null || (int)enStatus == r.Status)
                && productMainIds.Contains(r.ProductId))
                .ToListAsync();

            return result;
        }

        public async Task<List<Stock>> GetStockByIds(List<long> stockIds)
        {
            // Ids that are unknown or deleted are simply absent, so the result can be shorter than
            // stockIds.
            var entities = await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && stockIds.Contains(r.Id))
                .ToListAsync();

            return entities;
        }

        /// <summary>
        /// 確認報廢、回收等物件的 QC結果
        /// </summary>
        /// <param name="postBody"></param>
        /// <param name="creatorId"></param>
        /// <returns></returns>
        public async Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId)
        {
            Su.Debug.AppendLog("======================= StockService.ConfirmQC =======================");

            // Only rows the user checked whose stock type is 庫存 are changed; a null postBody.List
            // throws here.
            List<MaintainStock> ltCheckedStock = postBody.List
                .Where(o => o.IsChecked && o.EN_StockType == (int)Enums.Stock.StockType.庫存)
                .ToList();

            if (ltCheckedStock != null && ltCheckedStock.Count > 0)
            {
                Su.Debug.AppendLog(JsonHelper.ToJson(ltCheckedStock));

                short status = postBody.Status;
                List<Models.StockService.Input.Create> ltCreate = new List<Models.StockService.Input.Create>();

                foreach (MaintainStock item in ltCheckedStock)
                {
                    // Every item gets this fixed memo except under the 維修_待維修 status, where the
                    // item's own memo is kept.
                    string memo = "回收／清消／維修／報廢";
                    if (status == (int)Enums.Stock.Status.維修_待維修)
                    {
                        memo = item.Memo;
                    }

                    // StoreId, OrderMainId and OrderDetailId stay at their defaults, which the
                    // batch CreateLog copies onto each stock for any status other than 代工商.
                    ltCreate.Add(new Models.StockService.Input.Create()
                    {
                        StockId = item.StockId,
                        Status = status,
                        Memo = memo
                    });
                }

                // An empty selection skips this call, so no logs are written and no stock changes.
                await this.CreateLog(ltCreate, creatorId);
            }
        }

        public async Task<object> GetStock(long stockId)
        {
            // The inner join means a stock whose product is missing or deleted yields null, just
            // like an unknown stockId.
            var q = await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Id == stockId)
                .Join(_productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                    _stock => _stock.ProductId,
                    _product => _product.Id,
                    (_stock, _product) => new
                    {
                        _stock.Id,
                        _product.Name,
                        _stock.ProductId,
                        _stock.PropertyNo
                    })
                .FirstOrDefaultAsync();

            return q;
        }

        /// <summary>
        /// 可用庫存  (出租單，組合/單租)
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="seatWidthAttrId"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null)
        {
            // Wraps the single id in a list so both overloads share one query.
            return await GetAvailableStockList(new List<long>() { productId }, seatWidthAttrId);
        }

        /// <summary>
        /// 可用庫存  (出租單，一次性/預組合)
        /// </summary>
        /// <param name="productIds"></param>
        /// <param name="seatWidthAttrId"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.AvailableItem>> GetAvailableStockList(List<long>productIds, long? seatWidthAttrId = null)
        {
            // Only stocks in the 可租用 status count as available, further narrowed by seat width
            // unless it is null or -1.
            var ltStock = await GetProductStocks(productIds, Enums.Stock.Status.可租用, seatWidthAttrId);

            // Sorted by property number so the available stocks come back in a fixed order.
            return ltStock.OrderBy(o => o.PropertyNo).Select(o => new Models.StockService.Output.AvailableItem()
            {
                StockId = o.Id,
                ProductId = o.ProductId,
                PropertyNo = o.PropertyNo,
                SeatWidthAttrId = o.SeatWidthAttrId,
            })
                .ToList();
        }
    }
}
