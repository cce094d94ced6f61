/*
 * Records and reads status changes of OEM stock units and builds paged stock views. Status changes
 * go into per-unit log rows, and the stock row's status is overwritten to match. The batch path
 * also adds event rows, with a cleaning charge looked up by model number for one status code. The
 * read paths page through a unit's log history, enriched with order and packing data, and list
 * products with per-product stock summaries. Barcode lookup flags pending confirmations, and
 * available-stock lists are built on the shared GetProductStocks filter. ConfirmQC turns checked
 * items into inputs for the batch CreateLog.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.StockService;
using ZendeVio.Core.Notifications;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using static ZendeVio.Core.Enums.Stock;
using StockModels = ZendeVio.Core.Models.Stock;
using StockOutput = ZendeVio.Core.Models.StockService.Output;
using StockServiceInput = ZendeVio.Core.Models.OemStockService.Input;
using StockServiceOutput = ZendeVio.Core.Models.OemStockService.Output;
namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Holds only dependencies assigned once in the constructor, so calls share no mutable state
    /// through the instance.
    /// </summary>
    public class OemStockService : IOemStockService
    {
        private readonly IRepository<OemStock> _stockRepo;
        private readonly IRepository<OemStockLog> _stockLogRepo;
        private readonly IRepository<OemStockEventLog> _stockEventLogRepo;
        private readonly IRepository<OemStockRepairing> _stockRepairingRepo;
        private readonly IRepository<OemOrderMain> _orderMainRepo;
        private readonly IRepository<OemProductMain> _productRepo;
        private readonly IRepository<OemProductCategory> _categoryRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<OemCharge> _oemChargeRepo;
        private readonly IProductService _productService;
        private readonly ISysConfigService _sysConfigService;
        public OemStockService(
            IRepository<OemStock> stockRepo,
            IRepository<OemStockLog> stockLogRepo,
            IRepository<OemStockEventLog> stockEventLogRepo,
            IRepository<OemStockRepairing> stockRepairingRepo,
            IRepository<OemOrderMain> orderMainRepo,
            IRepository<OemProductMain> productRepo,
            IRepository<OemProductCategory> categoryRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<OemCharge> oemChargeRepo,
            IProductService productService,
            ISysConfigService sysConfigService
            )
        {
            _stockRepo = stockRepo;
            _stockLogRepo = stockLogRepo;
            _stockEventLogRepo = stockEventLogRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _orderMainRepo = orderMainRepo;
            _productRepo = productRepo;
            _categoryRepo = categoryRepo;
            _packingMainRepo = packingMainRepo;
            _oemChargeRepo = oemChargeRepo;
            _productService = productService;
            _sysConfigService = sysConfigService;
        }
        /// <summary>
        /// Writes one log row and sets the unit's status, with no event row and no charge lookup.
        /// The entity sent to UpdateAsync carries only Id and Status.
        /// </summary>
        public async Task CreateLog(StockServiceInput.Create input, long creatorId)
        {
            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it the awaited repository calls would run outside the scope.
            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                await _stockLogRepo.AddAsync(new OemStockLog()
                {
                    StockId = input.StockId,
                    Status = input.Status,
                    Memo = input.Memo,

                    OrderMainId = input.OrderMainId,
                    OrderDetailId = input.OrderDetailId,
                }, creatorId);
                await _stockRepo.UpdateAsync(new OemStock()
                {
                    Id = input.StockId,
                    Status = input.Status,
                }, creatorId);
                // Complete must come after both writes succeed; if either await throws, the scope
                // is disposed uncompleted and rolls back.
                tran.Complete();
            }
        }
        /// <summary>
        /// Batch path: loads current stocks, looks up charges, then builds log rows, stock updates
        /// and event rows in memory before writing them. A log row is built for every input, but an
        /// input whose StockId matches no non-deleted stock gets no stock update and no event.
        /// </summary>
        public async Task CreateLog(List<StockServiceInput.Create> inputs, long creatorId)
        {
            //取得現有狀態
            List<OemStock> ltStocks = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && inputs.Select(o => o.StockId).Contains(r.Id)).ToListAsync();

            // 依產品型號，取得清消費用
            var charge = _oemChargeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Type == 100);
            // The product query is filtered by the product ids of the stocks just loaded, so only
            // models actually involved are joined against charges.
            var pro = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStocks.Select(o => o.ProductId).Contains(r.Id));

            // Joins charge rows of EN_Type 100 to products on ModelNo, giving productId/Charge
            // pairs. For example, product 5 with model X and a charge row for X of 300 yields {5,
            // 300}. A model with several charge rows yields several pairs.
            var ltProCharges = await charge.Join(pro, charge => charge.ModelNo, product => product.ModelNo, (_charge, _product) => new { productId = _product.Id, Charge = _charge.Charge }).ToListAsync();

            // Collects the stocks found in the database whose Status and order links were changed
            // below.
            List<OemStock> ltSave = new List<OemStock>();
            //開始比對列表
            List<OemStockLog> ltLogs = new List<OemStockLog>();
            // Event rows are produced only for the status codes tested below; other statuses
            // create just the log row and the stock update.
            List<OemStockEventLog> ltEvents = new List<OemStockEventLog>();

            // Inputs are handled in order; if two inputs name the same stock, both log rows are
            // kept and the later input's status is the one left on the shared entity.
            foreach (var item in inputs)
            {
                //log加到陣列
                ltLogs.Add(new OemStockLog()
                {
                    StockId = item.StockId,
                    Status = item.Status,
                    Memo = item.Memo,

                    OrderMainId = item.OrderMainId,
                    OrderDetailId = item.OrderDetailId,
                });

                //stock存到陣列
                OemStock? stock = ltStocks.Where(o => o.Id == item.StockId).FirstOrDefault();
                // Matching is by Id against the stocks loaded at the start, which excludes deleted
                // stocks.
                if (stock != null)
                {
                    stock.Status = item.Status;
                    // Status 600 detaches the unit from its order and records an EN_Type 100 event
                    // with zero charge; the input's order ids are ignored here.
                    if (item.Status == 600)
                    {//若是狀態為待清潔，需回填至庫存 及 新增清潔紀錄
                        // EN_Type 100 自佳醫清潔倉庫回收
                        stock.OrderMainId = null;
                        // Both order ids must be cleared together so the unit carries no partial
                        // order link.
                        stock.OrderDetailId = null;
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 100,
                            Memo = "已回收到佳醫，等待清潔指示"
                        });
                    }
                    else
                    {
                        // For every other status the order link is taken from the input as given,
                        // so an input without order ids clears the unit's link.
                        stock.OrderMainId = item.OrderMainId;
                        stock.OrderDetailId = item.OrderDetailId;
                    }

                    // Status 700 records an EN_Type 300 event whose Charge comes from the model's
                    // charge row. Following the example above, a stock of product 5 gets Charge
                    // 300; a product with no charge row gets 0.
                    if (item.Status == 700)
                    {
                        // 依據型號，找出清潔費用，並回填到清潔紀錄
                        int charge2 = 0;
                        // FirstOrDefault takes the first pair when a model has several charge
                        // rows.
                        var search = ltProCharges.Where(o => o.productId == stock.ProductId).FirstOrDefault();
                        if (search != null)
                        {
                            charge2 = search.Charge;
                        }
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = charge2,
                            EN_Type = 300,
                            Memo = "開始清消"
                        });
                    }

                    // Status 750 records an EN_Type 400 event and keeps the caller's memo instead
                    // of a fixed text.
                    if (item.Status == 750)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 400,
                            Memo = item.Memo
                        });
                    }

                    // Status 800 maps to an EN_Type 600 event with zero charge.
                    if (item.Status == 800)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 600,
                            Memo = "開始維修"
                        });
                    }
                    // Status 9900 maps to EN_Type 700 and, like 750, keeps the caller's memo.
                    if (item.Status == 9900)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 700,
                            Memo = item.Memo
                        });
                    }
                    // Status 9999 maps to an EN_Type 900 event with zero charge.
                    if (item.Status == 9999)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 900,
                            Memo = "確認報廢"
                        });
                    }
                    // Compared against the enum value of Status.可租用 rather than a literal; it maps
                    // to EN_Type 9999.
                    if (item.Status == (int)Enums.Stock.Status.可租用)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 9999,
                            Memo = "轉可租用"
                        });
                    }
                    // Status 5100 maps to EN_Type 1000 with the caller's memo.
                    if (item.Status == 5100)
                    {
                        ltEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = 1000,
                            Memo = item.Memo
                        });
                    }
                    // Every found stock is queued for update, whether or not any event was
                    // produced for it.
                    ltSave.Add(stock);
                }
            }

            // Event rows are written only when at least one was produced, so the repository is not
            // called with an empty range.
            if (ltEvents != null && ltEvents.Count > 0)
            {
                await _stockEventLogRepo.AddRangeAsync(ltEvents, creatorId);
            }

            // Unlike the single-input overload, these three writes are not wrapped in a
            // TransactionScope in this method.
            await _stockLogRepo.AddRangeAsync(ltLogs, creatorId);
            // Saves the entities that were loaded and modified in the loop, with their new Status
            // and order ids.
            await _stockRepo.UpdateRangeAsync(ltSave, creatorId);
        }
        /// <summary>
        /// Returns one page of a unit's log rows, newest first, each enriched with receiver, mobile
        /// and packing data from its order.
        /// </summary>
        public async Task<object> GetHistory(int currentPage, int pageSize, long stockId)
        {
            // Id is the tiebreaker so rows with equal CreateDatetime keep a stable order across
            // pages.
            IOrderedQueryable<OemStockLog> query = _stockLogRepo.ReadOnly()
                .Where(r => r.StockId == stockId && r.DeleteDatetime == null)
                .OrderByDescending(o => o.CreateDatetime)
                .ThenByDescending(o => o.Id);

            // Writes the generated SQL to the debug log before the query runs.
            Debug.AppendLog(query.ToQueryString());

            // The total is counted over the full filtered query before paging, so it reflects all
            // log rows of the unit.
            int total = query.Count();
            // Pages are 1-based: page 3 with size 10 skips 20 rows and takes the next 10.
            List<OemStockLog> entities = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            // Orders are loaded without a DeleteDatetime filter, so deleted orders still enrich
            // their rows and expose OrderDeleteDatetime.
            List<OemOrderMain> orders = await _orderMainRepo.ReadOnly().Where(r => entities.Select(o => o.OrderMainId).Contains(r.Id)).ToListAsync();

            // Only packing rows of EN_Type 200 are loaded, also including deleted ones, whose
            // deletion time is passed through.
            List<PackingMain> pm = await _packingMainRepo.ReadOnly().Where(r => r.EN_Type == 200 && orders.Select(o => o.Id).Contains(r.OrderMainId)).ToListAsync();

            List<StockServiceOutput.HistoryItem> ltResult = new List<StockServiceOutput.HistoryItem>();
            foreach (var entity in entities)
            {
                StockServiceOutput.HistoryItem item = new StockServiceOutput.HistoryItem();
                // Common fields are copied from the log entity first; order and packing fields are
                // then set on top.
                ConvertHelper.Reflection(item, entity);
                // Rows with no order or a non-positive order id keep empty receiver and packing
                // fields.
                if (entity.OrderMainId != null && entity.OrderMainId > 0)
                {
                    var order = orders.FirstOrDefault(o => o.Id == entity.OrderMainId);
                    if (order != null)
                    {
                        item.Receiver = order.Receiver;
                        item.Mobile = order.Mobile;
                        item.OrderDeleteDatetime = order.DeleteDatetime;
                    }
                    // When an order has several type-200 packing rows, the first one loaded is
                    // used.
                    var find = pm.FirstOrDefault(o => o.OrderMainId == entity.OrderMainId);
                    if (find != null)
                    {
                        item.PackingMainId = find.Id;
                        item.PackingNum = find.PackingNum;
                        item.PackingDeleteDatetime = find.DeleteDatetime;
                    }
                }
                ltResult.Add(item);
            }

            return ConvertHelper.GetPageList(ltResult, total, currentPage, pageSize);
        }
        /// <summary>
        /// Fixed set of 13 statuses that the OEM stock views expose; the list is rebuilt on every
        /// call.
        /// </summary>
        public List<Status> ltOemStockStatus()
        {
            List<Status> ltStatus = new List<Status>()
            {
                Status.可租用,
                Status.已被預約,
                Status.出貨在途中,
                Status.出租中,
                Status.已回收,
                Status.清潔中,
                Status.維修待確認,
                Status.維修中,
                Status.租轉售待確認,
                Status.租轉售,
                Status.轉回代工倉庫,
                Status.報廢待確認,
                Status.報廢
            };
            return ltStatus;
        }
        /// <summary>
        /// Keeps only the EnumHelper entries whose value is in ltOemStockStatus, so the result
        /// follows EnumToList order, not the order of that list.
        /// </summary>
        public List<object> OemStockStatus()
        {
            var stock = ltOemStockStatus().Select(enValue => ((int)enValue).ToString());

            List<object> ltStatus = new List<object>();
            foreach (EnumHelper<Status>.EnumList item in EnumHelper<Status>.EnumToList())
            {
                // Both sides are converted to strings the same way, so this matches exactly when
                // the integer values are equal.
                if (stock.Contains(((int)item.Value).ToString()))
                {
                    ltStatus.Add(item);
                }
            }
            return ltStatus;
        }
        /// <summary>
        /// Pages products that have at least one non-deleted stock matching the status and
        /// property-number filters. It then attaches a per-product stock summary, or a seat-width
        /// breakdown for wheelchair categories.
        /// </summary>
        public async Task<object> GetList(long marketId, StockServiceInput.Query postBody)
        {
            Debug.AppendLog("=======================OemStockService.GetList=======================");
            // Subquery of category ids under the requested parent; a marketId of -1, or a ParentId
            // of null or -1, turns that condition off.
            IQueryable<long> qCate = _categoryRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId) && (postBody.ParentId == null || postBody.ParentId == -1 || r.ParentId == postBody.ParentId)).Select(r => r.Id);
            string keyword = "";
            // A blank or whitespace-only keyword leaves keyword empty, which disables the keyword
            // condition.
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // The stock subquery limits products to those with a qualifying stock unit. A null or
            // empty status list accepts any status. A property number that trims to empty matches
            // every unit, since every string contains the empty string.
            IOrderedQueryable<OemProductMain> query = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && (marketId == -1 || r.MarketId == marketId) && (postBody.ParentId == null || postBody.ParentId == -1 || qCate.Contains((long)r.CategoryId))
            && (postBody.CategoryId == null || postBody.CategoryId == -1 || r.CategoryId == postBody.CategoryId)
            && (keyword == "" || (keyword.Length > 0 && (r.ProductCode.ToLower().Contains(keyword) || r.Name.ToLower().Contains(keyword))))
            && _stockRepo.ReadOnly().Where(s => s.DeleteDatetime == null
                && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)s.Status))
                && (postBody.PropertyNo == null || s.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower()))
                ).Select(s => s.ProductId).Contains(r.Id)
            ).OrderBy(r => r.Sort).ThenBy(r => r.Id);
            Debug.AppendLog(query.ToQueryString());

            // The total counts products, not stock units, so paging in the result is by product.
            int total = query.Count();
            List<OemProductMain> ltProduct = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

            var ltProductIds = ltProduct.Select(o => o.Id).ToList();
            #region 取得stock
            // Stocks for the page's products are loaded with no status filter. The requested
            // statuses are passed to the helper separately, so it still sees every unit of the
            // product.
            List<OemStock> ltStockAll = await this.GetProductStocks(ltProductIds, null);
            // The property-number filter is reapplied in memory, so summaries only count units
            // whose number contains the trimmed text.
            if (ltStockAll != null && postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length > 0)
            {
                ltStockAll = ltStockAll.Where(o => o.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())).ToList();
            }
            #endregion
            #region 取得所有維修紀錄
            // Repair records are loaded for all units on the page at once, instead of per product.
            var ltStockRepairing = await _stockRepairingRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStockAll.Select(o => o.Id).Contains(r.StockId)).ToListAsync();
            #endregion

            var ltWheelchairCategoryIds = await _sysConfigService.GetOemCategoryIds_Wheelchair();
            var ltSeatWidthAttrs = await _productService.GetltAttributes(Enums.ProductAttributes.Type.代工_尺寸, null);
            var ltOemStockStatus = OemStockStatus();
            List<StockServiceOutput.ListItem> ltResult = new List<StockServiceOutput.ListItem>();
            foreach (var entity in ltProduct)
            {
                StockServiceOutput.ListItem item = new StockServiceOutput.ListItem()
                {
                    Id = entity.Id,
                    MarketId = entity.MarketId,
                    Name = entity.Name,
                    CoverImage = entity.CoverImage,
                    ProductCode = entity.ProductCode,
                    IsWheelchair = ltWheelchairCategoryIds.Contains(entity.CategoryId),
                    ltStatus = new List<StockOutput.StatusItem>(),
                    ltSeatWidthAttrs = new List<Models.ProductAttributes.ListItem>(),
                };

                // The helper gets the product id plus page-wide lists, so one query set serves
                // every product on the page.
                OemHelper.Stock.TransformTo.StatusItem entityHelp = new OemHelper.Stock.TransformTo.StatusItem()
                {
                    ltOemStockStatus = ltOemStockStatus,
                    productId = item.Id,
                    ltStatus = postBody.Status,
                    ltSeatWidthAttrIds = postBody.SeatWidthAttrs,
                    ltStockAll = ltStockAll,
                    ltRepairingAll = ltStockRepairing,
                    ltSeatWidthAttrAll = ltSeatWidthAttrs
                };

                // Non-wheelchair products get a reserved quantity and status counts; wheelchair
                // products get only the seat-width breakdown, and the other list stays empty.
                if (item.IsWheelchair == false)
                {
                    if (ltStockAll != null)
                    {
                        item.ReservedQty = entityHelp.GetReservedQty(null);
                    }
                    item.ltStatus = entityHelp.GetltStatusItems(null);
                }
                else
                {
                    item.ltSeatWidthAttrs = entityHelp.GetltSeatWidthAttrs();
                }

                ltResult.Add(item);
            }

            return ConvertHelper.GetPageList(ltResult, total, postBody.CurrentPage, postBody.PageSize);
        }
        /// <summary>
        /// Finds a unit by exact PropertyNo match against the trimmed barcode and throws NotFound
        /// when none exists. It also reports which confirmation steps apply to the unit's current
        /// status.
        /// </summary>
        public async Task<object> GetByBarcode(string barcode)
        {
            OemStock? stock = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.PropertyNo == barcode.Trim()).FirstOrDefaultAsync();
            if (stock == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            // Only unverified event rows (EN_Verified 0) count toward the confirmation flags
            // below.
            List<OemStockEventLog>? logs = await _stockEventLogRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StockId == stock.Id && r.EN_Verified == 0).ToListAsync();

            bool isConfirmClean = false;
            // Cleaning confirmation applies only at status 600 with exactly one unverified EN_Type
            // 200 event; zero or two such events leave the flag false.
            if (stock.Status == 600 && logs != null)
            {
                if (
                    logs.Count(o =>
                        o.EN_Type == 200
                        ) == 1
                    )
                {
                    isConfirmClean = true;
                }
            }
            bool isConfirmRepair = false;
            // Repair confirmation uses the same rule at status 750 with EN_Type 500.
            if (stock.Status == 750 && logs != null)
            {
                if (
                    logs.Count(o =>
                        o.EN_Type == 500
                        ) == 1
                    )
                {
                    isConfirmRepair = true;
                }
            }
            bool isConfirmUnusable = false;
            // Unusable confirmation uses the same rule at status 9900 with EN_Type 800.
            if (stock.Status == 9900 && logs != null)
            {
                if (
                    logs.Count(o =>
                        o.EN_Type == 800
                        ) == 1
                    )
                {
                    isConfirmUnusable = true;
                }
            }
            // The product is read without a deletion filter, and First throws if the stored status
            // has no matching enum entry.
            return new
            {
                product = await _productRepo.ReadOnly().Where(r => r.Id == stock.ProductId).FirstOrDefaultAsync(),
                stock,
                isAvailable = stock.Status == (int)Enums.Stock.Status.可租用,
                isConfirmClean,
                isConfirmRepair,
                isConfirmUnusable,
                status = EnumHelper<Status>.EnumToList().Where(o => (int)o.Value == stock.Status).First()
            };
        }
        /// <summary>
        /// Single-product form that delegates to the list overload.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(long productMainId, Status? enStatus, long? seatWidthAttrId = null)
        {
            return await GetProductStocks(new List<long>() { productMainId }, enStatus, seatWidthAttrId);
        }
        /// <summary>
        /// A null enStatus accepts every status, and a null or -1 seatWidthAttrId accepts every
        /// seat width; an empty id list returns an empty list.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(List<long> productMainIds, Status? enStatus, long? seatWidthAttrId = null)
        {
            List<OemStock> ltStockAll = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && productMainIds.Contains(r.ProductId) &&
                (enStatus == null || (int)r.Status == (int)enStatus)
                &&
                (seatWidthAttrId == null || seatWidthAttrId == (long?)(-1) || r.SeatWidthAttrId == seatWidthAttrId)
                ).ToListAsync();
            return ltStockAll;
        }
        /// <summary>
        /// Single-product form that delegates to the list overload.
        /// </summary>
        public async Task<List<StockOutput.AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null)
        {
            return await GetAvailableStockList(new List<long>() { productId }, seatWidthAttrId);
        }
        /// <summary>
        /// Returns units in Status.可租用 sorted by PropertyNo. ModifyDatetime falls back to
        /// CreateDatetime for units never modified.
        /// </summary>
        public async Task<List<StockOutput.AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null)
        {
            var availableStocks = await GetProductStocks(productIds, Status.可租用, seatWidthAttrId);

            return availableStocks
                .OrderBy(o => o.PropertyNo)
                .Select(o => new StockOutput.AvailableItem
                {
                    StockId = o.Id,
                    ProductId = o.ProductId,
                    PropertyNo = o.PropertyNo,
                    SeatWidthAttrId = o.SeatWidthAttrId,
                    ModifyDatetime = o.ModifyDatetime != null ? o.ModifyDatetime : o.CreateDatetime,
                })
                .ToList();
        }
        /// <summary>
        /// Ids that are unknown or point to deleted stocks are simply absent from the result.
        /// </summary>
        public async Task<List<OemStock>> GetStockByIds(List<long> stockIds)
        {
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && stockIds.Contains(r.Id))
                .ToListAsync();
        }
        /// <summary>
        /// Turns checked items of EN_StockType 200 into status-change inputs and applies them
        /// through the batch CreateLog. Nothing is written when no item qualifies.
        /// </summary>
        public async Task ConfirmQC(StockModels.Input.ConfirmQC postBody, long creatorId)
        {
            Debug.AppendLog("======================= OemStockService.ConfirmQC =======================");
            var data = postBody.List.Where(o => o.IsChecked == true && o.EN_StockType == 200).ToList();
            if (data != null && data.Count > 0)
            {
                short status = postBody.Status;
                var inputs = new List<StockServiceInput.Create>();
                foreach (var item in data)
                {
                    // Memo rule: 750 and 9900 keep the item's own memo, 5100 uses a fixed text,
                    // and every other status uses the default text.
                    string memo = "回收／清消／維修／報廢";
                    if (status == 750 || status == 9900)
                    {
                        memo = item.Memo;
                    }
                    else if (status == 5100)
                    {
                        memo = "庫存清單-租轉售";
                    }
                    // The order ids stay at their defaults, which CreateLog copies onto the stock
                    // for any status other than 600.
                    inputs.Add(
                        new StockServiceInput.Create()
                        {
                            StockId = item.StockId,
                            Status = status,
                            Memo = memo,
                        }
                    );
                }
                // All qualifying items are applied in one batch call, so they get one shared
                // charge lookup.
                await this.CreateLog(inputs, creatorId);
            }
        }
    }
}
