/*
 * Serves the admin API for OEM rental orders. It covers lookups of markets, categories, freight
 * types and products, checks of the caller's modify rights, reads of an order with its details and
 * stock, and the recycle (return) workflow. Reads use ReadOnly() repository queries, and the
 * entities are then filled in with names, addresses, images and stock data from the admin, product
 * and stock services. Recycling takes two calls: GetRecycleOrder checks that an order is eligible
 * and lists its renting stock, and CreateRecycle writes a pending RecycleMain with its detail and
 * stock rows in one transaction. UpdateRecycle later moves the recycle on, and when it reaches
 * Returned it returns the stock and updates the latest repairing record. Failures are raised as
 * CustomException<ApiStatus> with a numbered status code.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Models.Oem.MarketAndCategory;
using ZendeVio.Admin.Models.Oem.Packing;
using ZendeVio.Admin.Models.Oem.Recycle;
using ZendeVio.Admin.Models.OemProductMain;
using ZendeVio.Admin.Models.OemStock;
using ZendeVio.Admin.Models.OemStockEventLog;
using ZendeVio.Admin.Models.OemStockRepairing;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Enums.BankAccount;
using ZendeVio.Core.Enums.DisplayBanner;
using ZendeVio.Core.Enums.Oem;
using ZendeVio.Core.Enums.OemProduct;
using ZendeVio.Core.Enums.OemProductCategory;
using ZendeVio.Core.Enums.OemStock;
using ZendeVio.Core.Enums.OemStockEventLog;
using ZendeVio.Core.Enums.OemStockRepairing;
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Enums.OrderAddress;
using ZendeVio.Core.Enums.OrderType;
using ZendeVio.Core.Enums.Packing;
using ZendeVio.Core.Enums.Productcategory;
using ZendeVio.Core.Enums.PromoteCode;
using ZendeVio.Core.Enums.Refund;
using ZendeVio.Core.Enums.Sequence;
using ZendeVio.Core.Enums.Status;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Infrastructure.Migrations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Market = ZendeVio.Core.Entities.Market;

namespace ZendeVio.Admin.WebApi
{
    public class OemController : BaseApiController
    {
        /// <summary>
        /// Injected repositories and services, assigned once in the constructor and never
        /// reassigned. Queries in this class read through ReadOnly(), while CreateRecycle and
        /// UpdateRecycle query the repository directly, where they also read or write.
        /// </summary>
        private readonly IAdminService _adminService;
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
        /// Dependency-injected constructor; it only copies the services it keeps into the readonly
        /// fields and does no other work.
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
        /// Role check used by the IsAuthModify endpoints. It is true when a user principal exists
        /// and any one of these holds: the code is NotNecessaryAuth or NotDefine, the user is in
        /// the SuperAdmin role, or the user is in a role named exactly like the enum member. With
        /// no HttpContext or user it returns false.
        /// </summary>
        private bool IsAuth(Core.Enums.Auth.Code auth)
        {

            // Role names are compared through auth.ToString(), so renaming an enum member changes
            // which role grants it.
            if (HttpContext?.User != null && (auth == Core.Enums.Auth.Code.NotNecessaryAuth || auth == Core.Enums.Auth.Code.NotDefine || (HttpContext.User.IsInRole(Core.Enums.Auth.Code.SuperAdmin.ToString()) || HttpContext.User.IsInRole(auth.ToString()))))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns one payload with three lists: markets, the category tree and freight types. Any
        /// one of the four listed permission codes lets the caller in.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemProductMainModify, Core.Enums.Auth.Code.OemStockModify, Core.Enums.Auth.Code.OemOrderMainModify, Core.Enums.Auth.Code.OemProductMainSchOut)]
        [HttpGet]
        public async Task<object> GetMarketAndCategoryAndFreightType()
        {
            // Markets here only need to be undeleted and flagged as OEM agencies, with no Status
            // filter, so closed markets are included, unlike in GetOemMarketList. Ties on name are
            // ordered by Id so the order stays stable.
            var resMarket = await _marketRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Is_OemAgency == (int)CommonStatus.IsOemAgency.Yes)
                .OrderBy(o => o.Name).ThenBy(o => o.Id)
                .Select(r => new Market()
                {
                    Id = r.Id,
                    Name = r.Name
                })
                .ToListAsync();

            // The tree is built empty and passed to SelectCategoryTree, which fills it in place;
            // the same instance is returned.
            var tree = new List<ProductCategoryTree>();
            await _categoryRepo.SelectCategoryTree(tree);

            // Freight types are projected to an anonymous Id/Name shape, so the serialized field
            // names come straight from this projection.
            var resFreight = await _freightTypeRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null)
                .OrderBy(o => o.Name)
                .Select(r => new
                {
                    Id = r.Id,
                    Name = r.Name
                })
                .ToListAsync();

            return new { Market = resMarket, Category = tree, FreightType = resFreight };
        }

        /// <summary>
        /// Lists the direct children of one category level in a market.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemCategoryReadOut, Core.Enums.Auth.Code.OemOrderMainModify)]
        [HttpGet]
        public async Task<object> GetProductCategory([FromQuery] long marketId, [FromQuery] long? parentId = null)
        {
            // A null parentId becomes 0, so the query matches ParentId == 0 and returns the top
            // level. Results are ordered by Sort, then Id.
            var resCategory = await _categoryRepo.ReadOnly()
                .Where(r => r.MarketId == marketId && r.ParentId == (parentId ?? 0) && r.DeleteDatetime == null)
                .OrderBy(o => o.Sort).ThenBy(o => o.Id)
                .Select(r => new
                {
                    Id = r.Id,
                    Name = r.Name
                })
                .ToListAsync();

            return resCategory;
        }

        /// <summary>
        /// Lists the OEM markets offered as choices. Many read and modify permission codes across
        /// stock, repairing, category, product, order, recycle and packing screens are accepted.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemStockEventLogReadOut, Core.Enums.Auth.Code.OemStockRepairingReadOut, Core.Enums.Auth.Code.OemMarketListSchOut, Core.Enums.Auth.Code.OemCategoryReadOut, Core.Enums.Auth.Code.OemProductMainReadOut, Core.Enums.Auth.Code.OemOrderMainModify, Core.Enums.Auth.Code.RecycleMainModifyOut, Core.Enums.Auth.Code.PackingMainReadOut, Core.Enums.Auth.Code.OemStockReadOut)]
        [HttpGet]
        public async Task<object> GetOemMarketList()
        {
            var queryAdmin = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            // Unlike GetMarketAndCategoryAndFreightType, this also requires the market Status to
            // be Open.
            var res = await _marketRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Status == (int)CommonStatus.Market.Open && r.Is_OemAgency == (int)CommonStatus.IsOemAgency.Yes)
                .OrderBy(o => o.Name).ThenBy(o => o.Id)
                .Select(r => new Models.Oem.MarketAndCategory.Market()
                {
                    Id = r.Id,
                    Name = r.Name
                })
                .ToListAsync();

            return res;
        }

        /// <summary>
        /// Loads one undeleted product by id and maps it to the output model.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemProductMainModify, Core.Enums.Auth.Code.OemStockModify, Core.Enums.Auth.Code.OemOrderMainModify, Core.Enums.Auth.Code.OemProductMainSchOut, Core.Enums.Auth.Code.OemStockRepairingModify)]
        [HttpGet]
        public async Task<object> GetProduct([FromQuery] long id)
        {
            var main = await _productMainRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            // A missing or soft-deleted product gives the NotFoundObject404 status rather than a
            // null body.
            if (main == null) throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFoundObject404);

            // ConvertHelper.Reflection copies the entity onto the output Item type.
            return ConvertHelper.Reflection<OemProductMain, Models.OemProductMain.Output.Item>(main);
        }

        /// <summary>
        /// These four endpoints only need a logged-in user and return a bool, so the client can
        /// enable or disable modify actions by calling IsAuth with the matching code.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OnlyLogin)]
        [HttpGet]
        public object IsAuthModifyOrder()
        {
            return IsAuth(Core.Enums.Auth.Code.OemOrderMainModify);
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OnlyLogin)]
        [HttpGet]
        public object IsAuthModifyProduct()
        {
            return IsAuth(Core.Enums.Auth.Code.OemProductMainModify);
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OnlyLogin)]
        [HttpGet]
        public object IsAuthModifyStock()
        {
            return IsAuth(Core.Enums.Auth.Code.OemStockModify);
        }

        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OnlyLogin)]
        [HttpGet]
        public object IsAuthModifyStockRepairing()
        {
            return IsAuth(Core.Enums.Auth.Code.OemStockRepairingModify);
        }

        /// <summary>
        /// Looks up stock by barcode through the stock service; the result is returned unchanged.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemStockRepairingModify)]
        [HttpGet]
        public async Task<object> GetByBarcode([FromQuery] string barcode)
        {
            return await _stockService.GetByBarcode(barcode);
        }

        /// <summary>
        /// Builds the full view of one order: the main record, buyer and recycle addresses, member
        /// names, and each detail with product data, images and stock state.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemOrderMainModify)]
        [HttpGet]
        public async Task<object> GetOrder([FromQuery] long id)
        {
            // CheckAndReadOemOrderMain does the existence check, so this method has no not-found
            // branch of its own.
            var main = await _oemService.CheckAndReadOemOrderMain(id);
            var mainDto = ConvertHelper.Reflection<OemOrderMain, Core.Models.OemOrderMain.Output.Item>(main);
            if (mainDto != null)
            {
                // Each order address is chosen by AddrType. If there are several rows of one type,
                // the first returned is used; if there is none, the matching DTO address stays
                // null.
                var buyerAddress = await _orderAddressRepo.ReadOnly().Where(r => r.OrderMainId == main.Id && r.AddrType == (int)Core.Enums.OrderAddress.Type.Buyer).FirstOrDefaultAsync();
                var recycleAddress = await _orderAddressRepo.ReadOnly().Where(r => r.OrderMainId == main.Id && r.AddrType == (int)Core.Enums.OrderAddress.Type.Recycle).FirstOrDefaultAsync();

                mainDto.BuyerAddress = buyerAddress == null ? null : new Core.Models.OemOrderMain.Output.Address
                {
                    Country = buyerAddress.Country,
                    City = buyerAddress.City,
                    Area = buyerAddress.Area,
                    Road = buyerAddress.Road,
                    Lane = buyerAddress.Lane,
                    Alley = buyerAddress.Alley,
                    Number = buyerAddress.Number,
                    Floor = buyerAddress.Floor,
                    Address = buyerAddress.Address,
                };

                mainDto.RecycleAddress = recycleAddress == null ? null : new Core.Models.OemOrderMain.Output.Address
                {
                    Country = recycleAddress.Country,
                    City = recycleAddress.City,
                    Area = recycleAddress.Area,
                    Road = recycleAddress.Road,
                    Lane = recycleAddress.Lane,
                    Alley = recycleAddress.Alley,
                    Number = recycleAddress.Number,
                    Floor = recycleAddress.Floor,
                    Address = recycleAddress.Address,
                };

                // Buyer and modifier names fall back to an empty string when the lookup gives
                // null, but the creator name is stored as returned and may be null.
                var buyer = await _adminService.GetMemberName(mainDto.BuyerId);
                mainDto.BuyerName = buyer ?? "";

                var creator = await _adminService.GetMemberName(mainDto.CreatorId);
                mainDto.CreatorName = creator;

                var modifier = await _adminService.GetMemberName(mainDto.ModifierId);
                mainDto.ModifierName = modifier ?? "";
            }

            // Details are read newest first, by descending Id, and projected without product or
            // stock data; the loop below adds those.
            var details = await _orderDetailRepo.ReadOnly()
                .Where(r => r.OrderMainId == id)
                .OrderByDescending(o => o.Id)
                .Select(r => new Core.Models.OemOrderDetail.Output.Item
                {
                    Id = r.Id,
                    OrderMainId = r.OrderMainId,
                    ParentProductId = r.ParentProductId,
                    ProductId = r.ProductId,
                    Qty = r.Qty,
                    Price = r.Price,
                    TotalAmount = r.TotalAmount,
                    DepositAmount = r.DepositAmount,
                    RentAmount = r.RentAmount,
                })
                .ToListAsync();

            foreach (var d in details)
            {
                // The product lookup is keyed by order id and product id. Details whose product is
                // not found keep only the fields from the projection.
                var buying = await _productService.GetOemProductWithStock(id, d.ProductId);
                if (buying != null)
                {
                    d.IsActive = buying.IsActive;
                    d.ProductName = buying.Name;
                    d.L0Name = buying.L0Name;
                    d.L1Name = buying.L1Name;
                    d.L2Name = buying.L2Name;
                    d.Specification = buying.Specification;
                    d.ImageMain = buying.ImageMain;

                    // Gallery images are requested at 600 by 600 here, while GetRecycleOrder uses
                    // the default size.
                    var images = await _productService.GetOemProductImage(buying.ImageListArray, 600, 600);
                    d.ImageListArray = images;

                    // Each stock entry on the detail gets barcode, status and memo from a separate
                    // GetStock call per stock. An entry whose stock is not found keeps its
                    // existing values.
                    foreach (var s in d.Stocks)
                    {
                        var stock = await _stockService.GetStock(s.StockId);
                        if (stock != null)
                        {
                            s.Barcode = stock.Barcode;
                            s.Status = stock.Status;
                            s.Memo = stock.Memo;
                        }
                    }
                }
            }

            mainDto.Details = details;

            return mainDto;
        }

        /// <summary>
        /// Recycle pre-check and form data. It rejects orders that are not finished, have open
        /// repairs or already have a recycle, and otherwise returns the order with its renting
        /// stock grouped per detail.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.RecycleMainModifyOut)]
        [HttpGet]
        public async Task<object> GetRecycleOrder([FromQuery] long id)
        {
            var main = await _oemService.CheckAndReadOemOrderMain(id);

            // Only orders in OrderDone status can be recycled; any other status gives code 827.
            if (main.Status != (int)OemOrderMainStatus.OrderDone)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemOrderNotDone827);

            // An undiscarded repairing record in Pending or Renting state blocks the recycle with
            // code 830. Only one row is fetched because existence alone decides.
            var repairingData = await _stockRepairingRepo.ReadOnly()
                        .Where(r => r.OrderMainId == id && r.DiscardDatetime == null
                            && (r.ResolveStatus == (int)OemStockRepairing.ResolveStatus.Pending || r.ResolveStatus == (int)OemStockRepairing.ResolveStatus.Renting))
                        .OrderByDescending(o => o.Id)
                        .Select(r => new RepairingItem
                        {
                            Id = r.Id
                        })
                        .FirstOrDefaultAsync();
            if (repairingData != null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemStockRepairingException830);

            // Any recycle for the order that is not Cancelled counts as a duplicate and gives code
            // 820. A cancelled one does not block a new application.
            var recycleMain = await _recycleMainRepo.ReadOnly()
                    .OrderByDescending(o => o.CreateDatetime)
                    .Where(r => r.OrderMainId == id && r.EN_Status != (int)RecycleStatus.Cancel)
                    .FirstOrDefaultAsync();

            if (recycleMain != null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemRecycleCanNotDuplicatedApply820);

            var buyerAddress = await _orderAddressRepo.ReadOnly().Where(r => r.OrderMainId == main.Id && r.AddrType == (int)Core.Enums.OrderAddress.Type.Buyer).FirstOrDefaultAsync();
            var recycleAddress = await _orderAddressRepo.ReadOnly().Where(r => r.OrderMainId == main.Id && r.AddrType == (int)Core.Enums.OrderAddress.Type.Recycle).FirstOrDefaultAsync();

            var dataItem = new Core.Models.OemOrderMain.Recycle.Item()
            {
                Id = main.Id,
                OrderNum = main.OrderNum,
                SerialNum = main.SerialNum,
                PaymentDay = main.PaymentDay,
                PaymentDate = main.PaymentDate,
                PaymentMethod = main.PaymentMethod,
                InstallmentMonth = main.InstallmentMonth,
                BuyerId = main.BuyerId,
                MarketId = main.OemMarketId,
                Status = null, //待回收都可以
                UnivPrice = main.UnivPrice,
                TotalAmount = main.TotalAmount,
                SecurityDeposit = main.SecurityDeposit,
                SeekInstallation = main.SeekInstallation,
                StartDate = main.StartDate,
                EndDate = main.EndDate,
                InstallationDate = main.InstallationDate
            };

            // Only the recycle-type address goes into the result; with no such row, Address is
            // null.
            if (recycleAddress != null)
            {
                dataItem.Address = new Core.Models.OemOrderMain.Recycle.OemAddress()
                {
                    Country = recycleAddress.Country,
                    City = recycleAddress.City,
                    Area = recycleAddress.Area,
                    Road = recycleAddress.Road,
                    Lane = recycleAddress.Lane,
                    Alley = recycleAddress.Alley,
                    Number = recycleAddress.Number,
                    Floor = recycleAddress.Floor,
                    Address = recycleAddress.Address,
                };
            }
            else
            {
                dataItem.Address = null;
            }

            // The buyer's name, phone and email come from the member lookup, and the
            // null-conditional access leaves them null if no member object is returned.
            var member = await _adminService.CheckAndReadMemberSimple(dataItem.BuyerId);

            dataItem.BuyerName = member?.Name;
            dataItem.BuyerPhone = member?.Phone;
            dataItem.BuyerEmail = member?.Email;

            // PaymentDay holds comma-separated day numbers. For example, "5,20" becomes [5, 20].
            // An empty or null value leaves PaymentDays unset, and a part that is not an integer
            // makes Int32.Parse throw FormatException.
            if (!string.IsNullOrEmpty(dataItem.PaymentDay))
                dataItem.PaymentDays = dataItem.PaymentDay.Split(",").ToList().Select(x => Int32.Parse(x)).ToList();

            var details = await _orderDetailRepo.ReadOnly()
                .Where(r => r.OrderMainId == id)
                .OrderByDescending(o => o.Id)
                .Select(r => new Core.Models.OemOrderDetail.Recycle.Item
                {
                    Id = r.Id,
                    OrderMainId = r.OrderMainId,
                    ParentProductId = r.ParentProductId,
                    ProductId = r.ProductId,
                    Qty = r.Qty,
                    Price = r.Price,
                    TotalAmount = r.TotalAmount,
                    DepositAmount = r.DepositAmount,
                    RentAmount = r.RentAmount
                })
                .ToListAsync();

            foreach (var o in details)
            {
                // The list is created per detail, so a detail whose product is not found still
                // gets an empty Stocks array rather than null.
                List<Core.Models.OemStock.Recycle.Item> stockItems = new List<Core.Models.OemStock.Recycle.Item>();
                var buying = await _productService.GetOemProductWithStock(id, o.ProductId);
                if (buying != null)
                {
                    o.IsActive = buying.IsActive;
                    o.ProductName = buying.Name;
                    o.L0Name = buying.L0Name;
                    o.L1Name = buying.L1Name;
                    o.L2Name = buying.L2Name;
                    o.Specification = buying.Specification;
                    o.ImageMain = buying.ImageMain;

                    var imageArray = await _productService.GetOemProductImage(buying.ImageListArray);
                    o.ImageListArray = imageArray;

                    // Joins the detail's stock links to the stock table and keeps only rows for
                    // this detail's product whose status is IsRenting.
                    var stocks = await _orderDetailStockRepo.ReadOnly()
                        .Where(r => r.OemOrderDetailId == o.Id)
                        .Join(_stockRepo.ReadOnly(), x => x.OemStockId, x => x.Id, (x, y) => new
                        {
                            OemStockId = x.OemStockId,
                            OemProductId = y.OemProductId,
                            Memo = y.Memo,
                            Status = y.Status,
                            Barcode = y.Barcode
                        })
                        .Where(r => r.OemProductId == o.ProductId && r.Status == (int)OemStock.Status.IsRenting) //是出租已出貨的才RETURN資料
                        .ToListAsync();

                    foreach (var i in stocks)
                    {
                        Core.Models.OemStock.Recycle.Item item = new Core.Models.OemStock.Recycle.Item();
                        item.StockId = i.OemStockId;
                        item.Memo = i.Memo;
                        item.Status = i.Status;
                        item.Barcode = i.Barcode;
                        // Because of the IsRenting filter above, CanRecycle is true for every item
                        // built here.
                        item.CanRecycle = (item.Status == (int)OemStock.Status.IsRenting);
                        stockItems.Add(item);
                    }
                }
                o.Stocks = stockItems.ToArray();
            }

            // The empty check runs after the loop, so an order with no detail rows gives code 818
            // only after the address and member lookups.
            if (details == null || details.Count == 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemOrderDetailCannotBeNull818);

            dataItem.Details = details;

            return dataItem;
        }

        /// <summary>
        /// Returns the outbound packing record for an order. When there is none, it returns a new,
        /// empty MainObj rather than null or an error.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.OemOrderMainModify, Core.Enums.Auth.Code.RecycleMainModifyOut)]
        [HttpGet]
        public async Task<MainObj> GetPackingByOrderId([FromQuery] long id)
        {
            var entity = await _packingService.GetOneByOrderId(id, Core.Enums.Packing.Type.Out);
            MainObj obj = new MainObj();
            if (entity != null)
            {
                // The entity's properties are copied onto obj, then the creator and modifier names
                // are added from the admin service.
                ConvertHelper.Reflection(obj, entity);
                obj.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
                obj.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            }
            return obj;
        }

        /// <summary>
        /// Creates a recycle application from the form built by GetRecycleOrder. Only stock entries
        /// with CanRecycle true are used, and every selected stock must still be renting.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.RecycleMainModifyOut)]
        [HttpPost]
        public async Task<object> CreateRecycle([FromBody] Models.Oem.Recycle.CreateObj postBody)
        {
            Velvevio.Debug.AppendLog("================ OemController.CreateRecycle ================", true);
            try
            {
                RecycleMain recycleMain = null;

                var mainObj = await _oemService.CheckAndReadOemOrderMain(postBody.Id);

                if (mainObj != null)
                {
                    // Selected stock from all details is collected into one list so the count and
                    // status checks cover the whole request.
                    List<Models.Oem.Recycle.StockItem> recycleStocks = new List<Models.Oem.Recycle.StockItem>();
                    if (postBody.Details != null)
                    {
                        foreach (var orderDetail in postBody.Details)
                        {
                            if (orderDetail.Stocks != null)
                            {
                                recycleStocks.AddRange(orderDetail.Stocks.Where(o => o.CanRecycle == true));
                            }
                        }
                    }

                    // Zero selected stock, no stock rows found, or a mismatch in the renting count
                    // all give the same code 835.
                    if (recycleStocks.Count <= 0)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemStockMustNotNull835);

                    var stocks = await _stockService.GetStockByIds(recycleStocks.Select(o => o.StockId).ToList());
                    if (stocks == null || stocks.Count == 0)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemStockMustNotNull835);

                    // The number of loaded stocks still in IsRenting must equal the number
                    // selected. For example, if three are selected but one was already returned, 2
                    // != 3 and the request is rejected.
                    if (stocks.Where(o => o.Status == (int)OemStock.Status.IsRenting).Count() != recycleStocks.Count) //只要有一個不是IsRenting
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemStockMustNotNull835);

                    // The recycle address is resolved before the transaction opens; its ZipCode is
                    // passed to UpdateRecycleFreightage, and without it the call fails with code
                    // 838.
                    var deliveryObj = await _oemDeliveryService.GetDeliveryObj(mainObj.Id, Core.Enums.OrderAddress.Type.Recycle);
                    if (deliveryObj == null)
                    {
                        Velvevio.Debug.AppendLog($"找不到回收地址, OrderId: {mainObj.Id}", true);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.OemRecycleAddressCannotEmpty838);
                    }

                    // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow
                    // the awaits below. If tran.Complete() is not reached, disposing the scope
                    // rolls back the sequence number and every row added here.
                    using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                    {
                        var num = await _sequenceService.GetNum(Core.Enums.Sequence.Type.RecycleOem, _admin.Id);

                        // The new recycle starts as Pending with no carry bed, an empty memo and
                        // -1 for freight type and freight area.
                        recycleMain = new RecycleMain()
                        {
                            EN_Type = (int)RecycleType.OemRecycle,
                            OrderMainId = mainObj.Id,
                            RecycleNum = num,
                            ApplyDate = postBody.ApplyDate,
                            EN_Status = (int)RecycleStatus.Pending,
                            Is_CarryBed = (int)CommonStatus.WhEtCarryBed.No,
                            FreightTypeId = -1,
                            FreightAreaId = -1,
                            Memo = "",
                        };
                        recycleMain = await _recycleMainRepo.AddAsync(recycleMain, _admin.Id);

                        List<long> productIds = new List<long>();
                        // Each submitted detail with at least one selected stock gets one
                        // RecycleDetail, and each selected stock gets one RecycleDetailStock
                        // linked to it. Details with nothing selected are skipped.
                        if (postBody.Details != null && postBody.Details.Count > 0)
                        {
                            foreach (var item in postBody.Details)
                            {
                                if (item.Stocks != null)
                                {
                                    // For example, a detail with five stock entries, three of them
                                    // checked, gets Qty 3 and three stock rows.
                                    int recycleCount = item.Stocks.Where(o => o.CanRecycle == true).Count(); //所有勾選的計算回收數
                                    if (recycleCount > 0)
                                    {
                                        //填入資料庫1個訂單多個品項RecycleDetail
                                        productIds.Add(item.ProductId);
                                        RecycleDetail recycleDetail = await _recycleDetailRepo.AddAsync(new RecycleDetail()
                                        {
                                            RecycleId = recycleMain.Id,
                                            OrderDetailId = item.Id,
                                            ParentProductId = -1,
                                            ProductId = item.ProductId,
                                            Qty = recycleCount
                                        }, _admin.Id);

                                        //填入資料庫1個品項多個stock -> RecycleDetailStock
                                        foreach (var s in item.Stocks.Where(o => o.CanRecycle == true)) //只要勾選的才有Stock
                                        {
                                            await _recycleDetailStockRepo.AddAsync(new RecycleDetailStock()
                                            {
                                                RecycleDetailId = recycleDetail.Id,
                                                StockId = s.StockId,
                                            }, _admin.Id);
                                        }

                                    }
                                }

                            }

                            // Logs the submitted detail ids and the SQL produced for the detail
                            // lookup, then loads those detail rows.
                            Velvevio.Debug.AppendLog(Core.Helpers.JsonHelper.ToJson(postBody.Details.Select(o => o.Id)), true);
                            //尋找訂單明細
                            Velvevio.Debug.AppendLog(EntityFrameworkQueryableExtensions.ToQueryString(_orderDetailRepo.Where(r => postBody.Details.Select(o => o.Id).Contains(r.Id))), true);
                            var orderDetails = await _orderDetailRepo.Where(r => postBody.Details.Select(o => o.Id).Contains(r.Id)).ToListAsync();
                            if (orderDetails == null)
                                Velvevio.Debug.AppendLog("orderDetails == null.", true);

                            // Runs inside the same transaction, so if UpdateRecycleFreightage
                            // fails, the whole recycle is rolled back.
                            await UpdateRecycleFreightage(mainObj.OemMarketId, deliveryObj.ZipCode, productIds, recycleMain);
                        }
                        tran.Complete();
                    }
                }

                // Returns the saved RecycleMain. It is null if CheckAndReadOemOrderMain returned
                // null.
                return recycleMain;

            }
            catch (Exception add)
            {
                // The full exception is logged and rethrown with throw;, which keeps the original
                // stack trace for the caller's error handling.
                Velvevio.Debug.AppendLog(add.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Reads one recycle through the OEM service and returns its result unchanged.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.RecycleMainModifyOut)]
        [HttpGet]
        public async Task<object> GetRecycle([FromQuery] long id)
        {
            return await _oemService.ReadRecycle(id);
        }

        /// <summary>
        /// Applies a recycle update through the OEM service. When the result is Returned, it also
        /// returns the stock and updates the latest repairing record.
        /// </summary>
        [AdminAuthorizeFilter(Core.Enums.Auth.Code.RecycleMainModifyOut)]
        [HttpPatch]
        public async Task<IActionResult> UpdateRecycle([FromBody] Models.Oem.Recycle.UpdateObj patchBody)
        {
            Velvevio.Debug.AppendLog("================ OemController.UpdateRecycle ================", true);

            var recycleMain = await _oemService.UpdateRecycle(patchBody);

            // Reloads the recycle by its RecycleNum; its Memo is what LastRepairingStock receives
            // below.
            RecycleMain main = await _recycleMainRepo.Where(r => r.RecycleNum == recycleMain.RecycleNum)
                .FirstOrDefaultAsync();

            // The stock side effects run only when the updated status is Returned; all other
            // status changes stop after the service update.
            if (recycleMain.EN_Status == (int)RecycleStatus.Returned)
            {
                // The stock service's Consumer receives the order id, the RecycleMain source type,
                // the recycle number as reference, the Return change type, the apply date and the
                // memo.
                await _stockService.Consumer(recycleMain.OrderMainId,
                                        SourceType.RecycleMain,
                                        recycleMain.RecycleNum,
                                        (int)OemStockEventLog.ChangeType.Return,
                                        recycleMain.ApplyDate,
                                        recycleMain.Memo);
                // The latest repairing record for the order is looked up using the reloaded memo
                // and this recycle number. If none is found, nothing more is written.
                var lastRepairing = await _oemService.LastRepairingStock(recycleMain.OrderMainId, main.Memo, new string[] { recycleMain.RecycleNum });
                if (lastRepairing != null)
                {
                    // The current admin's Id is stored in StockEventLogId before the record is
                    // saved with UpdateAsync.
                    lastRepairing.StockEventLogId = _admin.Id;

                    Velvevio.Debug.AppendLog($@"RepairingId:{lastRepairing.Id}, Memo:{lastRepairing.Memo}, ResolveStatus:{lastRepairing.ResolveStatus}", true);
                    Velvevio.Debug.AppendLog($@"StockEventLogId Before:{lastRepairing.StockEventLogId}", true);
                    Velvevio.Debug.AppendLog($@"AdminId:{_admin.Id}", true);

                    var repairing = await _stockRepairingRepo.UpdateAsync(lastRepairing, _admin.Id);

                    Velvevio.Debug.AppendLog($@"RepairingId:{repairing.Id}, Memo:{repairing.Memo}, ResolveStatus:{repairing.ResolveStatus}", true);
                    Velvevio.Debug.AppendLog($@"StockEventLogId After:{repairing.StockEventLogId}", true);
                }
            }

            // Success returns an empty 200 response; the updated recycle is not sent back.
            return Ok();
        }
    }
}
