/*
 * Serves two paged order searches for the admin back office: one over inquiries only, and one over
 * every order that is not an inquiry. Each endpoint builds a single EF Core query over order mains
 * that are not soft-deleted, applying the filters from the request body. Store, keyword and, in
 * the general list, property-number filters are added as subqueries only when their id query
 * exists. Each endpoint then sorts newest first, counts the full result, and fetches one page. For
 * just that page's orders it loads details, stores and, in the general list, receipts and
 * contracts, maps each order to an output item and wraps the items with ConvertHelper.GetPageList.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.OrderMain.Input;
using static ZendeVio.Admin.Models.OrderMain.Inquiry;
using static ZendeVio.Admin.Models.OrderMain.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.Store.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.Order;
using InquiryModel = ZendeVio.Admin.Models.OrderMain.Inquiry;
using OutputModel = ZendeVio.Admin.Models.OrderMain.Output;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderDetailStock = ZendeVio.Core.Entities.OrderDetailStock;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using Stock = ZendeVio.Core.Entities.Stock;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// 訂單
    /// </summary>
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Injected repositories and services are kept for the controller's lifetime; this part
        /// reads order mains, order details, order detail stocks and stocks, and calls the store
        /// and order services.
        /// </summary>
        private readonly IAdminService _adminService;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<OrderReceipt> _orderReceiptRepo;
        private readonly IRepository<OrderContract> _orderContractRepo;
        private readonly IRepository<OrderOther> _orderOtherRepo;
        private readonly IRepository<OrderPaymentRecord> _orderPaymentRecordRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;
        private readonly IRepository<RecycleMain> _recycleMainRepo;
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IUserService _userService;
        private readonly IPackingService _packingService;
        private readonly ITransferService _transferService;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IFreightService _freightService;
        private readonly IStoreService _storeService;
        private readonly IStockService _stockService;
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// Absolute form of the configured upload directory, resolved once at construction.
        /// </summary>
        private readonly string _uploadDirectory;
        public OrderController(
            IAdminService adminService,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<OrderDetail> orderDetailRepo,
            IRepository<OrderDetailStock> orderDetailStockRepo,
            IRepository<OrderReceipt> orderReceiptRepo,
            IRepository<OrderContract> orderContractRepo,
            IRepository<OrderOther> orderOtherRepo,
            IRepository<OrderPaymentRecord> orderPaymentRecordRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<PackingDetail> packingDetailRepo,
            IRepository<RecycleMain> recycleMainRepo,
            IRepository<RecycleDetail> recycleDetailRepo,
            IRepository<Stock> stockRepo,
            IUserService userService,
            IPackingService packingService,
            ITransferService transferService,
            IOrderService orderService,
            IProductService productService,
            IFreightService freightService,
            IStoreService storeService,
            IStockService stockService,
            ISysConfigService sysConfigService,
            Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _adminService = adminService;
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _orderReceiptRepo = orderReceiptRepo;
            _orderContractRepo = orderContractRepo;
            _orderOtherRepo = orderOtherRepo;
            _orderPaymentRecordRepo = orderPaymentRecordRepo;
            _packingMainRepo = packingMainRepo;
            _packingDetailRepo = packingDetailRepo;
            _recycleMainRepo = recycleMainRepo;
            _recycleDetailRepo = recycleDetailRepo;
            _stockRepo = stockRepo;
            _userService = userService;
            _packingService = packingService;
            _transferService = transferService;
            _orderService = orderService;
            _productService = productService;
            _freightService = freightService;
            _storeService = storeService;
            _stockService = stockService;
            _sysConfigService = sysConfigService;
            // GetFullPath turns a relative setting into an absolute path using the process's
            // current directory; if the UploadDirectory key is missing the value is null,
            // GetFullPath throws, and the controller cannot be created.
            _uploadDirectory = System.IO.Path.GetFullPath(config.GetValue<string>("UploadDirectory"));
        }

        #region 詢價列表

        ///<summary>
        /// 詢價列表
        ///</summary>
        [AdminAuthorizeFilter(Code.訂單_詢問單管理)]
        [HttpPost]
        public async Task<object> GetInquiryList([FromBody] Query postBody)
        {
            // Marks the start of this request in the debug log so the SQL logged below can be
            // matched to it.
            Velvevio.Debug.AppendLog("================= OrderController.GetInquiryList =================");

            // A null result means no store restriction; only a non-null id query is applied as a
            // filter further down.
            IQueryable<long>? storeIds = _storeService.GetStoreIds(postBody.MarketId, postBody.StoreId);

            // The keyword stays empty when it is null or only whitespace; otherwise it is trimmed
            // and lowercased so the lowercased column comparisons below are case-insensitive.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }
            // The address-based id query is obtained even for an empty keyword, and only whether
            // it is null decides if the keyword filter is added.
            IQueryable<long>? keywordOrderIds = _orderService.GetAddressOrderIds(keyword);

            // A non-empty keyword matches an order on its own fields or on an address hit.
            IQueryable<OrderMain> filtered = _orderMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (postBody.CreateDateS == null || r.CreateDatetime >= postBody.CreateDateS)
                    && (postBody.CreateDateE == null || r.CreateDatetime < ((DateTime)postBody.CreateDateE).AddDays(1))
                    && (postBody.Sources == null || postBody.Sources.Count == 0 || postBody.Sources.Contains(r.EN_Source))
                    && r.EN_Type == (int)Core.Enums.OrderMain.Type.一般
                    && r.EN_Status == (int)Core.Enums.OrderMain.Status.詢問中
                );
            // EF Core cannot compare a query with null inside the expression, so the store, keyword and
            // property number filters are added only when their id queries exist.
            if (storeIds != null)
            {
                // storeIds stays an IQueryable, so Contains becomes an SQL subquery rather than an
                // in-memory id list.
                filtered = filtered.Where(r => storeIds.Contains(r.OwnerStoreId));
            }
            if (keywordOrderIds != null)
            {
                // Email is searched only for orders whose source is not 直客; for 直客 orders a
                // keyword hit must come from the number, tenant name, phones or an address match.
                filtered = filtered.Where(r => r.OrderNum.ToLower().Contains(keyword)
                    || r.TenantName.ToLower().Contains(keyword)
                    || r.TenantPhone.ToLower().Contains(keyword)
                    || r.TenantMobile.ToLower().Contains(keyword)
                    || (r.EN_Source != (int)Core.Enums.OrderMain.Source.直客 && r.Email.ToLower().Contains(keyword))
                    || keywordOrderIds.Contains(r.Id));
            }
            // The Id tie-breaker gives rows with the same CreateDatetime a fixed order, so a row
            // does not repeat or vanish between pages.
            var query = filtered.OrderByDescending(r => r.CreateDatetime).ThenByDescending(r => r.Id);

            // Logs the SQL EF Core generates for the filtered, sorted query before it runs.
            Velvevio.Debug.AppendLog(query.ToQueryString());
            // The total counts the whole filtered set before paging, so the page helper can report
            // the overall count.
            int total = query.Count();
            // Page numbers start at 1: with PageSize 20 and CurrentPage 3, Skip(20 * 2) drops 40
            // rows and Take returns rows 41 to 60.
            List<OrderMain> ltOrderMainAll = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();
            // Details for all orders on the page are fetched in one query by matching against the
            // page's order ids, not one query per order.
            List<OrderDetail> ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainAll.Select(o => o.Id).Contains(r.OrderId)).ToListAsync();
            // The full store list is loaded once and searched in memory for each order.
            List<StoreWithMarket> ltStoreAll = await _storeService.GetStoreWithMarketList();

            List<InquiryModel.ListItem> data = new List<InquiryModel.ListItem>();
            // An empty page skips the mapping and returns an empty data list with the real total.
            if (ltOrderMainAll != null && ltOrderMainAll.Count > 0)
            {
                foreach (var orderMainObj in ltOrderMainAll)
                {
                    InquiryModel.ListItem itemObj = new InquiryModel.ListItem();
                    (itemObj as InquiryModel.ListItem).Reflection(orderMainObj);
                    // Reflection copies only same-typed fields; the enum-typed ones are set here.
                    itemObj.EN_ShippingMethod = (Core.Enums.OrderMain.ShippingMethod)orderMainObj.EN_ShippingMethod;
                    itemObj.EN_Source = (Core.Enums.OrderMain.Source)orderMainObj.EN_Source;

                    // Only a positive OwnerStoreId is looked up; if no store matches,
                    // OwnerStoreName keeps the value Reflection gave it.
                    if (orderMainObj.OwnerStoreId > 0)
                    {
                        StoreWithMarket? storeObj = ltStoreAll.Where(o => o.StoreId == orderMainObj.OwnerStoreId).FirstOrDefault();
                        if (storeObj != null)
                        {
                            itemObj.OwnerStoreName = storeObj.ShortName;
                        }
                    }

                    // Details starts as an empty list, so an order with no matching detail rows
                    // returns an empty collection rather than null.
                    itemObj.Details = new List<InquiryModel.DetailItem>();
                    if (ltOrderDetailAll != null)
                    {
                        // Only details whose ParentProductId is -1 are shown, sorted by start
                        // date, then end date, then product name; each contributes just its cover
                        // image.
                        foreach (var detailObj in ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id && o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                        {
                            itemObj.Details.Add(new InquiryModel.DetailItem()
                            {
                                CoverImage = detailObj.CoverImage
                            });
                        }
                    }

                    data.Add(itemObj);
                }
            }

            // Returns the mapped page together with the total and the paging values from the
            // request.
            return ConvertHelper.GetPageList(data, total, postBody.CurrentPage, postBody.PageSize);
        }

        #endregion

        #region 列表(不含詢價)

        ///<summary>
        /// 列表(不含詢價)
        ///</summary>
        [AdminAuthorizeFilter(Code.訂單_訂單管理)]
        [HttpPost]
        public async Task<object> GetList([FromBody] GetList postBody)
        {
            // Marks the start of this request in the debug log.
            Velvevio.Debug.AppendLog("================= OrderController.GetList =================");

            // Any failure is logged with its full text and rethrown by a bare throw, which keeps
            // the original stack trace for the caller.
            try
            {
                IQueryable<long>? storeIds = _storeService.GetStoreIds(postBody.MarketId, postBody.StoreId);

                // Stays null unless a property number is given, so without one no property-number
                // filter is added.
                IQueryable<long>? propertyNoOrderIds = null;
                if (postBody.PropertyNo != null && postBody.PropertyNo.Trim().Length > 0)
                {
                    // These three queries are only composed here, not run: stock ids whose
                    // PropertyNo contains the trimmed text, then the detail ids linked to those
                    // stocks, then the orders owning those details. EF Core nests them as
                    // subqueries inside the final order query.
                    IQueryable<long> ltStockIds = _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.PropertyNo.Contains(postBody.PropertyNo.Trim())).Select(r => r.Id);
                    IQueryable<long> ltDetailIds = _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltStockIds.Contains(r.StockId)).Select(r => r.OrderDetailId);
                    propertyNoOrderIds = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltDetailIds.Contains(r.Id)).Select(r => r.OrderId);
                }

                // Same normalization as in the inquiry list: blank input gives an empty keyword,
                // otherwise the keyword is trimmed and lowercased.
                string keyword = "";
                if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
                {
                    keyword = postBody.Keyword.Trim().ToLower();
                }
                IQueryable<long>? keywordOrderIds = _orderService.GetAddressOrderIds(keyword);

                // A non-empty keyword matches an order on its own fields or on an address hit.
                IQueryable<OrderMain> filtered = _orderMainRepo.ReadOnly()
                    .Where(r => r.DeleteDatetime == null
                        && r.EN_Status != (int)Core.Enums.OrderMain.Status.詢問中
                        && (postBody.CreateDateS == null || r.CreateDatetime >= postBody.CreateDateS)
                        && (postBody.CreateDateE == null || r.CreateDatetime < ((DateTime)postBody.CreateDateE).AddDays(1))
                        && (postBody.Types == null || postBody.Types.Count == 0 || postBody.Types.Contains(r.EN_Type))
                        && (postBody.Sources == null || postBody.Sources.Count == 0 || postBody.Sources.Contains(r.EN_Source))
                        && (postBody.RentedFors == null || postBody.RentedFors.Count == 0 || postBody.RentedFors.Contains(r.EN_RentedFor))
                        && (postBody.Statuss == null || postBody.Statuss.Count == 0 || postBody.Statuss.Contains(r.EN_Status))
                        && (postBody.Payments == null || postBody.Payments.Count == 0 || postBody.Payments.Contains(r.EN_PaymentStatus))
                        && (postBody.Paymethods == null || postBody.Paymethods.Count == 0 || postBody.Paymethods.Contains(r.EN_PayMethod))
                    );
                // EF Core cannot compare a query with null inside the expression, so the store, keyword and
                // property number filters are added only when their id queries exist.
                if (storeIds != null)
                {
                    // Applied only when the store service returned an id query; null means every
                    // store.
                    filtered = filtered.Where(r => storeIds.Contains(r.OwnerStoreId));
                }
                if (keywordOrderIds != null)
                {
                    // Keyword matching matches GetInquiryList, including the rule that email
                    // counts only for orders whose source is not 直客.
                    filtered = filtered.Where(r => r.OrderNum.ToLower().Contains(keyword)
                        || r.TenantName.ToLower().Contains(keyword)
                        || r.TenantPhone.ToLower().Contains(keyword)
                        || r.TenantMobile.ToLower().Contains(keyword)
                        || (r.EN_Source != (int)Core.Enums.OrderMain.Source.直客 && r.Email.ToLower().Contains(keyword))
                        || keywordOrderIds.Contains(r.Id));
                }
                // Narrows to orders that own a detail linked to a stock with a matching property
                // number; this combines with the keyword and store filters by AND.
                if (propertyNoOrderIds != null)
                {
                    filtered = filtered.Where(r => propertyNoOrderIds.Contains(r.Id));
                }
                // Newest first, with Id as tie-breaker so paging is stable.
                var query = filtered.OrderByDescending(r => r.CreateDatetime).ThenByDescending(r => r.Id);

                Velvevio.Debug.AppendLog(query.ToQueryString());
                // Counted over the full filtered set, before Skip and Take.
                int total = query.Count();
                // With PageSize 10 and CurrentPage 2, Skip(10) and Take(10) return rows 11 to 20.
                List<OrderMain> ltOrderMainAll = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();
                // One query loads the details for every order on the page.
                List<OrderDetail> ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderMainAll.Select(o => o.Id).Contains(r.OrderId)).ToListAsync();
                List<StoreWithMarket> ltStoreAll = await _storeService.GetStoreWithMarketList();
                // Receipts and contracts are requested only for the page's order ids and may come
                // back null, which the mapping below allows for.
                List<OrderReceipt>? ltOrderReceiptAll = await _orderService.GetOrderReceipts(ltOrderMainAll.Select(o => o.Id).ToList());
                List<OrderContract>? ltOrderContractAll = await _orderService.GetOrderContracts(ltOrderMainAll.Select(o => o.Id).ToList());

                List<OutputModel.ListItem> data = new List<OutputModel.ListItem>();
                foreach (var orderMainObj in ltOrderMainAll)
                {
                    OutputModel.ListItem itemObj = new OutputModel.ListItem();
                    (itemObj as OutputModel.ListItem).Reflection(orderMainObj);
                    // Reflection copies only same-typed fields; the enum-typed ones are set here.
                    itemObj.EN_Type = (Core.Enums.OrderMain.Type)orderMainObj.EN_Type;
                    itemObj.EN_ShippingMethod = (Core.Enums.OrderMain.ShippingMethod)orderMainObj.EN_ShippingMethod;
                    itemObj.EN_Status = (Core.Enums.OrderMain.Status)orderMainObj.EN_Status;
                    itemObj.EN_RentedFor = (Core.Enums.OrderMain.RentedFor)orderMainObj.EN_RentedFor;
                    itemObj.EN_PayMethod = (Core.Enums.OrderMain.PayMethod)orderMainObj.EN_PayMethod;
                    itemObj.EN_PaymentStatus = (Core.Enums.OrderMain.PaymentStatus)orderMainObj.EN_PaymentStatus;
                    itemObj.EN_Source = (Core.Enums.OrderMain.Source)orderMainObj.EN_Source;

                    // Store names are resolved only for positive owner ids found in the preloaded
                    // store list.
                    if (orderMainObj.OwnerStoreId > 0)
                    {
                        StoreWithMarket? storeObj = ltStoreAll.Where(o => o.StoreId == orderMainObj.OwnerStoreId).FirstOrDefault();
                        if (storeObj != null)
                        {
                            itemObj.OwnerStoreName = storeObj.ShortName;
                        }
                    }

                    itemObj.Details = new List<OutputModel.DetailItem>();
                    // Only details with ParentProductId -1 are listed, ordered by start date, end
                    // date and product name, each with its cover image and quantity.
                    foreach (var detailObj in ltOrderDetailAll.Where(o => o.OrderId == orderMainObj.Id && o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                    {
                        itemObj.Details.Add(new OutputModel.DetailItem()
                        {
                            CoverImage = detailObj.CoverImage,
                            Qty = detailObj.Qty
                        });
                    }

                    // Receipts defaults to an empty list, so an order with no receipts, or a null
                    // receipt list, still returns an empty array.
                    itemObj.Receipts = new List<string>();
                    if (ltOrderReceiptAll != null && ltOrderReceiptAll.Where(o => o.OrderId == orderMainObj.Id).Count() > 0)
                    {
                        // Collects the image paths of this order's receipts in the order the
                        // service returned them.
                        itemObj.Receipts = ltOrderReceiptAll.Where(o => o.OrderId == orderMainObj.Id).Select(o => o.ImgSrc).ToList();
                    }

                    // Contracts follow the same pattern: an empty default, replaced by the image
                    // paths when this order has any.
                    itemObj.Contracts = new List<string>();
                    if (ltOrderContractAll != null && ltOrderContractAll.Where(o => o.OrderId == orderMainObj.Id).Count() > 0)
                    {
                        itemObj.Contracts = ltOrderContractAll.Where(o => o.OrderId == orderMainObj.Id).Select(o => o.ImgSrc).ToList();
                    }

                    data.Add(itemObj);
                }

                // The page is wrapped with the pre-paging total and the request's page number and
                // size.
                return ConvertHelper.GetPageList(data, total, postBody.CurrentPage, postBody.PageSize);
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the inner exceptions and stack trace,
                // before rethrowing.
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }
        #endregion
    }
}
