/*
 * Tracks individual stock units and their status. It records status changes in StockLog, and it
 * answers stock, product and store queries for listing, history, barcode lookup and availability.
 * Every status change goes through CreateLog: a log row is written, then the Stock row's Status is
 * updated, and the list overload also updates its store and order links. Most reads use ReadOnly
 * queries that skip rows with a DeleteDatetime set. They return deferred IQueryables such as
 * QueryStoreDisplayPool, which GetStocks and GetStoreStocks compose into larger queries. GetList
 * pages products first and then builds per-product status or seat-width summaries from the stocks
 * loaded for that page.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using Stock = ZendeVio.Core.Entities.Stock;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using Store = ZendeVio.Core.Entities.Store;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;

namespace ZendeVio.Core.Services
{
    public class StockService : IStockService
    {
        /// <summary>
        /// Every dependency is injected through the constructor and assigned only there.
        /// </summary>
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<ProductCategory> _productCategoryRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<StockLog> _stockLogRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<SaleOrderMain> _saleOrderMainRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<Store> _storeRepo;
        private readonly IRepository<StockRepairing> _stockRepairingRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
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
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IOrderService orderService,
            IProductService productService,
            ISysConfigService sysConfigService
        )
        {
            _productMainRepo = productMainRepo;
            _productCategoryRepo = productCategoryRepo;
            _stockRepo = stockRepo;
            _stockLogRepo = stockLogRepo;
            _orderMainRepo = orderMainRepo;
            _saleOrderMainRepo = saleOrderMainRepo;
            _packingMainRepo = packingMainRepo;
            _storeRepo = storeRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _orderService = orderService;
            _productService = productService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// Writes one log row and sets the stock's Status as a single unit. Unlike the list
        /// overload, this leaves StoreId and the order links on the stock untouched. The Stock
        /// passed to UpdateAsync is built with only Id and Status set.
        /// </summary>
        public async Task CreateLog(Models.StockService.Input.Create input, long creatorId)
        {
            // Async flow must be enabled so the ambient transaction follows the awaited repository
            // calls across threads; without it, TransactionScope cannot be used around await.
            using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                await _stockLogRepo.AddAsync(new StockLog
                {
                    StockId = input.StockId,
                    Status = input.Status,
                    Memo = input.Memo,
                    OrderMainId = input.OrderMainId,
                    OrderDetailId = input.OrderDetailId,
                }, creatorId);
                await _stockRepo.UpdateAsync(new Stock()
                {
                    Id = input.StockId,
                    Status = input.Status
                }, creatorId);
                // Complete must come after both writes: if either call throws, the scope is
                // disposed without Complete and both writes are rolled back together.
                tran.Complete();
            }
        }

        /// <summary>
        /// Batch form with no transaction scope. It writes one StockLog per input, even when that
        /// input's StockId matches no live stock. It updates only the stocks that were found.
        /// Inputs with the same StockId mutate the same tracked entity in turn, so the last one's
        /// values remain.
        /// </summary>
        public async Task CreateLog(List<Models.StockService.Input.Create> inputs, long creatorId)
        {
            // The input ids become an IN filter; an empty input list loads no stocks and so
            // updates nothing.
            var stocks = await _stockRepo.Where(r => r.DeleteDatetime == null
                                          && inputs.Select(o => o.StockId).Contains(r.Id))
                                          .ToListAsync();
            var entities = new List<Stock>();
            var logs = new List<StockLog>();
            foreach (var item in inputs)
            {
                logs.Add(new StockLog
                {
                    StockId = item.StockId,
                    Status = item.Status,
                    Memo = item.Memo,
                    OrderMainId = item.OrderMainId,
                    OrderDetailId = item.OrderDetailId,
                });
                var by = stocks.Where(o => o.Id == item.StockId).FirstOrDefault();
                if (by != null)
                {
                    by.Status = item.Status;
                    // Status 600 detaches the stock: StoreId becomes -1 and both order ids become
                    // null, whatever the input carries. Any other status copies StoreId and both
                    // order ids from the input, so null or unset input values overwrite the
                    // stock's current links.
                    if (item.Status == 600)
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
            // Logs are saved before the stock updates, and each batch is dumped as JSON to the
            // debug log.
            await _stockLogRepo.AddRangeAsync(logs, creatorId);
            Debug.AppendLog(">>ADD NEW STOCK LOG<< " + JsonHelper.ToJson(logs), true);
            await _stockRepo.UpdateRangeAsync(entities, creatorId);
            Debug.AppendLog(">>UPDATE STOCK<< " + JsonHelper.ToJson(entities), true);
        }

        /// <summary>
        /// 取得歷史紀錄
        /// </summary>
        /// <param name="stockId"></param>
        /// <returns></returns>
        public async Task<object> GetHistory(int currentPage, int pageSize, long stockId)
        {

            // Newest first, with Id descending as a tie-break, so entries with equal
            // CreateDatetime keep a fixed order across pages.
            var qStockLog = _stockLogRepo.ReadOnly().Where(r => r.StockId == stockId
                                             && r.DeleteDatetime == null)
                                             .OrderByDescending(o => o.CreateDatetime)
                                             .ThenByDescending(o => o.Id);
            // The count runs on the unpaged query. Example: currentPage 3 and pageSize 20 skip 40
            // rows and take up to 20, while totalCount still reports every log of the stock.
            var totalCount = qStockLog.Count();
            var ltStockLogAll = await qStockLog.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();
            // A positive OrderMainId is looked up as an order. A negative one is matched by
            // absolute value against packing records of EN_Type 300, so -57 finds the packing
            // whose OrderMainId is 57. Null and zero match neither branch, and those items keep
            // only the copied log fields.
            var ltOrderMainIds = ltStockLogAll.Where(o => o.OrderMainId is > 0).Select(o => o.OrderMainId);

            // Orders are not filtered on DeleteDatetime, so deleted orders still resolve and their
            // deletion time is exposed as OrderDeleteDatetime.
            var orders = await _orderMainRepo.ReadOnly().Where(r => ltOrderMainIds.Contains(r.Id)).ToListAsync();
            // Values are cast to decimal so both sides of the Contains comparison have the same
            // type as the packing lookup below.
            var ltSaleOrderMainIds = ltStockLogAll.Where(o => o.OrderMainId < 0).Select(o => Math.Abs((decimal)o.OrderMainId.Value));
            var ltPackings = await _packingMainRepo.ReadOnly().Where(r => r.EN_Type == 300 && ltSaleOrderMainIds.Contains((decimal)r.OrderMainId)).ToListAsync();
            // Stores are filtered on DeleteDatetime, so an order whose owner store is deleted
            // leaves StoreName unset.
            var ltStore = await _storeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orders.Select(o => o.OwnerStoreId).Contains(r.Id)).ToListAsync();

            var ltItem = new List<Models.StockService.Output.HistoryItem>();
            foreach (var entity in ltStockLogAll)
            {
                var obj = new Models.StockService.Output.HistoryItem();
                // Called before the order and packing fields are set, so the assignments below
                // come after it.
                ConvertHelper.Reflection(obj, entity);
                if (entity.OrderMainId is > 0)
                {
                    var order = orders.FirstOrDefault(o => o.Id == entity.OrderMainId);
                    if (order != null)
                    {
                        obj.OrderDeleteDatetime = order.DeleteDatetime;
                        obj.OrderNum = order.OrderNum;
                        obj.TenantName = order.TenantName;
                        obj.TenantMobile = order.TenantMobile;
                        obj.OwnerStoreId = order.OwnerStoreId;
                        obj.EN_RentedFor = order.EN_RentedFor;
                        // OwnerStoreId zero or below skips the store lookup, leaving StoreName
                        // empty.
                        if (order.OwnerStoreId > 0)
                        {
                            var store = ltStore.FirstOrDefault(o => o.Id == order.OwnerStoreId);
                            if (store != null)
                            {
                                obj.StoreName = store.Name;
                            }
                        }
                    }
                }
                else if (entity.OrderMainId < 0)
                {
                    var packing = ltPackings.FirstOrDefault(o => (decimal)o.OrderMainId == Math.Abs(entity.OrderMainId.Value));
                    if (packing != null)
                    {
                        obj.OrderDeleteDatetime = packing.DeleteDatetime;
                        obj.OrderNum = packing.PackingNum;
                    }
                }
                ltItem.Add(obj);
            }

            return ConvertHelper.GetPageList(ltItem, totalCount, currentPage, pageSize);
        }


        /// <summary>
        /// 不可使用的庫存階段
        /// </summary>
        /// <returns></returns>
        public List<Enums.Stock.Status> ltExcludeStockStatus()
        {
            // These four statuses are hidden by StockStatus from the status choices it returns.
            return new List<Enums.Stock.Status>()
            {
                Enums.Stock.Status.維修待確認,
                Enums.Stock.Status.租轉售待確認,
                Enums.Stock.Status.報廢待確認,
                Enums.Stock.Status.轉回代工倉庫,
            };
        }

        /// <summary>
        /// 取得庫存狀態
        /// </summary>
        /// <returns></returns>
        public List<object> StockStatus()
        {
            // Both sides are turned into strings of the enum's integer value, so the exclusion
            // compares numeric values. The result keeps EnumToList's order, minus the excluded
            // entries.
            var excludeStatus = ltExcludeStockStatus().Select(enValue => ((int)enValue).ToString());
            var ltStatus = new List<object>();
            foreach (var o in EnumHelper<Enums.Stock.Status>.EnumToList())
            {
                int openCom = ((int)o.Value);
                if (!excludeStatus.Contains(openCom.ToString()))
                {
                    ltStatus.Add(o);
                }
            }
            return ltStatus;
        }

        /// <summary>
        /// 取得列表
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        public async Task<object> GetList(Models.StockService.Input.Query postBody)
        {
            // A deferred subquery of the ParentId's child category ids. It is only used when
            // ParentId is neither null nor -1.
            var qCate = _productCategoryRepo.ReadOnly().Where(r => r.ParentId == postBody.ParentId).Select(r => r.Id);

            // A whitespace-only keyword stays "" and disables the code and name filter; otherwise
            // the trimmed keyword is matched in lower case.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // ParentId or CategoryId set to null or -1 turns that filter off. A product is kept
            // only if it has at least one live stock that matches the seat-width ids, statuses and
            // PropertyNo text given. Empty lists mean no filter. A product with no matching stock
            // is dropped even if the category and keyword match.
            var qProduct = _productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                  && (postBody.ParentId == null || postBody.ParentId == -1 || qCate.Contains(r.CategoryId))
                                                  && (postBody.CategoryId == null || postBody.CategoryId == -1 || r.CategoryId == postBody.CategoryId)
                                                  && (keyword == "" || keyword.Length > 0 && (r.ProductCode.ToLower().Contains(keyword) || r.Name.ToLower().Contains(keyword)))
                                                  && _stockRepo.ReadOnly()
                                                  .Where(s => s.DeleteDatetime == null && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)s.SeatWidthAttrId)) && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains(s.Status)) && (postBody.PropertyNo == null || postBody.PropertyNo != null && s.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))).Select(s => s.ProductId).Contains(r.Id))
                                                  .OrderBy(r => r.Sort).ThenBy(r => r.Id);
            // Products, not stocks, are counted and paged, and Sort then Id gives a fixed page
            // order.
            var totalCount = qProduct.Count();
            var ltProduct = await qProduct.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();


            var productIds = ltProduct.Select(o => o.Id).ToList();
            Debug.AppendLog(string.Join(", ", productIds), true);

            // Loads every live stock of the page's products with no status or seat-width filter.
            // The requested statuses and seat widths are applied later by the helper, and the
            // PropertyNo filter is re-applied just below.
            var ltStockAll = await GetProductStocks(productIds, null, null);
            Debug.AppendLog(string.Join(", ", ltStockAll.Select(o => o.PropertyNo)), true);

            // 關鍵字處理
            if (ltStockAll != null && postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length > 0)
            {
                // Only the in-memory stock list is narrowed; products on the page stay even if
                // none of their stocks remain.
                ltStockAll = ltStockAll.Where(o => o.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())).ToList();
                Debug.AppendLog(string.Join(", ", ltStockAll.Select(o => o.PropertyNo)), true);
            }

            // Repair records are fetched only for the stocks left after the PropertyNo narrowing.
            var ltRepairingAll = await _stockRepairingRepo.ReadOnly().Where(r => ltStockAll.Select(o => o.Id).Contains(r.StockId)).ToListAsync();

            //取出所有組合的商品id(有關聯產品(配件))
            var ltRelations = await _productService.GetProductRelations(productIds, Enums.ProductRelation.RelationType.組合品);
            if (ltRelations != null)
            {
                productIds.AddRange(ltRelations.Select(o => o.ProductId).ToList());
            }
            // Duplicates are removed before the reserved-detail query, since a related product may
            // already be on the page.
            productIds = productIds.Distinct().ToList();
            var ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productIds);

            var wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
            var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.座寬);

            // Status choices are built once and shared by every product's helper.
            List<object> ltStatus = StockStatus();

            var ltItem = new List<Models.StockService.Output.ListItem>();
            foreach (var value in ltProduct)
            {
                var item = new Models.StockService.Output.ListItem
                {
                    Id = value.Id,
                    Sort = value.Sort,
                    Name = value.Name,
                    CoverImage = value.CoverImage,
                    ProductCode = value.ProductCode,
                    ltStatus = new List<Models.StockService.Output.StatusItem>(),
                    ReservedQty = 0,
                    IsWheelchair = value.CategoryId == wheelchairCateId
                };
                var helperTransform = new Helpers.StockHelper.TransformTo.StatusItem
                {
                    ltStockStatus = ltStatus,
                    productId = item.Id,
                    ltStatus = postBody.Status,
                    ltSeatWidthAttrIds = postBody.SeatWidthAttrs,
                    ltStockAll = ltStockAll,
                    ltRepairingAll = ltRepairingAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll,
                };
                // A product in the wheelchair category gets seat-width groups instead of status
                // items, and its ReservedQty stays 0. Any other product gets a reserved count and
                // status items.
                if (!item.IsWheelchair)
                {
                    if (ltStockAll != null)
                    {
                        item.ReservedQty = ProductHelper.GetExpectedStocks(item.Id, ltReservedDetailAll);
                    }
                    item.ltStatus = helperTransform.GetltStatusItems();
                }
                else
                {
                    item.ltSeatWidthAttrs = helperTransform.GetltSeatWidthAttrs();
                }
                ltItem.Add(item);
            }

            return ConvertHelper.GetPageList(ltItem, totalCount, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// The barcode is trimmed and matched exactly against PropertyNo. A missing or deleted
        /// stock raises NotFound, while the product lookup ignores deletion and may return null.
        /// isBind is true only for status 100. The First call throws if the stock's status has no
        /// matching enum member.
        /// </summary>
        public async Task<object> GetByBarcode(string barcode)
        {
            var stock = await _stockRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.PropertyNo == barcode.Trim());
            if (stock == null)
            {
                throw new CustomException<Enums.ApiStatus>(Enums.ApiStatus.ApiStatusEnum.NotFound);
            }
            var product = await _productMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == stock.ProductId);
            return new
            {
                product,
                stock,
                isBind = stock.Status == 100,
                status = EnumHelper<Enums.Stock.Status>.EnumToList().Where(o => (int)o.Value == stock.Status).First(),
            };
        }
        /// <summary>
        /// 取得列表
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.StockItem>> GetList(long productId, int status)
        {
            // Returns live stocks of one product in one status, ordered by PropertyNo. No match
            // gives an empty list.
            var ltStock = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                && r.ProductId == productId
                                                && r.Status == status)
                                                .OrderBy(o => o.PropertyNo)
                                                .ToListAsync();

            if (ltStock == null)
            {
                throw new CustomException<Enums.ApiStatus>(Enums.ApiStatus.ApiStatusEnum.NotFound);
            }

            // Stocks that were never modified report their CreateDatetime as ModifyDatetime.
            return ltStock.Select(o => new Models.StockService.Output.StockItem
            {
                Id = o.Id,
                PropertyNo = o.PropertyNo,
                SeatWidthAttrId = o.SeatWidthAttrId,
                ModifyDatetime = o.ModifyDatetime ?? o.CreateDatetime,
            }).ToList();
        }

        /// <summary>
        /// 查詢 門市 顯示庫位 匯入查詢語法
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns></returns>
        private IQueryable<Stock> QueryStoreDisplayPool(long storeId)
        {
            // A deferred query of live stocks held by the store whose status is not 出租中. A stock
            // is excluded if it is tied to a live order detail whose status is not 已結案. A stock
            // with no OrderDetailId, or one whose order detail is deleted or closed, stays in the
            // pool.
            return _stockRepo.ReadOnly()
                                         .Where(r => r.DeleteDatetime == null
                                                  && r.StoreId == storeId
                                                  && r.Status != (int)Enums.Stock.Status.出租中
                                                  && !_orderDetailRepo.ReadOnly().Any(d => d.DeleteDatetime == null && d.Id == r.OrderDetailId && d.EN_Status != (int)Enums.OrderDetail.Status.已結案));
        }

        /// <summary>
        /// 取得庫存資料
        /// </summary>
        /// <param name="enStatus"></param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStocks(long productMainId, Enums.Stock.Status? enStatus, long storeId = -1)
        {
            // A stock of the product matches in any of three cases. The first is when enStatus is
            // null. The second is when its Status equals enStatus. The third is when storeId is
            // positive and the stock is in that store's display pool. Example: a given enStatus
            // with storeId 5 returns the product's stocks in that status anywhere, plus store 5's
            // pool stocks in any status. The default -1 turns the pool off.
            var storePoolIds = QueryStoreDisplayPool(storeId).Select(s => s.Id);
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                && (enStatus == null || r.Status == (int)enStatus || storeId > 0 && storePoolIds.Contains(r.Id))
                                                && r.ProductId == productMainId)
                                                .ToListAsync();
        }

        /// <summary>
        /// 取得庫存資料
        /// </summary>
        /// <param name="enStatus"></param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long storeId = -1)
        {
            // Same rule as the single-product overload, applied to a list of product ids; an empty
            // list returns nothing.
            var storePoolIds = QueryStoreDisplayPool(storeId).Select(s => s.Id);
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                          && (enStatus == null || r.Status == (int)enStatus || storeId > 0 && storePoolIds.Contains(r.Id))
                                                          && productMainIds.Contains(r.ProductId))
                                                .ToListAsync();


        }

        /// <summary>
        /// Returns null, not an empty list, when storeId is zero or below. Otherwise it logs the
        /// generated SQL and runs the store's display-pool query.
        /// </summary>
        public async Task<List<Stock>> GetStoreStocks(long storeId = -1)
        {
            if (storeId > 0)
            {
                Debug.AppendLog("======================= StockService.GetStoreStocks =======================", true);
                var query = QueryStoreDisplayPool(storeId);
                Debug.AppendLog(query.ToQueryString() + "\r\n\r\n");
                return await query.ToListAsync();
            }
            return null;
        }

        /// <summary>
        /// Turns the attached-stock lists into counts per product. Example: main stock 10 with
        /// attached stocks of products 3, 3 and 7 gives {10: {3: 2, 7: 1}}.
        /// </summary>
        public async Task<Dictionary<long, Dictionary<long, int>>> GetStoreStockAttachedMap(List<Stock> ltStoreStockAll)
        {
            return (await GetStoreStockAttachedStocks(ltStoreStockAll)).ToDictionary(
            kv => kv.Key,
            kv => kv.Value
            .GroupBy(sub => sub.ProductId)
            .ToDictionary(g => g.Key, g => g.Count()));
        }

        /// <summary>
        /// 取得庫存附屬項目
        /// </summary>
        /// <param name="ltStoreStockAll"></param>
        /// <returns></returns>
        public async Task<Dictionary<long, List<Stock>>> GetStoreStockAttachedStocks(List<Stock> ltStoreStockAll)
        {
            // Works only within the stocks passed in. No input, or input with no order ids,
            // returns an empty dictionary.
            var res = new Dictionary<long, List<Stock>>();
            if (ltStoreStockAll == null || ltStoreStockAll.Count == 0)
            {
                return res;
            }

            var ltOrderMainIdAll = ltStoreStockAll.Where(o => o.OrderMainId != null).Select(o => o.OrderMainId).Distinct().ToList();

            if (ltOrderMainIdAll == null || ltOrderMainIdAll.Count == 0)
            {
                return res;
            }

            // Loads all live order details of the involved orders so parent links can be checked
            // in memory.
            var ltOrderDetailsAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainIdAll.Contains(r.OrderId)).ToListAsync();
            var orderDetailIds = ltOrderDetailsAll.Select(d => d.Id).ToList();
            var ltAllStocks = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orderDetailIds.Contains(r.OrderDetailId))
                                                                    .ToListAsync();

            // Each stock maps to the SetNo of its OrderDetailStock row with the highest Id. A
            // stock with no live row is absent from the map.
            var setNoByStockId = ltAllStocks
                                .GroupBy(r => r.StockId)
                                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First().SetNo);

            // Every stock with an OrderDetailId gets an entry, possibly empty. Its attached stocks
            // are the other listed stocks on the same order whose order detail has the main
            // stock's detail as ParentOrderDetailId. When the main stock has a SetNo, they must
            // also share it. A null or missing SetNo turns the set check off.
            foreach (var mainStock in ltStoreStockAll.Where(o => o.OrderDetailId != null).ToList())
            {
                var mainOdId = mainStock.OrderDetailId.Value;
                setNoByStockId.TryGetValue(mainStock.Id, out int? mainSetNo);
                var ltStocks = ltStoreStockAll
                    .Where(sub => sub.OrderMainId == mainStock.OrderMainId
                    && sub.Id != mainStock.Id
                    && sub.OrderDetailId.HasValue
                    && ltOrderDetailsAll.Any(d => d.Id == sub.OrderDetailId.Value && d.ParentOrderDetailId == mainOdId)
                    && (mainSetNo == null || setNoByStockId.TryGetValue(sub.Id, out int? g) && g == mainSetNo))
                    .ToList();
                res[mainStock.Id] = ltStocks;
            }
            return res;
        }

        /// <summary>
        /// 取得商品庫存
        /// </summary>
        /// <param name="productMainIds"></param>
        /// <param name="enStatus"></param>
        /// <param name="seatWidthAttrId"></param>
        /// <returns></returns>
        public async Task<List<Stock>> GetProductStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null)
        {
            // Null or -1 for seatWidthAttrId and null for enStatus turn those filters off; an
            // empty id list returns nothing.
            return await _stockRepo.ReadOnly()
                             .Where(r => r.DeleteDatetime == null
                                      && productMainIds.Contains(r.ProductId)
                                      && (enStatus == null || r.Status == (int)enStatus)
                                      && (seatWidthAttrId == null || seatWidthAttrId == -1 || r.SeatWidthAttrId == seatWidthAttrId))
                             .ToListAsync();
        }

        /// <summary>
        /// 取得商品庫存+組合商品庫存
        /// </summary>
        /// <param name="productMainId"></param>
        /// <param name="enStatus"></param>
        /// <returns></returns>
        public async Task<List<Stock>> GetProductStocksWithRelations(long productMainId, Enums.Stock.Status? enStatus)
        {
            // The product is combined with every product returned as its relation, and stocks of
            // all of them are queried together.
            var productMainIds = new List<long>() { productMainId };
            // 取組合商品
            var ltRelationGroup = await _productService.GetProductRelations(productMainId);
            if (ltRelationGroup != null && ltRelationGroup.Count > 0)
            {
                productMainIds.AddRange(ltRelationGroup.Select(o => o.ProductId));
            }
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                && productMainIds.Contains(r.ProductId)
                                && (enStatus == null || r.Status == (int)enStatus))
                                .ToListAsync();
        }


        /// <summary>
        /// 取得庫存資訊
        /// </summary>
        /// <param name="stockIds"></param>
        /// <returns></returns>
        public async Task<List<Stock>> GetStockByIds(List<long> stockIds)
        {
            // Ids that are deleted or unknown are silently left out of the result.
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                                                       && stockIds.Contains(r.Id))
                                                       .ToListAsync();
        }

        /// <summary>
        /// 確認QC
        /// </summary>
        /// <param name="postBody"></param>
        /// <param name="creatorId"></param>
        /// <returns></returns>
        public async Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId)
        {
            Debug.AppendLog("======================= StockService.ConfirmQC =======================", true);
            // Only checked items with EN_StockType 100 are processed; unchecked or other-type
            // items are ignored.
            var maintainStocks = postBody.List.Where(o => o.IsChecked && o.EN_StockType == 100).ToList(); // 「維修」庫存狀態修改
            if (maintainStocks != null && maintainStocks.Count > 0)
            {
                Debug.AppendLog(Helpers.JsonHelper.ToJson(maintainStocks), true);
                short status = postBody.Status;
                var ltModel = new List<Models.StockService.Input.Create>();
                foreach (var value in maintainStocks)
                {
                    // Each item gets the fixed memo, except when the status is 9999, where the
                    // item's own memo is used.
                    var memo = "回收／清消／維修／報廢";
                    if (status == 9999)
                    {
                        memo = value.Memo;
                    }
                    ltModel.Add(new Models.StockService.Input.Create()
                    {
                        StockId = value.StockId,
                        Status = status,
                        Memo = memo
                    });
                }
                // The Create models leave StoreId and the order ids unset. Through the batch
                // CreateLog, status 600 clears the links and any other status writes those unset
                // values onto the stock.
                await CreateLog(ltModel, creatorId);
            }
        }

        /// <summary>
        /// 商品有效合庫存
        /// </summary>
        /// <param name="stockId">庫存Id</param>
        /// <returns></returns>
        public async Task<object> GetStock(long stockId)
        {
            // Inner join with live products, so a deleted or missing stock or product gives null.
            // Only the id, name, product id and PropertyNo are projected.
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == stockId)
                   .Join(_productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                         stock => stock.ProductId,
                         product => product.Id,
                         (_stock, _product) => new
                         {
                             _stock.Id,
                             _product.Name,
                             _stock.ProductId,
                             _stock.PropertyNo
                         }).FirstOrDefaultAsync();
        }

        /// <summary>
        /// 取得可預訂庫存 - 單品
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null)
        {
            // Wraps the single product id in a list and reuses the multi-product overload.
            return await GetAvailableStockList(new List<long> { productId }, seatWidthAttrId);
        }

        /// <summary>
        /// 取得可預訂庫存 - 單品/多品
        /// </summary>
        /// <param name="productIds"></param>
        /// <returns></returns>
        public async Task<List<Models.StockService.Output.AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null)
        {
            // Available means live stocks in status 可租用, optionally narrowed by seat width,
            // ordered by PropertyNo.
            return (await GetProductStocks(productIds, Enums.Stock.Status.可租用, seatWidthAttrId)).OrderBy(o => o.PropertyNo).Select(o => new Models.StockService.Output.AvailableItem
            {
                StockId = o.Id,
                ProductId = o.ProductId,
                PropertyNo = o.PropertyNo,
                SeatWidthAttrId = o.SeatWidthAttrId
            }).ToList();
        }
    }
}
