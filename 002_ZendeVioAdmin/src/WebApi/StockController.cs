/*
 * An admin web API over assistive-device stock records. It lists records with filters and paging,
 * reads, creates and updates single records, and marks them deleted, writing a stock log entry
 * after each of those writes. It also reports per-status counts, builds a queue of items awaiting
 * repair, sterilisation or testing, and prepares label data with barcodes and QR codes. Reads go
 * through ReadOnly() queries that skip rows whose DeleteDatetime is set, and writes pass the
 * current _admin.Id to the repository and the log. ConfirmQC runs the stock and OEM stock
 * confirmations inside one TransactionScope, which is completed only after both calls return.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.SysConfig;
using static ZendeVio.Admin.Models.Stock.Input;
using static ZendeVio.Admin.Models.Stock.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using static ZendeVio.Core.Enums.Oem.Stock;
using static ZendeVio.Core.Enums.ProductAttributes;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.StockService.Input;
using static ZendeVio.Core.Models.StockService.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;
using Stock = ZendeVio.Core.Entities.Stock;
using ListItem = ZendeVio.Admin.Models.Stock.Output.ListItem;

namespace ZendeVio.Admin.WebApi
{
    // 庫存管理
    public class StockController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IStockService _stockService;
        private readonly IOemStockService _oemStockService;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<StockRepairing> _stockRepairingRepo;
        /// <summary>
        /// Rows of VPendingStock carry either EN_StockType 100 or 200, and GetMaintainQcList
        /// filters each kind by a different column.
        /// </summary>
        private readonly IRepository<VPendingStock> _pendingStockRepo;
        private readonly IProductService _productService;
        private readonly ISysConfigService _sysConfigService;
        public StockController(IAdminService adminService, IStockService stockService, IOemStockService oemStockService,
            IRepository<Stock> stockRepo, IRepository<StockRepairing> stockRepairingRepo, IRepository<VPendingStock> pendingStockRepo,
            IProductService productService, ISysConfigService sysConfigService)
        {
            _adminService = adminService;
            _stockService = stockService;
            _oemStockService = oemStockService;
            _stockRepo = stockRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _pendingStockRepo = pendingStockRepo;
            _productService = productService;
            _sysConfigService = sysConfigService;
        }
        #region -- 輔具管理 --
        /// <summary>
        /// 輔具管理-取得庫存列表
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<object> GetStockList([FromBody] GetStockList postBody)
        {
            // keyword stays empty when Keyword is null or only whitespace, which turns off the
            // property-number filter below. Otherwise it is trimmed and lowercased so the match
            // against PropertyNo.ToLower() ignores case.
            string keyword = "";

            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // A null or empty SeatWidthAttrs or Status list means no filter on that column.
            // Ordering by PropertyNo and then by descending Id gives rows with equal property
            // numbers a fixed order, so pages do not shuffle between requests.
            IQueryable<Stock> stocks = _stockRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && r.ProductId == postBody.ProductId
            && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)r.SeatWidthAttrId))
            && (postBody.Status == null || postBody.Status.Count == 0 || postBody.Status.Contains(r.Status))
            && (keyword == "" || (keyword.Length > 0 && (r.PropertyNo.ToLower().Contains(keyword))))
            ).OrderBy(r => r.PropertyNo).ThenByDescending(r => r.Id);

            // log
            Debug.AppendLog(stocks.ToQueryString(), is_path: true);

            // The count runs on the filtered query before Skip/Take, so total covers all matches
            // rather than only the current page.
            int total = stocks.Count();

            // CurrentPage is 1-based. For example, CurrentPage 3 with PageSize 20 skips 40 rows
            // and returns rows 41 to 60.
            List<Stock> entities = await stocks
            .Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize)
            .ToListAsync();

            // All attributes are loaded once and matched in memory for each row, instead of
            // running one query per row.
            List<ProductAttributes> ltAttributesAll = await _productService.GetProductAttributes();

            // Repair records are fetched in a single query restricted to the ids on this page
            // only.
            List<StockRepairing> ltStockRepairing = await _stockRepairingRepo.ReadOnly()
            .Where(r => r.DeleteDatetime == null
            && entities.Select(o => o.Id).Contains(r.StockId)
            ).ToListAsync();

            List<ListItem> dtos = new List<ListItem>();
            foreach (var entity in entities)
            {
                ListItem dto = new ListItem();
                ConvertHelper.Reflection(dto, entity);

                // SeatWidthAttrName keeps its default value when the id is zero or no attribute
                // has that id.
                if (dto.SeatWidthAttrId > 0)
                {
                    ProductAttributes ProductAttribute = ltAttributesAll.FirstOrDefault(
                        o => o.Id == dto.SeatWidthAttrId
                    );
                    if (ProductAttribute != null)
                    {
                        dto.SeatWidthAttrName = ProductAttribute.Name;
                    }
                }

                // For example, a stock with two live repair records costing 300 and 500 gets
                // RepairingCount 2 and RepairingCost 800. A stock with no repair records gets 0
                // and 0.
                var stockRepair = ltStockRepairing.Where(o => o.StockId == entity.Id);
                dto.RepairingCount = stockRepair.Count();
                dto.RepairingCost = stockRepair.Sum(o => o.Cost);

                dtos.Add(dto);
            }

            // The page of DTOs is wrapped together with the overall total and the paging inputs.
            return dtos.GetPageList(total, postBody.CurrentPage, postBody.PageSize);
        }
        /// <summary>
        /// 輔具管理-取得庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            // A record that has been marked deleted is reported as NotFound, the same as a missing
            // id.
            Stock? entity = await _stockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            Item dto = entity.Reflection<Stock, Item>();
            // Creator and modifier ids are turned into display names through the admin service,
            // one call each.
            dto.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            dto.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return dto;
        }
        /// <summary>
        /// 輔具管理-新增庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Models.Stock.Input.Create postBody)
        {
            // Trimming before the duplicate check makes " A01" and "A01" count as the same
            // property number.
            postBody.PropertyNo = postBody.PropertyNo.Trim();
            // A property number must be unique within a product, but only among rows that are not
            // deleted, so a deleted record's number can be reused.
            bool any = await _stockRepo.ReadOnly()
                .AnyAsync(r => r.DeleteDatetime == null
                && r.ProductId == postBody.ProductId
                && r.PropertyNo == postBody.PropertyNo);

            if (any)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PropertyNoRepeat);
            }

            Stock entity = new Stock();
            entity.Reflection(postBody);
            // StoreId is set after the body is copied, so -1 always overrides whatever the request
            // supplied.
            entity.StoreId = -1;
            // The entity returned by AddAsync provides the Id that the log entry below refers to.
            Stock entityStock = await _stockRepo.AddAsync(entity, _admin.Id);

            await _stockService.CreateLog(new Core.Models.StockService.Input.Create()
            {
                StockId = entityStock.Id,
                Status = entityStock.Status,
                Memo = "輔具管理-新增庫存"
            }, _admin.Id);

            return Ok();
        }
        /// <summary>
        /// 輔具管理-編輯庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            patchBody.PropertyNo = patchBody.PropertyNo.Trim();
            // The Id != patchBody.Id condition leaves the record itself out of the check, so
            // saving it with an unchanged property number does not count as a repeat.
            bool any = await _stockRepo.ReadOnly()
                .AnyAsync(r => r.DeleteDatetime == null
                    && r.ProductId == patchBody.ProductId
                    && r.PropertyNo == patchBody.PropertyNo
                    && r.Id != patchBody.Id);

            if (any)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PropertyNoRepeat);
            }

            // This lookup uses the repository directly rather than ReadOnly(), because the entity
            // it returns is modified and passed to UpdateAsync.
            Stock? entity = await _stockRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id
            && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Values from the patch body are copied over the loaded entity before it is saved. The
            // log then records the status as it stands after the update.
            entity.Reflection(patchBody);
            await _stockRepo.UpdateAsync(entity, _admin.Id);

            await _stockService.CreateLog(new Core.Models.StockService.Input.Create()
            {
                StockId = entity.Id,
                Status = entity.Status,
                Memo = "輔具管理-庫存異動"
            }, _admin.Id);

            return Ok();
        }
        /// <summary>
        /// 輔具管理-刪除庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            Stock? entity = await _stockRepo.FirstOrDefaultAsync(r => r.Id == id
            && r.DeleteDatetime == null);
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // After this call the record no longer passes the DeleteDatetime == null filters used
            // by the other queries here. The log entry keeps the status the record had when it was
            // deleted.
            await _stockRepo.MarkDeleteAsync(entity, _admin.Id);

            await _stockService.CreateLog(new Core.Models.StockService.Input.Create()
            {
                StockId = entity.Id,
                Status = entity.Status,
                Memo = "輔具管理-庫存刪除"
            }, _admin.Id);

            return Ok();
        }
        /// <summary>
        /// 輔具管理-取得庫存LOG
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<object> GetList([FromBody] Core.Models.StockService.Input.Query postBody)
        {
            // Filtering and paging of the log happen inside the stock service, and its result is
            // returned unchanged.
            object dtos = await _stockService.GetList(postBody);

            return dtos;
        }
        /// <summary>
        /// 輔具管理-取得庫存割分/滅菌單
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理, Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetHistory([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long stockId)
        {
            // The paging values and stock id are passed straight to the service, with no checks
            // here.
            object dtos = await _stockService.GetHistory(currentPage, pageSize, stockId);

            return dtos;
        }
        #endregion

        #region -- 滅菌/檢測IOT -- 
        /// <summary>
        /// 滅菌/檢測IOT-取得庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetByBarcode([FromQuery] string barcode)
        {
            // The barcode lookup and its not-found handling, if any, belong to the stock service.
            object dtos = await _stockService.GetByBarcode(barcode);

            return dtos;
        }
        #endregion

        #region -- 輔具列管 --

        /// <summary>
        /// 輔具列管-可領用的庫存
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetAvailableList([FromQuery] long productId)
        {
            List<StockItem> listStock = await _stockService.GetList(productId, 100);

            return listStock;
        }

        /// <summary>
        /// 用於輔具列管庫存數量
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetStockStatusList([FromQuery] long productId)
        {
            // Grouping runs in the database and yields one row per status that has at least one
            // live record for the product.
            var stocks = await _stockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.ProductId == productId)
                .GroupBy(r => r.Status)
                .Select(g => new { g.Key, cnt = g.Count() })
                .ToListAsync();

            // These statuses are left out of the result even when records have them.
            List<Core.Enums.Stock.Status> ltExcludeStockStatus = new() {
                Core.Enums.Stock.Status.轉回代工倉庫,
                Core.Enums.Stock.Status.零配件出售,
                Core.Enums.Stock.Status.報廢
            };

            var ltStock = new List<StockStatusListItem>();
            // Looping over every enum value, rather than over the grouped rows, makes each
            // remaining status appear once, with Cnt 0 when it has no records. For example, if a
            // product's only two stocks share one status, that status shows 2 and every other
            // listed status shows 0.
            foreach (Core.Enums.Stock.Status enStatus in Enum.GetValues(typeof(Core.Enums.Stock.Status)))
            {
                if (ltExcludeStockStatus.Contains(enStatus) == false)
                {
                    int cnt = 0;
                    // Status is stored as a short, so the enum value is cast before it is compared
                    // with the group key.
                    var entity = stocks.FirstOrDefault(o => o.Key == (short)enStatus);
                    if (entity != null)
                    {
                        cnt = entity.cnt;
                    }
                    ltStock.Add(new StockStatusListItem()
                    {
                        Status = (short)enStatus,
                        Cnt = cnt
                    });
                }
            }
            return ltStock;
        }

        #endregion

        #region -- 送修/滅菌 --

        /// <summary>
        /// 送修/滅菌/檢測IOT-取得送修列表
        /// 0:全部
        /// 100:庫存
        /// 200:輔具列管
        /// 300:送修
        /// 400:滅菌
        /// 500:檢測
        /// 600:送修&滅菌
        /// 700:待廠商
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<object> GetMaintainQcList([FromBody] MaintainQcQuery postBody)
        {
            Debug.AppendLog("======================= StockController.GetMaintainQcList =======================");

            // ltStatus applies only to rows with EN_StockType 100, and ltEventTypes applies only
            // to rows with EN_StockType 200 through their last event type.
            List<Core.Enums.Stock.Status> ltStatus = new List<Core.Enums.Stock.Status> { };
            List<EventType> ltEventTypes = new List<EventType> { };

            if (postBody.ListType == 100)
            {
                // 庫存管理
                ltStatus.Add(Core.Enums.Stock.Status.已回收);
                ltEventTypes.Add(EventType.待確認清消);
            }
            else if (postBody.ListType == 200)
            {
                // 輔具列管 -> 儲存/出租 -> 待檢測IOT
                ltEventTypes.Add(EventType.已確認清消);
            }
            else if (postBody.ListType == 300)
            {
                // 送修
                ltStatus.Add(Core.Enums.Stock.Status.已回收);
                ltStatus.Add(Core.Enums.Stock.Status.維修中);
                ltEventTypes.Add(EventType.待確認維修);
            }
            else if (postBody.ListType == 400)
            {
                // 滅菌
                ltStatus.Add(Core.Enums.Stock.Status.清潔中);
                ltEventTypes.Add(EventType.開始清消);
            }
            else if (postBody.ListType == 500)
            {
                // 檢測
                ltStatus.Add(Core.Enums.Stock.Status.維修中);
                ltStatus.Add(Core.Enums.Stock.Status.清潔中);
                ltEventTypes.Add(EventType.已確認清消);
                ltEventTypes.Add(EventType.開始清消);
            }
            else if (postBody.ListType == 600)
            {
                // 送修&滅菌
                ltEventTypes.Add(EventType.待確認清消);
                ltEventTypes.Add(EventType.已確認清消);
                ltEventTypes.Add(EventType.開始清消);
            }
            else if (postBody.ListType == 700)
            {
                // 待廠商
                ltStatus.Add(Core.Enums.Stock.Status.已回收);
                ltStatus.Add(Core.Enums.Stock.Status.維修中);
                ltStatus.Add(Core.Enums.Stock.Status.清潔中);
                ltEventTypes.Add(EventType.開始維修);
            }
            else if (postBody.ListType == 0)
            {
                // 全部
                ltStatus.AddRange(new[] { Core.Enums.Stock.Status.已回收, Core.Enums.Stock.Status.維修中, Core.Enums.Stock.Status.清潔中 });
                ltEventTypes.AddRange(new[] { EventType.待確認清消, EventType.已確認清消, EventType.開始清消, EventType.待確認維修, EventType.開始維修 });
            }

            List<MaintainQcItem> dtos = new List<MaintainQcItem>();
            Debug.AppendLog(ltStatus.ToJson());
            Debug.AppendLog(ltEventTypes.ToJson());
            // When ListType is any value not listed, both lists stay empty, so the query is
            // skipped and the result is an empty list with stock and oem counts of zero.
            if (ltStatus.Count > 0 || ltEventTypes.Count > 0)
            {
                // Because && binds tighter than ||, the condition reads as (type 100 and status in
                // ltStatus) or (type 200 and last event type in ltEventTypes). A type-200 row with
                // no last event can never match.
                var query = _pendingStockRepo.ReadOnly()
                    .Where(r => // 待處理
                        // 庫存(成立條件)
                        r.EN_StockType == 100
                        && ltStatus != null
                        && ltStatus.Select(status => (int)status).Contains(r.EN_StockStatus)
                        // 列管(成立條件)
                        || r.EN_StockType == 200
                        && ltEventTypes != null
                        && r.EN_LastEventType != null
                        && ltEventTypes.Select(type => (int)type).Contains((int)r.EN_LastEventType))
                        .OrderBy(o => o.ProductId).ThenBy(o => o.SeatWidthAttrId).ThenBy(o => o.PropertyNo);
                // log
                Debug.AppendLog(query.ToQueryString(), is_path: true);

                int total = query.Count();

                // The whole matching set is loaded, and no paging is applied to this list.
                var entitys = await query.ToListAsync();
                foreach (var entity in entitys)
                {
                    MaintainQcItem dto = new MaintainQcItem();
                    dto.Reflection(entity);

                    // Only type-200 rows in the 700 list have their Memo replaced by the event log
                    // memo. Every other row keeps the Memo copied from the view.
                    if (dto.EN_StockType == 200 && postBody.ListType == 700)
                    {
                        dto.Memo = entity.EventLogMemo; // 當次送工程師維修原因
                    }

                    dtos.Add(dto);
                }
            }

            // The two counts split the returned list by type. For example, three type-100 rows and
            // two type-200 rows give stock 3 and oem 2.
            return new
            {
                list = dtos,
                stock = dtos == null ? 0 : dtos.Count(o => o.EN_StockType == 100),
                oem = dtos == null ? 0 : dtos.Count(o => o.EN_StockType == 200)
            };
        }
        /// <summary>
        /// 送修/滅菌-送修/滅菌確認
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<object> ConfirmQC([FromBody] Core.Models.Stock.Input.ConfirmQC postBody)
        {
            Debug.AppendLog("======================= StockController.ConfirmQC =======================");

            try
            {
                using TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                // The stock service confirms first and the OEM stock service second, both under
                // the same scope and the same admin id.
                await _stockService.ConfirmQC(postBody, creatorId: _admin.Id);

                await _oemStockService.ConfirmQC(postBody, creatorId: _admin.Id);

                // Complete is reached only when both calls return without throwing. If either
                // throws, the scope is disposed without it and the work is not committed.
                tran.Complete();
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown with throw; so callers still receive
                // it with its original stack trace.
                Debug.AppendLog(ex.ToString());
                throw;
            }

            return Ok();
        }
        #endregion

        #region -- 送修/滅菌檢測 - 列印 --
        /// <summary>
        /// 送修/滅菌/檢測IOT-取得列印資料
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetStockItrm([FromQuery] long id)
        {
            Stock? stock = await _stockRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (stock == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            ProductMain produtct = await _productService.CheckAndGetProductMain(stock.ProductId);

            List<ProductAttributes> dtAttributes = await _productService.GetProductAttributes();

            // seatWidth stays an empty string when the stock has no seat-width id or no attribute
            // has that id.
            string seatWidth = "";
            if (stock.SeatWidthAttrId != null && stock.SeatWidthAttrId > 0)
            {
                ProductAttributes? ProductAttribute = dtAttributes.FirstOrDefault(o => o.Id == stock.SeatWidthAttrId);
                if (ProductAttribute != null)
                {
                    seatWidth = ProductAttribute.Name;
                }
            }

            // The client reads these property names, which mix camelCase and PascalCase, so
            // renaming any of them changes the response.
            return new
            {
                productName = produtct.Name,
                productCode = produtct.ProductCode,
                PropertyNo = stock.PropertyNo,
                SeatWidthAttrId = stock.SeatWidthAttrId,
                ImgUrl = stock.CoverImage,
                seatWidth = seatWidth,
            };
        }

        /// <summary>
        /// 送修/滅菌/檢測IOT-取得庫存PrintList
        /// </summary>
        [AdminAuthorizeFilter(Code.輔具_庫存管理)]
        [HttpPost]
        public async Task<object> GetPrintList([FromBody] List<ListItem> list)
        {
            // Products for every item are loaded in one call and then matched to items by
            // ProductId in the loop.
            List<ProductMain> produtcts = await _productService.GetListWithoutCustomize(list.Select(o => o.ProductId).ToList());

            string zendeVioAdminDomain = await _sysConfigService.GetUrlZendeVioAdmin();

            List<ListItem> ltStock = new List<ListItem>();
            foreach (ListItem entity in list)
            {
                // The domain is joined directly to the path, so for property number A01 the URL
                // becomes the domain followed by stock/_scan?stock=A01.
                entity.scanUrl = $"{zendeVioAdminDomain}stock/_scan?stock={entity.PropertyNo}";

                ProductMain? product = produtcts.FirstOrDefault(o => o.Id == entity.ProductId);
                // ProductCode keeps the value sent by the client when no product matches.
                if (product != null)
                {
                    entity.ProductCode = product.ProductCode;
                }

                // A barcode is generated only when AblNo has text, otherwise BarCode keeps
                // whatever the request sent.
                if (entity.AblNo != null && entity.AblNo.Length > 0)
                {
                    entity.BarCode = (byte[])BarCodeHelper.GetBarCode(entity.AblNo, isSimple: false, 0f, 265, 35);
                }

                // Every item gets a QR code built from the scan URL set above.
                entity.QrCode = (byte[])QRCodeHelper.GetQRCode(entity.scanUrl);

                // The items received in the body are changed in place and returned in their
                // original order.
                ltStock.Add(entity);
            }

            return ltStock;
        }
        #endregion
    }
}
