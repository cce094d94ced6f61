/*
 * Manages OEM stock items: it records status changes, lists products with their stock, shows a
 * stock's history, looks up a stock by barcode and confirms QC results. A status change goes
 * through CreateLog, which writes a log row and the new stock status in one ambient transaction;
 * the batch form also clears or copies order links and adds event-log rows for certain target
 * statuses. GetList pages products that have matching stock, then hands the page's stocks, repair
 * rows, wheelchair category ids and seat-width attributes to a per-product transform. ConfirmQC
 * filters the posted items, builds log inputs and passes them all to the batch CreateLog in one
 * call. The class has only injected repositories and services, set once in the constructor.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Helpers.OemHelper.Stock;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.OemStockService;
using static ZendeVio.Core.Models.StockService;
using static ZendeVio.Core.Models.StockService.Output;
using ZendeVio.Core.Su;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Transactions;
using TransactionScope = System.Transactions.TransactionScope;
using Stock = ZendeVio.Core.Enums.Stock;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Implements IOemStockService; every method reads or writes through the injected repositories,
    /// and none keeps state between calls.
    /// </summary>
    public class OemStockService : IOemStockService
    {
        /// <summary>
        /// Reads mostly use ReadOnly(); the batch CreateLog queries _stockRepo without it so that
        /// it can change the loaded stock entities and save them.
        /// </summary>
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

        /// <summary>
        /// Stores each dependency as given; nothing is checked for null here.
        /// </summary>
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
        /// Writes one log row and one stock status change. Unlike the batch overload, it adds no
        /// event rows and leaves the stock's order links alone. The stock update passes an OemStock
        /// with only Id and Status set, so what happens to its other columns depends on
        /// UpdateAsync.
        /// </summary>
        public async Task CreateLog(Models.OemStockService.Input.Create input, long creatorId)
        {
            // Async flow must be enabled so the ambient transaction stays attached across the
            // awaits; without it the repository calls would run outside the scope.
            using (var tran = new System.Transactions.TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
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
                // Completing marks the scope to commit on dispose; if either write throws first,
                // disposal rolls back both.
                tran.Complete();
            }
        }

        /// <summary>
        /// Loads every input's stock and the cleaning charges up front, then changes the stocks and
        /// collects log and event rows in memory. It writes them all in one transaction at the end.
        /// An input whose StockId is missing or deleted still gets a log row, but no stock update
        /// or event. If the same StockId appears twice, one entity is changed twice, so the last
        /// status wins, and it is added to updateStocks twice.
        /// </summary>
        public async Task CreateLog(List<Models.OemStockService.Input.Create> inputs, long creatorId)
        {
            #region 商品是否需清潔
            // Tracked, so a second batch in the same request updates the stocks the first one attached.
            var ltStocks = await _stockRepo
                .Where(r => r.DeleteDatetime == null
                    && inputs.Select(o => o.StockId).Contains(r.Id))
                .ToListAsync();

            // Joins charges of type 清消 to the loaded stocks' products by ModelNo. This gives one
            // row per matching pair, so a product whose ModelNo has several charges gets several
            // rows, and the loop takes the first one.
            var ltDBCharge = await _oemChargeRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && r.EN_Type == (int)Enums.Oem.ChargeType.清消)
                .Join(
                    _productRepo.ReadOnly().Where(r => ltStocks.Select(o => o.ProductId).Contains(r.Id)),
                    charge => charge.ModelNo,
                    product => product.ModelNo,
                    (_charge, _product) => new
                    {
                        productId = _product.Id,
                        Charge = _charge.Charge
                    })
                .ToListAsync();
            #endregion 商品是否需清潔

            var updateStocks = new List<OemStock>();
            var logs = new List<OemStockLog>();
            var ltStockEvents = new List<OemStockEventLog>();
            foreach (var item in inputs)
            {
                logs.Add(new OemStockLog()
                {
                    StockId = item.StockId,
                    Status = item.Status,
                    Memo = item.Memo,
                    OrderMainId = item.OrderMainId,
                    OrderDetailId = item.OrderDetailId,
                });

                // Linear search of the loaded stocks for each input; this is where unknown or
                // deleted stock ids drop out.
                var stock = ltStocks.Where(o => o.Id == item.StockId).FirstOrDefault();
                if (stock != null)
                {
                    stock.Status = item.Status;
                    // A stock moved to 已回收 is detached from its order and gets a 待確認清消 event with
                    // zero charge.
                    if (item.Status == (int)Stock.Status.已回收)
                    {
                        stock.OrderMainId = null;
                        stock.OrderDetailId = null;
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.待確認清消,
                            Memo = "已回收到佳醫，等待清潔指示"
                        });
                    }
                    else
                    {
                        // Every other status copies the input's order ids, which may be null, onto
                        // the stock. A caller that leaves them unset therefore also clears the
                        // stock's order link.
                        stock.OrderMainId = item.OrderMainId;
                        stock.OrderDetailId = item.OrderDetailId;
                    }

                    // The cleaning event carries the product's cleaning charge, or 0 when none
                    // matched. For example, a stock of product 7 with a matched charge of 300 logs
                    // Charge 300; with no match it logs 0.
                    if(item.Status == (int)Stock.Status.清潔中)
                    {
                        var charge = 0;
                        var dbCharge = ltDBCharge.FirstOrDefault(o => o.productId == stock.ProductId);
                        if (dbCharge != null)
                            charge = dbCharge.Charge;

                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = charge,
                            EN_Type = (int)Enums.Oem.Stock.EventType.開始清消,
                            Memo = "開始清消"
                        });
                    }

                    // The pending-confirmation events (維修待確認, 報廢待確認, 租轉售待確認) keep the caller's
                    // memo; the other events use fixed text.
                    if (item.Status == (int)Stock.Status.維修待確認)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.待確認維修,
                            Memo = item.Memo
                        });
                    }

                    // Statuses without a matching branch here, such as 出租中, change the stock but
                    // add no event row.
                    if (item.Status == (int)Stock.Status.維修中)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.開始維修,
                            Memo = "開始維修"
                        });
                    }

                    if (item.Status == (int)Stock.Status.報廢待確認)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.待確認報廢,
                            Memo = item.Memo
                        });
                    }

                    if (item.Status == (int)Stock.Status.報廢)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.轉報廢,
                            Memo = "確認報廢"
                        });
                    }

                    if (item.Status == (int)Stock.Status.可租用)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.轉可租用,
                            Memo = "轉可租用"
                        });
                    }

                    if (item.Status == (int)Stock.Status.租轉售待確認)
                    {
                        ltStockEvents.Add(new OemStockEventLog()
                        {
                            StockId = stock.Id,
                            EventDate = DateTime.Now,
                            Charge = 0,
                            EN_Type = (int)Enums.Oem.Stock.EventType.待確認售出,
                            Memo = item.Memo
                        });
                    }

                    // Only stocks that were found are saved; the change-tracked entity itself is
                    // passed to UpdateRangeAsync.
                    updateStocks.Add(stock);
                }
            }


            // All three writes share one transaction with async flow, so event rows, log rows and
            // stock updates commit together or not at all.
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // The list is never null; this check only skips the insert when no input produced
                // an event.
                if(ltStockEvents != null && ltStockEvents.Count > 0)
                    await _stockEventLogRepo.AddRangeAsync(ltStockEvents, creatorId);

                // Logs are inserted for every input, including those whose stock was not found.
                await _stockLogRepo.AddRangeAsync(logs, creatorId);
                await _stockRepo.UpdateRangeAsync(updateStocks, creatorId);
                tran.Complete();
            }
        }

        /// <summary>
        /// Returns one page of a stock's non-deleted status logs, newest first, each filled in with
        /// its order's receiver details and its 代工 packing.
        /// </summary>
        public async Task<object> GetHistory(int currentPage, int pageSize, long stockId)
        {
            #region 庫存狀態歷史紀錄
            // Id breaks ties between logs with the same CreateDatetime, so paging stays stable.
            // For example, page 3 with size 10 skips 20 rows.
            var qBase = _stockLogRepo.ReadOnly()
                .Where(r => r.StockId == stockId
                    && r.DeleteDatetime == null)
                .OrderByDescending(o => o.CreateDatetime)
                .ThenByDescending(o => o.Id);
            // Writes the generated SQL to the debug log.
            Debug.AppendLog(qBase.ToQueryString());

            // Counted on the same query before paging, so total covers every matching log, not
            // just this page.
            int total = qBase.Count();
            var entities = await qBase
                .Skip(pageSize * (currentPage - 1))
                .Take(pageSize)
                .ToListAsync();
            #endregion 庫存狀態歷史紀錄


            #region 出租單
            // Loads only the orders that this page's logs refer to, without a deletion filter, so
            // deleted orders still appear and their DeleteDatetime is reported.
            var orders = await _orderMainRepo.ReadOnly().Where(r => entities.Select(o => o.OrderMainId).Contains(r.Id)).ToListAsync();
            // Only 代工 packings are matched, again without a deletion filter; PackingDeleteDatetime
            // exposes whether the packing was removed.
            var packings = await _packingMainRepo.ReadOnly()
                .Where(r => r.EN_Type == (int)Enums.Packing.Type.代工
                    && orders.Select(o => o.Id).Contains(r.OrderMainId))
                .ToListAsync();
            #endregion 出租單


            #region 列表
            var data = new List<Models.OemStockService.Output.HistoryItem>();
            foreach (var entity in entities)
            {
                var o = new Models.OemStockService.Output.HistoryItem();
                // Base fields come from the log entity through Reflection; order and packing
                // details are added only when there is an order id.
                o.Reflection(entity);

                // A null OrderMainId compares false here, so logs without an order keep empty
                // order and packing fields.
                if (entity.OrderMainId>0)
                {
                    var order = orders.FirstOrDefault(o => o.Id == entity.OrderMainId);
                    if (order != null)
                    {
                        o.Receiver = order.Receiver;
                        o.Mobile = order.Mobile;
                        o.OrderDeleteDatetime = order.DeleteDatetime;
                    }

                    // If an order has several 代工 packings, the first one loaded is shown.
                    var packing = packings.FirstOrDefault(o => o.OrderMainId == entity.OrderMainId);
                    if (packing != null)
                    {
                        o.PackingMainId = packing.Id;
                        o.PackingNum = packing.PackingNum;
                        o.PackingDeleteDatetime = packing.DeleteDatetime;
                    }
                }
                data.Add(o);
            }
            #endregion 列表
            return data.GetPageList(total, currentPage, pageSize);
        }

        /// <summary>
        /// The fixed set of 13 statuses that the OEM back office shows, in this order.
        /// </summary>
        public List<Stock.Status> ltOemStockStatus()
        {
            var list = new List<Stock.Status>
            {
                Stock.Status.可租用,
                Stock.Status.已被預約,
                Stock.Status.出貨在途中,
                Stock.Status.出租中,
                Stock.Status.已回收,
                Stock.Status.清潔中,
                Stock.Status.維修待確認,
                Stock.Status.維修中,
                Stock.Status.租轉售待確認,
                Stock.Status.租轉售,
                Stock.Status.轉回代工倉庫,
                Stock.Status.報廢待確認,
                Stock.Status.報廢
            };
            return list;
        }

        /// <summary>
        /// Filters the full status enum list down to the OEM statuses by comparing their numeric
        /// values as strings. The result keeps EnumToList's order, not the order of
        /// ltOemStockStatus.
        /// </summary>
        public List<object> OemStockStatus()
        {
            #region 取得顯示在 OEM 後台的狀態
            var oemStatus = ltOemStockStatus()
                .Select(enValue => ((int)enValue).ToString());
            var data = new List<object>();
            foreach (var status in EnumHelper<Stock.Status>.EnumToList())
            {
                // status.Value is converted with Convert.ToInt32 so it can be compared with the
                // enum values collected above.
                int value = Convert.ToInt32(status.Value);
                if (oemStatus.Contains(value.ToString()))
                {
                    data.Add(status);
                }
            }
            #endregion 取得顯示在 OEM 後台的狀態
            return data;
        }

        /// <summary>
        /// Pages products that have at least one matching non-deleted stock, then builds a stock
        /// summary for each product on the page. A marketId of -1 means every market; a ParentId or
        /// CategoryId that is null or -1 disables that filter.
        /// </summary>
        public async Task<object> GetList(long marketId, Models.OemStockService.Input.Query postBody)
        {
            Debug.AppendLog($"======================={GetType().Name}.GetList=======================");

            #region 產品類別Ids
            // Kept as an IQueryable, so it runs as a subquery inside the product query rather than
            // being loaded separately.
            var qCate = _categoryRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (marketId == -1 || r.MarketId == marketId)
                    && (
                        postBody.ParentId == null 
                        || postBody.ParentId == -1 
                        || r.ParentId == postBody.ParentId
                    )
                )
                .Select(r => r.Id);
            #endregion 產品類別Ids


            #region 產品
            // The keyword is trimmed and lowercased; a null or blank keyword becomes empty and
            // matches every product.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
                keyword = postBody.Keyword.Trim().ToLower();
            // The stock subquery requires at least one non-deleted stock in one of the requested
            // statuses and with a matching property number, so products with no such stock are
            // left out. An empty or null Status list accepts any status, and a whitespace-only
            // PropertyNo trims to empty and matches every stock. Products are sorted by Sort and
            // then Id.
            var qBase = _productRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (marketId == -1 || r.MarketId == marketId)
                    && (
                        postBody.ParentId == null
                        || postBody.ParentId == -1
                        || qCate.Contains(r.CategoryId)
                    )
                    && (
                        postBody.CategoryId == null
                        || postBody.CategoryId == -1
                        || r.CategoryId == postBody.CategoryId
                    )
                    && (
                        keyword == ""
                        || keyword.Length > 0 && (
                            r.ProductCode.ToLower().Contains(keyword)
                            || r.Name.ToLower().Contains(keyword)
                        )
                    )
                    && _stockRepo.ReadOnly()
                        .Where(s => s.DeleteDatetime == null
                            && (
                                postBody.Status == null
                                || postBody.Status.Count == 0
                                || postBody.Status.Contains((int)s.Status)
                            )
                            && (
                                postBody.PropertyNo == null
                                || s.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())
                            ))
                        .Select(s => s.ProductId)
                        .Contains(r.Id)
                )
                .OrderBy(r => r.Sort).ThenBy(r => r.Id);

            // Writes the generated SQL to the debug log.
            Debug.AppendLog(qBase.ToQueryString());
            // The total comes from the filtered query before paging, for use by GetPageList.
            int total = qBase.Count();

            // Skips PageSize * (CurrentPage - 1) rows; for example, page 2 of size 20 starts at
            // row 21.
            var ltEntities = await qBase
                .Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                .Take(postBody.PageSize)
                .ToListAsync();
            var productIds = ltEntities.Select(o => o.Id).ToList();
            #endregion 產品


            #region 庫存
            // Loads all non-deleted stocks of the page's products in every status. The status
            // filter is not applied here but passed to the transform as ltStatus, while the
            // property number is narrowed in memory only when it is non-blank.
            var ltStockAll = await GetProductStocks(productIds, null);
            if(ltStockAll != null && postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length>0)
            {
                ltStockAll = ltStockAll.Where(o => o.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())).ToList();
            }
            #endregion 庫存

            #region 其他狀態
            // Repair rows for the stocks that survived the property-number filter.
            var ltRepairingAll = await _stockRepairingRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && ltStockAll.Select(o => o.Id).Contains(r.StockId))
                .ToListAsync();
            #endregion 其他狀態


            #region 輪椅產品
            // Products in these configured categories get the seat-width breakdown instead of the
            // status breakdown.
            var ltWheelchairCategoryIds = await _sysConfigService.GetOemCategoryIds_Wheelchair();
            #endregion 輪椅產品


            #region 座寬屬性
            // All 代工_尺寸 attributes, shared by every product on the page.
            var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.代工_尺寸);
            #endregion 座寬屬性


            #region 輸出列表
            // Worked out once, outside the loop, since the list does not depend on the product.
            var ltOemStockStatus = OemStockStatus();

            var data = new List<Models.OemStockService.Output.ListItem>();
            foreach (var entity in ltEntities)
            {
                // 常態清單
                var o = new Models.OemStockService.Output.ListItem()
                {
                    Id = entity.Id,
                    MarketId = entity.MarketId,
                    Name = entity.Name,
                    CoverImage = entity.CoverImage,
                    ProductCode = entity.ProductCode,
                    IsWheelchair = ltWheelchairCategoryIds.Contains((long)entity.CategoryId!),
                    ltStatus = new List<StatusItem>(),
                    ltSeatWidthAttrs = new List<Models.ProductAttributes.ListItem>()
                };

                // Each product's transform gets its own productId plus the same page-wide lists
                // and the caller's status and seat-width filters. IsWheelchair above casts
                // CategoryId with a null-forgiving operator, so every listed product is expected
                // to have a category.
                var transform = new TransformTo.StatusItem()
                {
                    ltOemStockStatus = ltOemStockStatus,
                    productId = o.Id,
                    ltStatus = postBody.Status,
                    ltSeatWidthAttrIds = postBody.SeatWidthAttrs,

                    ltStockAll = ltStockAll,
                    ltRepairingAll = ltRepairingAll,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };

                // Products that are not wheelchairs get a reserved count and status items, and
                // their seat-width list stays empty. Wheelchairs get only seat-width items,
                // leaving ltStatus empty and ReservedQty at its default.
                if (!o.IsWheelchair)
                {
                    // ReservedQty is set only when a stock list was returned; otherwise it keeps
                    // its default.
                    if (ltStockAll != null)
                        o.ReservedQty = transform.GetReservedQty();
                    o.ltStatus = transform.GetltStatusItems();
                }
                else
                {
                    o.ltSeatWidthAttrs = transform.GetltSeatWidthAttrs();
                }
                data.Add(o);
            }

            // Wraps the page with the total from before paging, so the page counts follow the full
            // product match.
            object result = data.GetPageList(total, postBody.CurrentPage, postBody.PageSize);
            #endregion 輸出列表

            return result;
        }

        /// <summary>
        /// Finds a non-deleted stock whose PropertyNo equals the trimmed barcode exactly, and
        /// throws NotFound when none exists. It returns the stock and its product with flags the UI
        /// uses to decide what may be done next.
        /// </summary>
        public async Task<object> GetByBarcode(string barcode)
        {
            var stock = await _stockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.DeleteDatetime == null
                    && r.PropertyNo == barcode.Trim());
            if (stock == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Only unverified events (EN_Verified == 0) count toward the repair and scrap
            // confirmation flags.
            var ltEventLogs = await _stockEventLogRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && r.StockId == stock.Id
                    && r.EN_Verified == 0)
                .ToListAsync();

            // The latest event, by highest Id, regardless of whether it is verified; a stock with
            // no events gets the default value.
            var lastEventQtype = await _stockEventLogRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && r.StockId == stock.Id)
                .OrderByDescending(r => r.Id)
                .Select(r => r.EN_Type)
                .FirstOrDefaultAsync();

            // Both cleaning flags need status 已回收 and depend only on the latest event, so any
            // later event clears them.
            bool isConfirmClean = (stock.Status == (int)Stock.Status.已回收 && lastEventQtype == (int)Enums.Oem.Stock.EventType.已確認清消);
            bool isNoClean = (stock.Status == (int)Stock.Status.已回收 && lastEventQtype == (int)Enums.Oem.Stock.EventType.不清消轉可租用);
            bool isConfirmRepair = false;
            // isConfirmRepair is set only when exactly one unverified 已確認維修 event exists; zero, or
            // two or more, leave it false.
            if (stock.Status == (int)Stock.Status.維修待確認 && ltEventLogs != null)
            {
                if (ltEventLogs.Count(o => o.EN_Type == (int)Enums.Oem.Stock.EventType.已確認維修) == 1)
                    isConfirmRepair = true;
            }

            bool isConfirmUnusable = false;
            // Same exactly-one rule, using 已確認報廢 and status 報廢待確認.
            if (stock.Status == (int)Stock.Status.報廢待確認 && ltEventLogs != null)
            {
                if (ltEventLogs.Count(o => o.EN_Type == (int)Enums.Oem.Stock.EventType.已確認報廢) == 1)
                    isConfirmUnusable = true;
            }

            // The product may be null if it is missing. First() throws if the stock's Status value
            // is not in the enum list.
            return new
            {
                product = await _productRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == stock.ProductId),
                stock = stock,
                isShipAvailable = (stock.Status == (int)Stock.Status.可租用),
                isConfirmClean = isConfirmClean,
                isNoClean = isNoClean,
                isConfirmRepair = isConfirmRepair,
                isConfirmUnusable = isConfirmUnusable,
                status = EnumHelper<Stock.Status>.EnumToList()
                    .Where(o => (int)o.Value == stock.Status).First()
            };
        }

        /// <summary>
        /// Single-id overload that wraps the id in a list for the overload below.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(long productMainId, Stock.Status? enStatus, long? seatWidthAttrId = null)
        => await GetProductStocks(new List<long> { productMainId }, enStatus, seatWidthAttrId);
        /// <summary>
        /// A null enStatus accepts any status; a seatWidthAttrId of null or -1 accepts any seat
        /// width. Deleted stocks are always excluded.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(List<long> productMainIds, Stock.Status? enStatus, long? seatWidthAttrId = null)
        {
            return await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && productMainIds.Contains(r.ProductId!)
                    && (
                        enStatus == null
                        || (int)r.Status == Convert.ToInt32(enStatus)
                    )
                    && (
                        seatWidthAttrId == null
                        || seatWidthAttrId == -1
                        || r.SeatWidthAttrId == seatWidthAttrId
                    )
                )
                .ToListAsync();
        }

        /// <summary>
        /// Single-id overload of the available list below.
        /// </summary>
        public async Task<List<AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null)
        => await GetAvailableStockList(new List<long> { productId }, seatWidthAttrId);
        /// <summary>
        /// Available means status 可租用. Stocks are sorted by PropertyNo, and ModifyDatetime falls
        /// back to CreateDatetime for stocks that were never modified.
        /// </summary>
        public async Task<List<AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null)
            => (await GetProductStocks(productIds, Stock.Status.可租用, seatWidthAttrId))
            .OrderBy(o => o.PropertyNo)
            .Select(o => new AvailableItem()
            {
                StockId = o.Id,
                ProductId = o.ProductId,
                PropertyNo = o.PropertyNo,
                SeatWidthAttrId = o.SeatWidthAttrId,
                ModifyDatetime = o.ModifyDatetime == null ? o.CreateDatetime : o.ModifyDatetime,
            }).ToList();

        /// <summary>
        /// Ids that are missing or deleted are simply absent from the result; nothing is thrown.
        /// </summary>
        public async Task<List<OemStock>> GetStockByIds(List<long> stockIds)
        {
            return await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                    && stockIds.Contains(r.Id)
                ).ToListAsync();
        }

        /// <summary>
        /// Applies one target status to every checked 代工 item and returns without writing when none
        /// is left after filtering. All the log inputs are then saved together through the batch
        /// CreateLog.
        /// </summary>
        public async Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId)
        {
            Debug.AppendLog($"======================= {GetType().Name}.ConfirmQC =======================");

            #region 取出前端傳過來的資料
            List<Models.Stock.Input.MaintainStock> ltPostBody = postBody.List;
            ltPostBody = ltPostBody.Where(o => o.IsChecked && o.EN_StockType == (int)Enums.Stock.Type.代工).ToList();
            if(ltPostBody==null || ltPostBody.Count <= 0) return;

            var status = postBody.Status;
            #endregion 取出前端傳過來的資料


            #region 取得最後一筆事件為不需清潔的庫存
            // Only for target 可租用: collects stocks whose latest event, by highest Id, is 不清消轉可租用.
            // For example, a stock with events 10 (待確認清消) and 12 (不清消轉可租用) is included, but not if
            // a later event 15 of another type exists. All events of these stocks are loaded and
            // grouped in memory.
            List<long> ltAvailable = new List<long>();
            if (status == (int)Stock.Status.可租用)
            {
                var stockIds = ltPostBody.Select(o => o.StockId).ToList();
                var reserved = await _stockEventLogRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && stockIds.Contains(r.StockId))
                    .Select(r => new
                    {
                        r.Id,
                        r.StockId,
                        r.EN_Type
                    })
                    .ToListAsync();
                ltAvailable = reserved.GroupBy(o => o.StockId)
                    .Where(g => g.OrderByDescending(o => o.Id).First().EN_Type == (int)Enums.Oem.Stock.EventType.不清消轉可租用)
                    .Select(g => g.Key)
                    .ToList();
            }
            #endregion 取得最後一筆事件為不需清潔的庫存


            #region 組合 Log
            var logs = new List<Models.OemStockService.Input.Create>();
            foreach (Models.Stock.Input.MaintainStock o in ltPostBody)
            {
                #region Log 的 Memo
                // Default memo. 維修待確認 and 報廢待確認 use each item's own memo, 租轉售待確認 uses fixed text,
                // and the ltAvailable branch can only match when the status is 可租用, since the list
                // is empty otherwise.
                string memo = "回收／清消／維修／報廢";
                if (status == (int)Stock.Status.維修待確認 || status == (int)Stock.Status.報廢待確認)
                {
                    memo = o.Memo;
                }
                else if (status == (int)Stock.Status.租轉售待確認)
                {
                    memo = "庫存清單-租轉售";
                }
                else if (ltAvailable.Contains(o.StockId))
                {
                    memo = "回收／清消／維修／報廢\n不需清洗-轉可租用";
                }
                #endregion Log 的 Memo

                // Order ids are left unset, so they keep their defaults, and CreateLog copies them
                // onto each stock for every status other than 已回收.
                logs.Add(new Models.OemStockService.Input.Create()
                {
                    StockId = o.StockId,
                    Status = status,
                    Memo = memo,
                });
            }
            // One batch call, so all checked items change in a single transaction.
            await CreateLog(logs, creatorId);
            #endregion 組合 Log
        }

    }
}
