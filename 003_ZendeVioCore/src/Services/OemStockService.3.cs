/*
 * Manages OEM stock units: it records status changes with audit and event logs, pages a unit's
 * status history and a product stock listing, looks up a unit by property number and applies QC
 * confirmations in batches. ConfirmQC turns checked rows into inputs for the batch CreateLog,
 * where status changes update stock rows and add event entries, with a cleaning charge for the
 * cleaning status. GetList pages products, loads their stocks through GetProductStocks and passes
 * them, with repair records and seat-width attributes, to OemHelper's StatusItem for per-product
 * figures. GetAvailableStockList narrows GetProductStocks to the 可租用 status.
 */
namespace ZendeVio.Core.Services
{
    using ZendeVio.Core.Helpers;
    using ZendeVio.Core.Interfaces;
    using ZendeVio.Core.Enums;
    using ZendeVio.Core.Enums.Stock;
    using ZendeVio.Core.Middlewares;
    using ZendeVio.Core.Models;
    using ZendeVio.Core.Entities;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using System;
    using ZendeVio.Core.Enums.ProductAttributes;
    using ZendeVio.Core.Models.ProductAttributes;
    using ZendeVio.Core.Models.StockService.Output;

    public class OemStockService : IOemStockService
    {
        /// <summary>
        /// Repositories and services come in through the constructor and are only read here, so
        /// each call works on whatever scope the container gives them.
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
        /// Writes one status log and sets the same status on the stock row, both under one
        /// transaction.
        /// </summary>
        public async Task CreateLog(Models.OemStockService.Input.Create input, long creatorId)
        {
            // The async flow option lets the ambient transaction follow the awaits; if an
            // exception skips Complete, disposing the scope rolls back both writes.
            using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                await _stockLogRepo.AddAsync(new OemStockLog
                {
                    StockId = input.StockId,
                    Status = input.Status,
                    Memo = input.Memo
                }, creatorId);

                // The entity passed here carries only Id and Status from the input.
                await _stockRepo.UpdateAsync(new OemStock
                {
                    Id = input.StockId,
                    Status = input.Status
                }, creatorId);

                tran.Complete();
            }
        }

        /// <summary>
        /// Applies a batch of status changes: it loads the named stocks and per-product cleaning
        /// charges once, then builds status logs, updated stock rows and event logs in memory and
        /// saves them with three range calls.
        /// </summary>
        public async Task CreateLog(List<Models.OemStockService.Input.Create> inputs, long creatorId)
        {
            // Deleted stocks are left out, so an input naming one still gets a status log below
            // but no stock update or event entry.
            var ltStocks = await _stockRepo.Where(r => r.DeleteDatetime == null && inputs.Select(o => o.StockId).Contains(r.Id)).ToListAsync();

            // Charges of type 100 are joined to the stocks' products by ModelNo, giving
            // (productId, Charge) pairs; if several charges share a model number, the lookup below
            // takes the first pair.
            var qCharge = _oemChargeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Type == 100);
            var qProducts = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStocks.Select(o => o.ProductId).Contains(r.Id));
            var ltStockCharges = (await qCharge.Join(qProducts, charge => charge.ModelNo, product => product.ModelNo, (_charge, _product) => new
            {
                productId = _product.Id,
                _charge.Charge
            })
                .ToListAsync());


            var ltStockBefores = new List<OemStock>();
            var ltStockLogs = new List<OemStockLog>();
            var ltStockEventLogs = new List<OemStockEventLog>();

            // Each input adds exactly one status log whether or not its stock was found.
            foreach (var item in inputs)
            {
                ltStockLogs.Add(new OemStockLog
                {
                    StockId = item.StockId,
                    Status = item.Status,
                    Memo = item.Memo,
                    OrderMainId = item.OrderMainId,
                    OrderDetailId = item.OrderDetailId
                });

                var stock = ltStocks
                    .Where(o => o.Id == item.StockId)
                    .FirstOrDefault();
                // If the same stock id appears twice, the same loaded object is changed twice and
                // added twice to the update list; the later input's status and order ids are the
                // ones saved.
                if (stock != null)
                {
                    stock.Status = item.Status;
                    // The 已回收 status detaches the unit from its order; every other status copies
                    // the input's order ids, so an input without them clears the link.
                    if (item.Status == (short) OemHelper.Stock.Status.已回收)
                    {
                        stock.OrderMainId = null;
                        stock.OrderDetailId = null;
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.ConfirmReclaim, Memo = "已回收到佳醫，等待清潔指示" });
                    }
                    else
                    {
                        stock.OrderMainId = item.OrderMainId;
                        stock.OrderDetailId = item.OrderDetailId;
                    }
                    // Only this status carries a charge; a product with no matching charge row
                    // logs 0.
                    if (item.Status == (short) OemHelper.Stock.Status.清潔中)
                    {
                        int charge = 0;
                        var charge_ = ltStockCharges.Where(o => o.productId == stock.ProductId).FirstOrDefault();
                        if (charge_ != null)
                        {
                            charge = charge_.Charge;
                        }
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = charge, EN_Type = (short)OemHelper.Stock.Reason.StartClean, Memo = "開始清消" });
                    }
                    // The two "to be confirmed" statuses and 租轉售待確認 keep the caller's memo in the
                    // event; the others use fixed memos.
                    if (item.Status == (short)OemHelper.Stock.Status.維修待確認)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.StartRepair, Memo = item.Memo });
                    }
                    if (item.Status == (short)OemHelper.Stock.Status.維修中)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.EnsureRepair, Memo = "開始維修" });
                    }
                    if (item.Status == (short) OemHelper.Stock.Status.報廢待確認)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.UnusableToStart, Memo = item.Memo });
                    }
                    if (item.Status == (short) OemHelper.Stock.Status.報廢)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.UnusableToConfirm, Memo = "確認報廢" });
                    }
                    if (item.Status == (short)OemHelper.Stock.Status.可租用)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.Usable, Memo = "轉可租用" });
                    }
                    if (item.Status == (short)OemHelper.Stock.Status.租轉售待確認)
                    {
                        ltStockEventLogs.Add(new OemStockEventLog { StockId = stock.Id, EventDate = DateTime.Now, Charge = 0, EN_Type = (short)OemHelper.Stock.Reason.RentalToSales, Memo = item.Memo });
                    }
                    ltStockBefores.Add(stock);
                }
            }

            // Event logs are saved only when at least one status in the batch produced one.
            if (ltStockEventLogs != null && ltStockEventLogs.Count > 0)
            {
                await _stockEventLogRepo.AddRangeAsync(ltStockEventLogs, creatorId);
            }

            await _stockLogRepo.AddRangeAsync(ltStockLogs, creatorId);
            await _stockRepo.UpdateRangeAsync(ltStockBefores, creatorId);
        }

        /// <summary>
        /// Pages a stock's status logs, newest first with Id as tie-break, and adds the receiver,
        /// mobile and packing of the order each log points to.
        /// </summary>
        public async Task<object> GetHistory(int currentPage, int pageSize, long stockId)
        {
            var q = _stockLogRepo
                .ReadOnly()
                .Where(r => r.StockId == stockId && r.DeleteDatetime == null)
                .OrderByDescending(o => o.CreateDatetime).ThenByDescending(o => o.Id);
            Velvevio.Debug.AppendLog(q.ToQueryString());
            // The total is counted over the whole filtered query before paging; for example
            // currentPage 3 and pageSize 10 skip 20 rows and take rows 21 to 30.
            var total = q.Count();
            List<OemStockLog> entities = await q.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            // Orders are not filtered on DeleteDatetime, so deleted orders still fill Receiver and
            // Mobile and expose their deletion time on the item.
            var orders = await _orderMainRepo
                .ReadOnly()
                .Where(r => entities.Select(o => o.OrderMainId).Contains(r.Id))
                .ToListAsync();

            // Only sales-type packings are matched, again with deleted ones included; if an order
            // has several, the first is used.
            var ltPackingMain = await _packingMainRepo
                .ReadOnly()
                .Where(r => r.EN_Type == (short)Packing.Type.銷售包裹 && orders.Select(o => o.Id).Contains(r.OrderMainId))
                .ToListAsync();


            var ltItems = new List<Models.OemStockService.Output.HistoryItem>();
            foreach (var entity in entities)
            {
                var item = new Models.OemStockService.Output.HistoryItem();
                ConvertHelper.Reflection<Models.OemStockService.Output.HistoryItem, OemStockLog>(item, entity);
                // Logs with no order, or an order id of 0 or less, keep only the copied log
                // fields.
                if (entity.OrderMainId != null && entity.OrderMainId > 0)
                {
                    var ob_add = orders.Where(o => o.Id == entity.OrderMainId).FirstOrDefault();
                    if (ob_add != null)
                    {
                        item.Receiver = ob_add.Receiver;
                        item.Mobile = ob_add.Mobile;
                        item.OrderDeleteDatetime = ob_add.DeleteDatetime;
                    }
                    var packing = ltPackingMain.Where(o => o.OrderMainId == entity.OrderMainId).FirstOrDefault();
                    if(packing != null)
                    {
                        item.PackingMainId = packing.Id;
                        item.PackingNum = packing.PackingNum;
                        item.PackingDeleteDatetime = packing.DeleteDatetime;
                    }
                }
                ltItems.Add(item);
            }
            return ConvertHelper.GetPageList(ltItems, total, currentPage, pageSize);
        }

        /// <summary>
        /// Fixes the 13 statuses that OemStockStatus exposes; the order here does not carry into
        /// that result.
        /// </summary>
        public List<Status> ltOemStockStatus()
        {
            return new List<Status>()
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

        }
        /// <summary>
        /// Keeps the EnumHelper entries whose integer value is in ltOemStockStatus, in the order
        /// EnumToList returns them.
        /// </summary>
        public List<object> OemStockStatus()
        {
            // Values are compared as strings of their integers, so 5 matches 5 whatever the enum
            // member name.
            var ltStatus = ltOemStockStatus().Select(enValue => ((int)enValue).ToString());
            List<object> ltItems = new List<object>();
            foreach (var enItem in Helpers.EnumHelper<Status>.EnumToList())
            {
                if (ltStatus.Contains(((int)enItem.Value).ToString()))
                {
                    ltItems.Add(enItem);
                }
            }
            return ltItems;
        }

        /// <summary>
        /// Pages products that have stock matching the filters, then builds per-product status
        /// counts or seat-width breakdowns from all of their stocks.
        /// </summary>
        public async Task<object> GetList(long marketId, Models.OemStockService.Input.Query postBody)
        {
            Velvevio.Debug.AppendLog("=======================OemStockService.GetList=======================");
            // A marketId of -1 means every market; a ParentId of null or -1 means no parent
            // filter.
            var qCate = _categoryRepo
                .ReadOnly()
                .Where(r => r.DeleteDatetime == null && (r.MarketId == marketId || marketId == -1)
                    && (postBody.ParentId == null || postBody.ParentId == -1 || r.ParentId == postBody.ParentId))
                .Select(r => r.Id);

            // The keyword is trimmed and lower-cased; an empty keyword removes the code and name
            // filter.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            var q = _productRepo
                .ReadOnly()
                .Where(r => r.DeleteDatetime == null && (r.MarketId == marketId || marketId == -1)
                && (postBody.ParentId == null || postBody.ParentId == -1 || qCate.Contains(r.CategoryId))
                && (postBody.CategoryId == null || postBody.CategoryId == -1 || r.CategoryId == postBody.CategoryId)
                && (keyword == "" || (keyword.Length > 0 && (r.ProductCode.ToLower().Contains(keyword)
                    || r.Name.ToLower().Contains(keyword))))
                && _stockRepo.ReadOnly().Where(s => s.DeleteDatetime == null
                    && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains((int)s.Status))
                    && (postBody.PropertyNo == null || s.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())))
                    .Select(s => s.ProductId).Contains(r.Id))
                .OrderBy(r => r.Sort)
                .ThenBy(r => r.Id);

            Velvevio.Debug.AppendLog(q.ToQueryString());
            var total = q.Count();
            // Paging works on products, not stocks, so PageSize counts product rows.
            var entities = await q.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

            var ltProductIds = entities.Select(o => o.Id).ToList();
            // Stocks are loaded here with no status filter; the requested statuses travel to
            // StatusItem through ltStatus instead.
            var ltStockAll = await GetProductStocks(ltProductIds, null);

            // The property number filter is applied again in memory so the counts below only see
            // matching units, but only when it is not blank after trimming.
            if (ltStockAll != null && postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length > 0)
            {
                ltStockAll = ltStockAll.Where(o => o.PropertyNo.ToLower().Contains(postBody.PropertyNo.Trim().ToLower())).ToList();
            }

            // Repair records are limited to the stocks kept after that filter.
            var ltRepairingAll = await _stockRepairingRepo
                .ReadOnly()
                .Where(r =>
                    r.DeleteDatetime == null &&
                    ltStockAll.Select(o => o.Id).Contains(r.StockId)
                )
                .ToListAsync();

            // Products in the configured wheelchair categories are reported by seat width; all
            // others get reserved quantity and status items.
            var ltWidthchairCateIds = await _sysConfigService.GetOemCategoryIds_Wheelchair();
            var ltSeatWidthAttrAll = await _productService.GetltAttributes(Enums.ProductAttributes.Type.代工_尺寸);
            List<object> ltOemStockStatus = OemStockStatus();

            var ltItems = new List<Models.OemStockService.Output.ListItem>();
            foreach (var entity in entities)
            {
                var item = new Models.OemStockService.Output.ListItem
                {
                    Id = entity.Id,
                    MarketId = entity.MarketId,
                    Name = entity.Name,
                    CoverImage = entity.CoverImage,
                    ProductCode = entity.ProductCode,
                    IsWheelchair = ltWidthchairCateIds.Contains(entity.CategoryId),
                    ltStatus = new List<StatusItem>(),
                    ltSeatWidthAttrs = new List<ListItem>()
                };

                var itemStatus = new OemHelper.Stock.TransformTo.StatusItem
                {
                    ltOemStockStatus = ltOemStockStatus,
                    productId = item.Id,
                    ltStatus = postBody.Status,
                    ltSeatWidthAttrIds = postBody.SeatWidthAttrs,
                    ltStockAll = ltStockAll,
                    ltRepairingAll = ltRepairingAll,
                    ltSeatWidthAttrAll = ltSeatWidthAttrAll
                };

                // For non-wheelchair products ltSeatWidthAttrs stays the empty list set above, and
                // for wheelchair products ltStatus stays empty and ReservedQty is not set.
                if (item.IsWheelchair == false)
                {
                    if (ltStockAll != null)
                    {
                        item.ReservedQty = itemStatus.GetReservedQty();
                    }
                    item.ltStatus = itemStatus.GetltStatusItems();
                }
                else
                {
                    item.ltSeatWidthAttrs = itemStatus.GetltSeatWidthAttrs();
                }

                ltItems.Add(item);
            }

            return ConvertHelper.GetPageList(ltItems, total, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// Finds a stock by exact property number after trimming the barcode, and reports which
        /// confirmation steps are open for its current status.
        /// </summary>
        public async Task<object> GetByBarcode(string barcode)
        {
            var stock = await _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.PropertyNo == barcode.Trim()).FirstOrDefaultAsync();
            if (stock == null)
            {
                // A missing or deleted stock surfaces as a NotFound API status exception.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Only event logs with EN_Verified equal to 0 count as waiting for confirmation.
            var ltDDetailManual = await _stockEventLogRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.StockId == stock.Id && r.EN_Verified == 0).ToListAsync();
            bool isConfirmClean = false;
            if (stock.Status == (short) Enums.Stock.Status.清潔中 && ltDDetailManual != null)
            {
                // The flag turns true only with exactly one unverified Clean entry; zero or two or
                // more leave it false. The repair and unusable checks below follow the same rule
                // for their status.
                if (ltDDetailManual.Count(o => o.EN_Type == (short) OemHelper.Stock.Reason.Clean) == 1)
                {
                    isConfirmClean = true;
                }
            }
            bool isConfirmRepair = false;
            if (stock.Status == (short)Enums.Stock.Status.維修中 && ltDDetailManual != null)
            {
                if (ltDDetailManual.Count(o => o.EN_Type == (short)OemHelper.Stock.Reason.Repair) == 1)
                {
                    isConfirmRepair = true;
                }
            }
            bool isConfirmUnusable = false;
            if (stock.Status == (short)Enums.Stock.Status.報廢待確認 && ltDDetailManual != null)
            {
                if (ltDDetailManual.Count(o => o.EN_Type == (short)OemHelper.Stock.Reason.Unusable) == 1)
                {
                    isConfirmUnusable = true;
                }

            }
            return new
            {
                product = await _productRepo.ReadOnly().Where(r => r.Id == stock.ProductId).FirstOrDefaultAsync(),
                item = stock,
                isUsable = stock.Status == (short) Enums.Stock.Status.可租用,
                isConfirmClean = isConfirmClean,
                isConfirmRepair = isConfirmRepair,
                isConfirmUnusable = isConfirmUnusable,
                status = EnumHelper<Enums.Stock.Status>.EnumToList().Where(o => (int)o.Value == stock.Status).First()
            };

        }

        /// <summary>
        /// Single-product form that wraps the id in a list.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(long productMainId, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null)
        {
            return await GetProductStocks(new List<long> { productMainId }, enStatus, seatWidthAttrId);
        }

        /// <summary>
        /// Returns undeleted stocks of the given products; a null status matches any status and a
        /// null or -1 seat width matches any seat width.
        /// </summary>
        public async Task<List<OemStock>> GetProductStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null)
        {
            return await _stockRepo
                .ReadOnly()
                .Where(r =>
                    r.DeleteDatetime == null
                    && productMainIds.Contains(r.ProductId)
                    && (enStatus == null || r.Status == (short)enStatus)
                    && (seatWidthAttrId == null || seatWidthAttrId == -1 || r.SeatWidthAttrId == seatWidthAttrId)
                    )
                .ToListAsync();
        }

        /// <summary>
        /// Single-product form of the available-stock list.
        /// </summary>
        public async Task<List<AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null)
        {
            return await GetAvailableStockList(new List<long> { productId }, seatWidthAttrId);
        }

        /// <summary>
        /// Lists 可租用 units sorted by PropertyNo; ModifyDatetime falls back to CreateDatetime for
        /// units never modified.
        /// </summary>
        public async Task<List<AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null)
        {
            return (await GetProductStocks(productIds, Enums.Stock.Status.可租用, seatWidthAttrId))
                .OrderBy(o => o.PropertyNo)
                .Select(o =>
                {
                    return new AvailableItem
                    {
                        StockId = o.Id,
                        ProductId = o.ProductId,
                        PropertyNo = o.PropertyNo,
                        SeatWidthAttrId = o.SeatWidthAttrId,
                        ModifyDatetime = o.ModifyDatetime != null ? o.ModifyDatetime : o.CreateDatetime
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Ids that are deleted or unknown are skipped without error, so the result can be shorter
        /// than the input, and its order is not tied to the input order.
        /// </summary>
        public async Task<List<OemStock>> GetStockByIds(List<long> stockIds)
        {
            return await _stockRepo
                .ReadOnly()
                .Where(r =>
                    r.DeleteDatetime == null
                    && stockIds.Contains(r.Id)
                    )
                .ToListAsync();
        }

        /// <summary>
        /// Applies one status to every checked OEM row in the request through the batch CreateLog;
        /// unchecked or non-OEM rows are ignored.
        /// </summary>
        public async Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId)
        {
            Velvevio.Debug.AppendLog("======================= OemStockService.ConfirmQC =======================");
            var ltStockMains = postBody
                .List
                .Where(o => o.IsChecked == true && o.EN_StockType == (short) Enums.Stock.Type.OEM)
                .ToList();

            // With no qualifying rows nothing is written.
            if (ltStockMains != null && ltStockMains.Count > 0)
            {
                var st = postBody.Status;

                var ltInput = new List<Models.OemStockService.Input.Create>();
                foreach(var item in ltStockMains)
                {
                    // The two "to be confirmed" statuses keep each row's own memo, 租轉售待確認 gets a
                    // fixed listing memo, and every other status uses the default memo.
                    var memo = "回收／清消／維修／報廢";
                    if ((st == (short) OemHelper.Stock.Status.維修待確認) ||
                        (st == (short) OemHelper.Stock.Status.報廢待確認))
                    {
                        memo = item.Memo;
                    }else if (st == (short) OemHelper.Stock.Status.租轉售待確認)
                    {
                        memo = "庫存清單-租轉售";
                    }
                    ltInput.Add(new Models.OemStockService.Input.Create
                    {
                        StockId = item.StockId,
                        Status = st,
                        Memo = memo
                    });
                }
                 await CreateLog(ltInput, creatorId);
            }
        }
    }
}
