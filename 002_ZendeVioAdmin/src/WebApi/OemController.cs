/*
 * Serves the admin web API for OEM work: markets, product categories, products, orders, packing
 * and recycle orders. Listing reads use ReadOnly() repositories with Select projections. Order
 * reads go through _oemService.CheckAndReadOemOrderMain, then add creator and modifier names and
 * the 出貨 delivery address. CreateRecycle and UpdateRecycle write RecycleMain, RecycleDetail and
 * RecycleDetailStock rows inside a TransactionScope whose ambient transaction flows across awaits,
 * then pass the market id, delivery zip code and product ids to UpdateRecycleFreightage.
 * UpdateRecycle also soft-deletes and rebuilds the detail rows and writes stock status logs in two
 * passes around the status change. IsAuth backs four endpoints that report whether the current
 * user holds a given role.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Helpers;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models;
using static ZendeVio.Admin.Models.Oem.MarketAndCategory;
using static ZendeVio.Admin.Models.Oem.Packing;
using static ZendeVio.Admin.Models.Oem.Recycle;
using static ZendeVio.Admin.Models.OemFreightType;
using static ZendeVio.Admin.Models.OemProductMain;
using static ZendeVio.Admin.Models.OemStock;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Oem;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Data;
using System.Transactions;
using static NPOI.POIFS.Crypt.CryptoFunctions;
using Market = ZendeVio.Core.Entities.Market;
using MarketItem = ZendeVio.Admin.Models.Oem.MarketAndCategory.Market;
using OemFreightType = ZendeVio.Core.Entities.OemFreightType;
using OemProductCategory = ZendeVio.Core.Entities.OemProductCategory;
using OemProductMain = ZendeVio.Core.Entities.OemProductMain;
using OemStock = ZendeVio.Core.Entities.OemStock;
using Stock = ZendeVio.Core.Entities.Stock;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// Gives member names for the creator and modifier fields of the returned models, and the
        /// member market check in GetOemMarketList.
        /// </summary>
        private readonly IAdminService _adminService;
        /// <summary>
        /// Repositories over entities and views. The listing endpoints read through ReadOnly(). The
        /// recycle endpoints use Where, AddAsync and UpdateAsync, tagging each write with
        /// _admin.Id.
        /// </summary>
        private readonly IRepository<Market> _marketRepo;
        private readonly IRepository<OemFreightType> _freightTypeRepo;
        private readonly IRepository<OemProductMain> _productMainRepo;
        private readonly IRepository<OemProductCategory> _categoryRepo;
        private readonly IRepository<OemOrderMain> _orderMainRepo;
        private readonly IRepository<OemOrderAddress> _orderAddressRepo;
        private readonly IRepository<OemOrderDetail> _orderDetailRepo;
        private readonly IRepository<OemOrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<OemStock> _stockRepo;
        private readonly IRepository<OemStockEventLog> _stockEventLogRepo;
        private readonly IRepository<OemStockRepairing> _stockRepairingRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<RecycleMain> _recycleMainRepo;
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;
        private readonly IRepository<RecycleDetailStock> _recycleDetailStockRepo;
        private readonly IRepository<VPendingStock> _pendingStockRepo;

        /// <summary>
        /// Services that hold the order, delivery, stock, packing and sequence logic used by the
        /// actions.
        /// </summary>
        private readonly IOemService _oemService;
        private readonly IOemDeliveryService _oemDeliveryService;
        private readonly IOemStockService _stockService;
        private readonly IPackingService _packingService;
        private readonly IProductService _productService;
        private readonly IStoreService _storeService;
        private readonly ISequenceService _sequenceService;
        private readonly IReportService _reportService;
        private readonly IReportHelperService _reportHelperService;

        /// <summary>
        /// Dependency injection supplies every repository and service. Each one kept in a field is
        /// assigned exactly once here and never replaced.
        /// </summary>
        public OemController(
            IAdminService adminService,
            IRepository<Market> marketRepo,
            IRepository<OemFreightType> freightTypeRepo,
            IRepository<OemProductMain> productMainRepo,
            IRepository<OemProductCategory> categoryRepo,
            IRepository<OemOrderMain> orderMainRepo,
            IRepository<OemOrderAddress> orderAddressRepo,
            IRepository<OemOrderDetail> orderDetailRepo,
            IRepository<OemOrderDetailStock> orderDetailStockRepo,
            IRepository<OemStock> stockRepo,
            IRepository<OemStockEventLog> stockEventLogRepo,
            IRepository<OemStockRepairing> stockRepairingRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<RecycleMain> recycleMainRepo,
            IRepository<RecycleDetail> recycleDetailRepo,
            IRepository<RecycleDetailStock> recycleDetailStockRepo,
            IRepository<VPendingStock> pendingStockRepo,

            IRepository<VShipMainList> shipMainListRepo,
            IRepository<VRecycleMainList> recycleMainListRepo,
            IRepository<VOemStockEventReport> stockEventReportRepo,
            IRepository<VOemStockRepairingReport> stockRepairingReportRepo,

            IOemService oemService,
            IOemDeliveryService oemDeliveryService,
            IOemStockService stockService,
            IPackingService packingService,
            IProductService productService,
            IStoreService storeService,
            ISequenceService sequenceService,
            IReportService reportService,
            IReportHelperService reportHelperService)
        {
            _adminService = adminService;

            _marketRepo = marketRepo;
            _freightTypeRepo = freightTypeRepo;
            _productMainRepo = productMainRepo;
            _categoryRepo = categoryRepo;
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _stockRepo = stockRepo;
            _stockEventLogRepo = stockEventLogRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _packingMainRepo = packingMainRepo;
            _recycleMainRepo = recycleMainRepo;
            _recycleDetailRepo = recycleDetailRepo;
            _recycleDetailStockRepo = recycleDetailStockRepo;
            _pendingStockRepo = pendingStockRepo;

            _oemService = oemService;
            _oemDeliveryService = oemDeliveryService;
            _stockService = stockService;
            _packingService = packingService;
            _productService = productService;
            _storeService = storeService;
            _sequenceService = sequenceService;
            _reportService = reportService;
            _reportHelperService = reportHelperService;
        }

        /// <summary>
        /// Returns true for Login without looking at roles, and for any code when the user has
        /// the 系統管理員 role. Otherwise the user needs a role whose name is
        /// exactly the enum name of the code. With no user on the context, every code gives false.
        /// </summary>
        private bool IsAuth(Code auth)
        {
            if (HttpContext?.User != null)
            {
                if (auth == Code.Login)
                {
                    return true;
                }

                // The role string is the enum member's ToString(). Renaming that enum member
                // changes which role name grants full access.
                if (HttpContext.User.IsInRole(Code.系統管理員.ToString()))
                {
                    return true;
                }

                // Matching is exact on the enum name. For example, 代工_庫存管理 passes only with a role
                // of that same name, or with the 系統管理員 role.
                return HttpContext.User.IsInRole(auth.ToString());
            }

            return false;
        }

        #region Market
        /// <summary>
        /// Returns markets, first-level categories and freight types in one object. The queries are
        /// awaited one after another. Category1st reuses GetProductCategory with marketId -1 and no
        /// parent filter, so it holds the active categories whose MarketId is -1.
        /// </summary>
        [AdminAuthorizeFilter(Code.代工_輔具管理, Code.代工_庫存管理, Code.代工_出貨管理, Code.代工_庫存管理)]
        [HttpGet]
        public async Task<object> GetMarketAndCategoryAndFreightType()
        {
            // Markets must be not deleted, active (Status 1) and OEM agency. Sorting by Id after
            // Name keeps the order stable when names repeat. Delivery and recycle use the same
            // freight types, so both lists hold every live type.
            return new
            {
                Markets = await _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                    && r.Status == 1
                    && r.Is_OemAgency == 1)
                    .OrderBy(o => o.Name)
                    .ThenBy(o => o.Id)
                    .Select(r => new MarketItem
                    {
                        Id = r.Id,
                        Name = r.Name
                    }).ToListAsync(),
                Category1st = await GetProductCategory(-1, null),
                FreightTypes = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).Select(r => new Models.Oem.MarketAndCategory.FreightType
                {
                    Id = r.Id,
                    Name = r.Name,
                    MarketId = r.MarketId
                }).ToListAsync(),
                FreightRecycleTypes = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).Select(r => new Models.Oem.MarketAndCategory.FreightType
                {
                    Id = r.Id,
                    Name = r.Name,
                    MarketId = r.MarketId
                }).ToListAsync()
            };
        }

        /// <summary>
        /// With parentId null, the parent test holds for every row, so all active categories of the
        /// market come back, children included. With a value such as 5, only rows whose ParentId is
        /// 5 come back. Rows are ordered by Name, then Id.
        /// </summary>
        [AdminAuthorizeFilter(Code.代工_輔具管理, Code.代工_出貨管理)]
        [HttpGet]
        public async Task<object> GetProductCategory([FromQuery] long marketId, [FromQuery] long? parentId = null)
        {
            return await _categoryRepo.ReadOnly().Where(r => r.MarketId == marketId
                    && (parentId == null || r.ParentId == parentId)
                    && r.DeleteDatetime == null && r.Status == 1)
                .OrderBy(o => o.Name)
                .ThenBy(o => o.Id)
                .Select(o => new Models.Oem.MarketAndCategory.Category
                {
                    Id = o.Id,
                    Name = o.Name,
                    MarketId = o.MarketId,
                    ParentId = o.ParentId
                }).ToListAsync();
        }
        #endregion Market

        #region Common
        [AdminAuthorizeFilter(Code.代工_庫存管理, Code.代工_庫存管理, Code.代工_輔具管理, Code.代工_輔具管理, Code.代工_庫存管理, Code.代工_出貨管理, Code.代工_回收管理, Code.代工_出貨管理, Code.代工_回收管理)]
        [HttpGet]
        public async Task<object> GetOemMarketList()
        {
            var memberMarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // Uses the same filter and ordering as the Markets list in
            // GetMarketAndCategoryAndFreightType, so both endpoints return the same markets in the
            // same order.
            var markets = await _marketRepo.ReadOnly().Where(r => r.DeleteDatetime == null
                && r.Status == 1
                && r.Is_OemAgency == 1)
                .OrderBy(o => o.Name)
                .ThenBy(o => o.Id)
                .Select(r => new MarketItem
                {
                    Id = r.Id,
                    Name = r.Name
                }).ToListAsync();

            return markets;
        }

        [AdminAuthorizeFilter(Code.代工_輔具管理, Code.代工_庫存管理, Code.代工_出貨管理, Code.代工_庫存管理, Code.代工_庫存管理)]
        [HttpGet]
        public async Task<object> GetProduct([FromQuery] long id)
        {
            // A soft-deleted product counts as missing, so its id gives NotFound just like an
            // unknown id.
            var item = await _productMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id
                && r.DeleteDatetime == null);

            if (item == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Maps the entity to the output Item model instead of returning the EF entity itself.
            return ConvertHelper.Reflection<OemProductMain, ZendeVio.Admin.Models.OemProductMain.Output.Item>(item);
        }
        #endregion Common

        #region ModifyOemOrder
        /// <summary>
        /// These four endpoints need only Login, so any signed-in admin can ask. The true or false
        /// answer comes from IsAuth, and both stock endpoints test the same 代工_庫存管理 code.
        /// </summary>
        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyOrder()
        {
            return IsAuth(Code.代工_出貨管理);
        }

        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyProduct()
        {
            return IsAuth(Code.代工_輔具管理);
        }

        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyStock()
        {
            return IsAuth(Code.代工_庫存管理);
        }

        [AdminAuthorizeFilter(Code.Login)]
        [HttpGet]
        public object IsAuthModifyStockRepairing()
        {
            return IsAuth(Code.代工_庫存管理);
        }

        [AdminAuthorizeFilter(Code.代工_庫存管理)]
        [HttpGet]
        public async Task<object> GetByBarcode([FromQuery] string barcode)
        {
            // Passes the barcode through and returns whatever list the stock service produces,
            // with no NotFound check here.
            var stocks = await _stockService.GetByBarcode(barcode);

            return stocks;
        }

        [AdminAuthorizeFilter(Code.代工_出貨管理)]
        [HttpGet]
        public async Task<object> GetOrder([FromQuery] long id)
        {
            // A null result gives NotFound. The response is the order mapped to its output Item,
            // plus member names for the creator and modifier ids.
            var orderObj = await _oemService.CheckAndReadOemOrderMain(id);
            if (orderObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var result = ConvertHelper.Reflection<OemOrderMain, ZendeVio.Admin.Models.Oem.OrderMain.Output.Item>(orderObj);
            result.CreatorName = await _adminService.GetMemberName(orderObj.CreatorId);
            result.ModifierName = await _adminService.GetMemberName(orderObj.ModifierId);

            // The delivery address of the order, as the recycle create and update paths read it.
            result.Delivery = await _oemDeliveryService.GetDeliveryObj(orderObj.Id, Core.Enums.OrderAddress.Type.出貨);

            return result;
        }

        [AdminAuthorizeFilter(Code.代工_回收管理)]
        [HttpGet]
        public async Task<object> GetRecycleOrder([FromQuery] long id)
        {
            var orderObj = await _oemService.CheckAndReadOemOrderMain(id);
            if (orderObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // Same reads as GetOrder, but mapped to the RecycleItem model for the recycle screens.
            var result = ConvertHelper.Reflection<OemOrderMain, ZendeVio.Admin.Models.Oem.Recycle.RecycleItem>(orderObj);
            result.CreatorName = await _adminService.GetMemberName(orderObj.CreatorId);
            result.ModifierName = await _adminService.GetMemberName(orderObj.ModifierId);

            result.Delivery = await _oemDeliveryService.GetDeliveryObj(orderObj.Id, Core.Enums.OrderAddress.Type.出貨);

            return result;
        }

        [AdminAuthorizeFilter(Code.代工_出貨管理, Code.代工_回收管理)]
        [HttpGet]
        public async Task<ZendeVio.Admin.Models.Oem.Packing.MainObj> GetPackingByOrderId([FromQuery] long id)
        {
            // Only packing of type 代工 is looked up for the order.
            var entity = await _packingService.GetOneByOrderId(id, Core.Enums.Packing.Type.代工);
            ZendeVio.Admin.Models.Oem.Packing.MainObj item = new ZendeVio.Admin.Models.Oem.Packing.MainObj();
            // With no packing, an empty MainObj comes back instead of NotFound, so callers get
            // default field values and no names.
            if (entity != null)
            {
                ConvertHelper.Reflection<ZendeVio.Admin.Models.Oem.Packing.MainObj, PackingMain>(item, entity);

                item.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
                item.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            }

            return item;
        }

        /// <summary>
        /// Validates the checked stocks and the delivery address before any write. Then, in one
        /// transaction, it adds the main row, one detail row per order line that has checked
        /// stocks, and one stock link per checked stock. The freight step runs last. This method
        /// writes no stock status log.
        /// </summary>
        [AdminAuthorizeFilter(Code.代工_回收管理)]
        [HttpPost]
        public async Task<object> CreateRecycle([FromBody] CreateObj postBody)
        {
            Velvevio.Debug.AppendLog("================ OemController.CreateRecycle ================", consoleLog: true);
            // Any exception is logged with its full text and rethrown unchanged, so the client
            // sees the original error.
            try
            {
                RecycleMain? recycleMain = null;
                var mainObj = await _oemService.CheckAndReadOemOrderMain(postBody.Id);

                // With no order found, nothing is written and the response body is null, because
                // recycleMain keeps its initial value.
                if (mainObj != null)
                {
                    // orderDetail array
                    List<StockItem> recycleStocks = new List<StockItem>();
                    // Collects only stocks with ckd set, across every detail. A detail whose
                    // Stocks is null contributes nothing.
                    foreach (var item in postBody.Details)
                    {
                        if (item.Stocks != null)
                        {
                            recycleStocks.AddRange(item.Stocks.Where(o => o.ckd));
                        }
                    }
                    // With nothing checked, the request is rejected before any row is written.
                    if (recycleStocks.Count <= 0)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecycleStocksError);
                    }

                    // stocks
                    List<OemStock>? stocks = await _stockService.GetStockByIds(recycleStocks.Select(o => o.StockId).ToList());
                    if (stocks == null || stocks.Count == 0)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecycleStocksError);
                    }
                    // Every checked stock must be found and be out on rent. Counts are
                    // compared, so an unknown id and a stock in another status both reject. For
                    // example, with 3 stocks checked and only 2 found in stock, 2 != 3 rejects the
                    // request.
                    if (stocks.Where(o => o.Status == (int)Core.Enums.Stock.Status.出租中).Count() != recycleStocks.Count)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecycleStocksError);
                    }

                    // delivery info
                    var deliveryObj = await _oemDeliveryService.GetDeliveryObj(mainObj.Id, Core.Enums.OrderAddress.Type.出貨);
                    // A missing 出貨 address is logged with the order id and rejected. This is still
                    // before the transaction opens, so nothing has been written.
                    if (deliveryObj == null)
                    {
                        Velvevio.Debug.AppendLog("找不到回收地址, OrderId: " + mainObj.Id.ToString(), consoleLog: true);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.AddressEmptyError);
                    }

                    // Async flow lets the awaited repository calls join the ambient transaction.
                    // If an exception skips Complete, disposing the scope aborts it and enlisted
                    // writes roll back.
                    using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // main
                        string num = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Recycle, _admin.Id);

                        // A new recycle always starts as an OEM recycle, pending, with
                        // Is_CarryBed 0. FreightTypeId and FreightAreaId start at -1, the value
                        // UpdateRecycle tests when choosing whether to call the freight step.
                        recycleMain = new RecycleMain()
                        {
                            EN_Type = (int)Core.Enums.Recycle.Type.代工,
                            OrderMainId = mainObj.Id,
                            RecycleNum = num,
                            ApplyDate = postBody.ApplyDate,
                            EN_Status = (int)Core.Enums.Recycle.Status.待回收,
                            Is_CarryBed = 0,
                            FreightTypeId = -1,
                            FreightAreaId = -1,
                            Memo = "",
                        };
                        // The row must be added first, because its generated Id is the RecycleId
                        // of every detail row below.
                        recycleMain = await _recycleMainRepo.AddAsync(recycleMain, _admin.Id);

                        // details
                        List<long> productIds = new List<long>();
                        if (postBody.Details != null && postBody.Details.Count > 0)
                        {
                            foreach (var detail in postBody.Details)
                            {
                                if (detail.Stocks != null)
                                {
                                    // The count of checked stocks becomes Qty. For example, stocks
                                    // flagged true, false, true give Qty 2 and two
                                    // RecycleDetailStock rows. The create path stores -1 in both
                                    // parent ids.
                                    int received = detail.Stocks.Count(o => o.ckd);
                                    if (received > 0)
                                    {
                                        // The id is added once per detail with checked stocks, so
                                        // a product on two details appears twice in the list.
                                        productIds.Add(detail.ProductId);

                                        // recycle_detail
                                        var recycleDetail = await _recycleDetailRepo.AddAsync(new RecycleDetail()
                                        {
                                            RecycleId = recycleMain.Id,
                                            OrderDetailId = detail.Id,
                                            ParentProductId = -1,
                                            ParentOrderDetailId = -1,
                                            ProductId = detail.ProductId,
                                            Qty = received
                                        }, _admin.Id);

                                        // recycle_detail_stock
                                        foreach (var item in detail.Stocks.Where(o => o.ckd))
                                        {
                                            await _recycleDetailStockRepo.AddAsync(new RecycleDetailStock()
                                            {
                                                RecycleDetailId = recycleDetail.Id,
                                                StockId = item.StockId,
                                            }, _admin.Id);
                                        }
                                    }
                                }
                            }

                            // Logs the posted detail ids, then the SQL text that EF Core builds
                            // for the detail query, through ToQueryString.
                            Velvevio.Debug.AppendLog(JsonHelper.ToJson(postBody.Details.Select(o => o.Id)), consoleLog: true);
                            Velvevio.Debug.AppendLog(_orderDetailRepo.Where(r => postBody.Details.Select(o => o.Id).Contains(r.Id)).ToQueryString(), consoleLog: true);

                            // The Contains over the posted ids becomes an IN filter, so only the
                            // order details named in the body are loaded.
                            var orderDetails = await _orderDetailRepo.Where(r => postBody.Details.Select(o => o.Id).Contains(r.Id)).ToListAsync();
                            if (orderDetails == null)
                            {
                                Velvevio.Debug.AppendLog($"orderDetails == null.", consoleLog: true);
                            }
                            // cal carfee for details
                            await UpdateRecycleFreightage(mainObj.OemMarketId, deliveryObj.ZipCode, productIds, recycleMain);
                        }

                        // Commits only after the main row, all details and links, and the freight
                        // step have succeeded.
                        tran.Complete();
                    }
                }

                // Returns the added entity, which carries the generated Id and RecycleNum.
                return recycleMain!;
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), consoleLog: true);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the recycle's details from the body and flips its status by one step. It sets
        /// stock statuses in two passes, re-runs the freight step, and returns the reread main row.
        /// With an empty body, nothing changes.
        /// </summary>
        [AdminAuthorizeFilter(Code.代工_回收管理)]
        [HttpPatch]
        public async Task<IActionResult> UpdateRecycle([FromBody] UpdateObj patchBody)
        {
            Velvevio.Debug.AppendLog("================ OemController.UpdateRecycle ================", consoleLog: true);

            // Read without ReadOnly, because this entity is changed and passed to UpdateAsync
            // later.
            var recycleMain = await _recycleMainRepo.Where(r => r.Id == patchBody.Id && r.DeleteDatetime == null).FirstOrDefaultAsync();
            if (recycleMain == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The address comes from the linked order through OrderMainId. A missing address is
            // rejected before the transaction opens.
            var deliveryObj = await _oemDeliveryService.GetDeliveryObj(recycleMain.OrderMainId, Core.Enums.OrderAddress.Type.出貨);
            if (deliveryObj == null)
            {
                Velvevio.Debug.AppendLog("找不到回收地址, OrderId: " + recycleMain.OrderMainId.ToString(), consoleLog: true);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.AddressEmptyError);
            }

            // Status moves one step per update. From 待回收 it goes to 已回收, and from any other
            // status it goes back to 待回收. The stock statuses below are chosen from this
            // original value, so read it before the status is changed.
            var originalStatus = recycleMain.EN_Status;

            // The using declaration keeps the scope open to the end of the method, across both
            // branches. Only the branch with details calls Complete.
            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            // A null or empty Details list writes nothing and leaves the status as it was. The
            // response then carries only a fixed consoleLog text.
            if (patchBody.Details != null && patchBody.Details.Count > 0)
            {
                // get all recycle stock of this recycle order
                var allRecycleStock = await (from rd in _recycleDetailRepo.Where(r => r.RecycleId == recycleMain.Id && r.DeleteDatetime == null)
                                             join rds in _recycleDetailStockRepo.Where(r => r.DeleteDatetime == null) on rd.Id equals rds.RecycleDetailId
                                             select rds).AsNoTracking().ToListAsync();

                // The old links must be read before the soft delete below, so stocks that the new
                // body no longer checks are still moved back to 出租中, with a status log each.
                await _stockService.CreateLog(allRecycleStock.Select(item => new Core.Models.OemStockService.Input.Create
                {
                    StockId = item.StockId,
                    Status = (short)Core.Enums.Stock.Status.出租中,
                    Memo = "回收單變更-" + recycleMain.RecycleNum
                }).ToList(), _admin.Id);

                // clear old data
                var oldDetailIds = allRecycleStock.Select(o => o.RecycleDetailId).Distinct().ToList();
                // This is a soft delete: the rows stay with DeleteDatetime set, and every later
                // read here filters on DeleteDatetime == null.
                await _recycleDetailStockRepo.Where(r => oldDetailIds.Contains(r.RecycleDetailId) && r.DeleteDatetime == null)
                        .ForEachAsync(o => o.DeleteDatetime = DateTime.Now);
                // Every live detail of this recycle is marked, including details that had no stock
                // links.
                await _recycleDetailRepo.Where(r => r.RecycleId == recycleMain.Id && r.DeleteDatetime == null)
                        .ForEachAsync(o => o.DeleteDatetime = DateTime.Now);

                List<long> productIds = new List<long>();

                // create_recycle
                foreach (var detail in patchBody.Details)
                {
                    // Qty is the number of checked stocks. A detail with none checked gets no row
                    // and adds nothing to productIds. Rebuilt details keep the order line's
                    // OrderDetailId, which GetRecycle joins on, and store 0 for the parent ids.
                    int recycled = detail.Stocks!.Count(o => o.ckd);
                    if (recycled > 0)
                    {
                        productIds.Add(detail.ProductId);

                        // add RecycleDetail
                        var recycleDetail = await _recycleDetailRepo.AddAsync(new RecycleDetail()
                        {
                            RecycleId = recycleMain.Id,
                            OrderDetailId = detail.OrderDetailId,
                            ParentProductId = 0,
                            ParentOrderDetailId = 0,
                            ProductId = detail.ProductId,
                            Qty = recycled
                        }, _admin.Id);

                        // add RecycleDetailStock
                        foreach (var item in detail.Stocks!.Where(o => o.ckd))
                        {
                            await _recycleDetailStockRepo.AddAsync(new RecycleDetailStock()
                            {
                                RecycleDetailId = recycleDetail.Id,
                                StockId = item.StockId
                            }, _admin.Id);
                        }
                    }
                }

                // update recycle status
                recycleMain.EN_Status = originalStatus == (int)Core.Enums.Recycle.Status.待回收 ? (int)Core.Enums.Recycle.Status.已回收 : (int)Core.Enums.Recycle.Status.待回收;
                // The status change is saved before the rebuilt links are reread and logged.
                recycleMain = await _recycleMainRepo.UpdateAsync(recycleMain, _admin.Id);

                // get all recycle stock of this recycle order
                var allRecycleStock2 = await (from rd in _recycleDetailRepo.Where(r => r.RecycleId == recycleMain.Id && r.DeleteDatetime == null)
                                              join rds in _recycleDetailStockRepo.Where(r => r.DeleteDatetime == null) on rd.Id equals rds.RecycleDetailId
                                              select rds).AsNoTracking().ToListAsync();

                // The second pass covers only the rebuilt set. Stocks that were on the order but
                // are not checked now keep the status set in the first pass. For example, suppose
                // the order held A, B and C and was 待回收. If the body checks A and B, then C ends
                // at 出租中, while A and B end at 已回收 (which logs their 待確認清消 event).
                await _stockService.CreateLog(allRecycleStock2.Select(item => new Core.Models.OemStockService.Input.Create
                {
                    StockId = item.StockId,
                    Status = (short)(originalStatus == (int)Core.Enums.Recycle.Status.待回收 ? Core.Enums.Stock.Status.已回收 : Core.Enums.Stock.Status.出租中),
                    Memo = "回收單變更-" + recycleMain.RecycleNum
                }).ToList(), _admin.Id);

                // The order is read again only to get OemMarketId for the freight step.
                var orderObj = await _oemService.CheckAndReadOemOrderMain(recycleMain.OrderMainId);

                // calc carfee
                string prodLogData = productIds.Count == 0 ? "使用者未選取項目" : JsonHelper.ToJson(productIds);
                // When the order is found, the freight step always runs with the rebuilt product
                // ids. The middle branch applies only when the order is not found, both freight
                // ids differ from -1, and products were checked; it logs and skips the call.
                if (orderObj != null)
                {
                    Velvevio.Debug.AppendLog($"before UpdateRecycleFreightage", consoleLog: true);
                    await UpdateRecycleFreightage(orderObj.OemMarketId, deliveryObj.ZipCode, productIds, recycleMain);
                }
                else if (recycleMain.FreightTypeId != -1 && recycleMain.FreightAreaId != -1 && productIds.Count > 0)
                {
                    Velvevio.Debug.AppendLog($"重跑搬運費, FreightTypeId > -1000 && AreaId > -1000, Skip call UpdateRecycleFreightage.", consoleLog: true);
                    Velvevio.Debug.AppendLog($"productIds=[{prodLogData}]", consoleLog: true);
                }
                else
                {
                    Velvevio.Debug.AppendLog($"before UpdateRecycleFreightage", consoleLog: true);
                    await UpdateRecycleFreightage(orderObj!.OemMarketId, deliveryObj.ZipCode, productIds, recycleMain);
                }

                // update page
                var nowMain = await _recycleMainRepo.Where(r => r.Id == recycleMain.Id).FirstOrDefaultAsync();
                tran.Complete();
                // The main row is returned as a JSON string, together with the accumulated debug
                // log, rather than as an object.
                return Ok(new
                {
                    result = JsonHelper.ToJson(nowMain),
                    consoleLog = Velvevio.Debug.GetLog()
                });
            }
            else
            {
                // In this branch no row has been written, so leaving the scope without Complete
                // changes nothing.
                return Ok(new
                {
                    consoleLog = "productIds.Count == 0 ",
                });
            }
        }
        #endregion ModifyOemOrder
    }
}
