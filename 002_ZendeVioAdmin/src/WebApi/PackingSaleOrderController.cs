/*
 * Admin web API for sale-type shipping orders: it creates, edits and soft-deletes a SaleOrderMain
 * together with its two address rows, one sale-type PackingMain, per-product SaleOrderDetail and
 * PackingDetail rows, and SaleOrderDetailStock links to individual stock units. Create and Update
 * open an async-flowing TransactionScope, write the main rows, then pass the requested details to
 * HandleDetailAndStocks. That method compares the request with the stored rows, reserving newly
 * listed units and writing stock logs that return dropped units to 可租用. Edits and deletes are
 * allowed only while the packing status is 待出貨 or 出貨準備中, and ConfirmQC and RestoreQC move a
 * packing between those two states. The remaining endpoints are reads: they forward product and
 * stock queries to services, page through home-delivery orders with their addresses, and map a
 * packing main with its creator and modifier names.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.PackingSaleOrder;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Packing;
using static ZendeVio.Core.Enums.Sequence;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.StockService.Output;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using Stock = ZendeVio.Core.Entities.Stock;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// The authorization filter is applied to the class, so it covers every action below with the
    /// order shipping-management code; `_admin`, used for every audit id here, is not declared in
    /// this class and comes from BaseApiController.
    /// </summary>
    [AdminAuthorizeFilter(ZendeVio.Core.Enums.Auth.Code.訂單_出貨管理)]
    public class PackingSaleOrderController : BaseApiController
    {
        private readonly IAdminService _adminService;
        /// <summary>
        /// Regular-order repositories; in this controller they are read only by GetOrderAddress,
        /// never written.
        /// </summary>
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        /// <summary>
        /// Sale-order repositories written by Create, Update, Delete and HandleDetailAndStocks;
        /// every query on them filters out rows whose DeleteDatetime is set.
        /// </summary>
        private readonly IRepository<SaleOrderMain> _saleOrderMainRepo;
        private readonly IRepository<SaleOrderDetail> _saleOrderDetailRepo;
        private readonly IRepository<SaleOrderDetailStock> _saleOrderDetailStockRepo;
        private readonly IRepository<SaleOrderAddress> _saleOrderAddressRepo;
        /// <summary>
        /// Packing repositories; a sale order is paired with one PackingMain of type 銷售, looked up
        /// through _packingService.GetOneByOrderId.
        /// </summary>
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;
        private readonly IRepository<Stock> _stockRepo;
        /// <summary>
        /// Used only to load product snapshots (name, code, cover image) when detail rows are
        /// created.
        /// </summary>
        private readonly IRepository<ProductMain> _productRepo;
        private readonly IProductService _productService;
        private readonly IStockService _stockService;
        private readonly ISequenceService _sequenceService;
        private readonly ISaleOrderService _orderService;
        /// <summary>
        /// Supplies GetOneByOrderId, which Update, Delete, ConfirmQC, RestoreQC and
        /// GetPackingByOrderId use to find the sale-type packing of an order.
        /// </summary>
        private readonly IPackingService _packingService;
        /// <summary>
        /// Records failures from the write paths; each record uses the source string
        /// "PackingSaleOrderController.&lt;action&gt;".
        /// </summary>
        private readonly IExceptionLogService _exceptionLogService;

        /// <summary>
        /// All dependencies come from dependency injection and are stored unchanged.
        /// </summary>
        public PackingSaleOrderController(
            IAdminService adminService,
            IRepository<OrderMain> orderMainRepo,
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<SaleOrderMain> saleOrderMainRepo,
            IRepository<SaleOrderDetail> saleOrderDetailRepo,
            IRepository<SaleOrderDetailStock> saleOrderDetailStockRepo,
            IRepository<SaleOrderAddress> saleOrderAddressRepo,
            IRepository<PackingMain> packingMainRepo,
            IRepository<PackingDetail> packingDetailRepo,
            IRepository<Stock> stockRepo,
            IRepository<ProductMain> productRepo,
            IProductService productService,
            IStockService stockService,
            ISequenceService sequenceService,
            ISaleOrderService orderService,
            IPackingService packingService,
            IExceptionLogService exceptionLogService
        )
        {
            _adminService = adminService;

            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;

            _saleOrderMainRepo = saleOrderMainRepo;
            _saleOrderDetailRepo = saleOrderDetailRepo;
            _saleOrderDetailStockRepo = saleOrderDetailStockRepo;
            _saleOrderAddressRepo = saleOrderAddressRepo;

            _packingMainRepo = packingMainRepo;
            _packingDetailRepo = packingDetailRepo;

            _stockRepo = stockRepo;

            _productRepo = productRepo;

            _productService = productService;
            _stockService = stockService;
            _sequenceService = sequenceService;
            _orderService = orderService;
            _packingService = packingService;
            _exceptionLogService = exceptionLogService;
        }

        /// <summary>
        /// 銷售出貨單-取得指定Id SaleOrderMain
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        /// <exception cref="CustomException"></exception>
        private async Task<SaleOrderMain> GetSaleOrderMain(long orderId, bool isReadOnly)
        {
            // Every caller in this controller passes isReadOnly: false, so the service path below
            // is not reached from the shown actions.
            if (isReadOnly)
            {
                // Lookup and any not-found handling are left to
                // ISaleOrderService.CheckAndGetSaleOrderMain.
                return await _orderService.CheckAndGetSaleOrderMain(orderId);
            }
            else
            {
                // The writable path reads through the repository and skips soft-deleted orders, so
                // an order marked deleted is reported as not found.
                SaleOrderMain? obj = await _saleOrderMainRepo.FirstOrDefaultAsync(r =>
                    r.Id == orderId && r.DeleteDatetime == null
                );
                if (obj == null)
                {
                    // Throwing here means this branch never returns null, so the callers' `mainObj
                    // != null` checks always pass on this path.
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                return obj;
            }
        }

        /// <summary>
        /// 銷售出貨單-取得輔具 & 庫存
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetProductListWithStock([FromBody] ZendeVio.Core.Models.Product.Query postBody)
        {
            // Pass-through; filtering and paging are decided by IProductService from the posted
            // query.
            return await _productService.GetProductListWithStock(postBody);
        }

        /// <summary>
        /// 銷售出貨單-取得單一輔具
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetProduct([FromQuery] long id)
        {
            // The service call handles the missing-product case; the entity is then mapped onto
            // the Product.Item model, so the entity type itself is not returned.
            ProductMain prod = await _productService.CheckAndGetProductMain(id);
            return ConvertHelper.Reflection<ProductMain, ZendeVio.Core.Models.Product.Item>(prod);
        }

        /// <summary>
        /// 銷售出貨單-取得實體庫存
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetAvailableStockList([FromQuery] long productId, [FromQuery] long? attrId)
        {
            // attrId is optional and is passed through as null when the query string omits it.
            return await _stockService.GetAvailableStockList(productId, attrId);
        }

        /// <summary>
        /// 銷售出貨單-新增訂單
        /// </summary>
        [HttpPost]
        public async Task<object> Create([FromBody] Main.CreateObj postBody)
        {
            // Validation runs before the try block, so a missing delivery zip code reaches the
            // client as InvalidParameter instead of the generic Exception status the catch below
            // produces.
            if (postBody.Delivery.ZipCode == null || postBody.Delivery.ZipCode.Length == 0)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
            }
            // The invoice zip code is required only when the bill type equals 100; any other bill
            // type may leave it empty.
            if (postBody.Invoice.EN_BillType == 100)
            {
                if (postBody.Invoice.ZipCode == null || postBody.Invoice.ZipCode.Length == 0)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.InvalidParameter);
                }
            }

            // Declared outside the scope so the saved entity can be returned after the transaction
            // has completed and been disposed.
            SaleOrderMain orderMainObj;
            // Every exception thrown inside this try, including EmptyStock and NotExistProduct
            // from HandleDetailAndStocks, is caught below and turned into the generic Exception
            // status.
            try
            {
                // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below; if
                // Complete is not reached, disposing the scope rolls back everything written
                // inside it.
                using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    /** 寫入訂單 begin **/
                    SaleOrderMain data = new SaleOrderMain();
                    // The shared fields are mapped from the request first; the invoice fields sit
                    // in the nested Invoice object, so they are assigned one by one afterwards.
                    ConvertHelper.Reflection<SaleOrderMain, Main.CreateObj>(data, postBody);
                    data.EN_InvoiceType = postBody.Invoice.EN_InvoiceType;
                    data.InvoiceTaxNo = postBody.Invoice.InvoiceTaxNo;
                    data.InvoiceTitle = postBody.Invoice.InvoiceTitle;
                    data.EN_BillType = postBody.Invoice.EN_BillType;
                    data.MobileBarcode = postBody.Invoice.MobileBarcode;

                    // The Id of the returned entity keys everything created next: addresses,
                    // packing main, details and stock links.
                    orderMainObj = await _saleOrderMainRepo.AddAsync(data, _admin.Id);
                    /** 寫入訂單 end **/

                    /** 寫入地址 begin **/
                    List<SaleOrderAddress> ltOrderAddress = SetupOrderAddress(orderMainObj.Id, postBody.Delivery, postBody.Invoice);
                    // Exactly two rows are saved, a delivery (出貨) address and an invoice (發票)
                    // address, both built by SetupOrderAddress.
                    await _saleOrderAddressRepo.AddRangeAsync(ltOrderAddress, _admin.Id);
                    /** 寫入地址 end **/

                    // 出貨編號
                    string packingNum = await _sequenceService.GetNum(ZendeVio.Core.Enums.Sequence.Type.Packing, _admin.Id);
                    // The packing number comes from the Packing sequence; the new packing starts
                    // as type 銷售 in status 待出貨, takes ShippingDate as its ScheduleDate and copies
                    // the order's Memo.
                    PackingMain packingMain = new PackingMain
                    {
                        EN_Type = (short)ZendeVio.Core.Enums.Packing.Type.銷售,
                        OrderMainId = orderMainObj.Id,
                        PackingNum = packingNum,
                        ScheduleDate = postBody.ShippingDate,
                        EN_Status = (short)ZendeVio.Core.Enums.Packing.Status.待出貨,
                        Memo = orderMainObj.Memo
                    };
                    // Saved before the details so that its Id is available for the PackingDetail
                    // rows created in HandleDetailAndStocks.
                    packingMain = await _packingMainRepo.AddAsync(packingMain, _admin.Id);

                    /** 檢查 begin **/
                    List<AvailableItem> ltStockAll = await _stockService.GetAvailableStockList(
                        postBody.Details.Select(o => o.ProductId).ToList()
                    );
                    // A coarse check: it fails only when none of the requested products has any
                    // available stock at all. Per-unit checks happen later in
                    // HandleDetailAndStocks.
                    if (ltStockAll == null || ltStockAll.Count == 0)
                    {
                        // This log row carries only the source, with no message; the EmptyStock
                        // thrown next is caught below and logged a second time with its full text.
                        await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                        {
                            Source = "PackingSaleOrderController.Create"
                        }, _admin.Id);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                    }
                    /** 檢查 end **/

                    await HandleDetailAndStocks(orderMainObj, packingMain, postBody.Details);

                    // Must stay the last statement in the scope; any exception before it leaves
                    // the whole order uncommitted.
                    tran.Complete();
                }
            }
            catch (Exception ex)
            {
                // The exception is written to the debug log and to the exception log before it is
                // replaced; the scope is already disposed here, so this record is not part of the
                // rolled-back work.
                Velvevio.Debug.AppendLog(ex.ToString(), true);
                
                await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                {
                    Source = "PackingSaleOrderController.Create",
                    ErrMsg = ex.ToString()
                }, _admin.Id);

                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }

            // The response body is the saved SaleOrderMain entity.
            return orderMainObj;
        }

        /// <summary>
        /// 銷售出貨單-寫入銷售明細與庫存
        /// </summary>
        /// <param name="mainObj"></param>
        /// <param name="ltInputDetails"></param>
        /// <returns></returns>
        private async Task HandleDetailAndStocks(
            SaleOrderMain mainObj,
            PackingMain packingMain,
            List<ZendeVio.Admin.Models.PackingSaleOrder.Detail.CreateObj> ltInputDetails
        )
        {
            // Reconciles the requested details with what is stored for the order. Detail rows are
            // matched on (ProductId, SeatWidthAttrId), packing details on OrderDetailId, and stock
            // links on (OrderDetailId, StockId). Unmatched input is added, unmatched stored rows
            // are soft-deleted, and units are reserved or released through stock logs. When called
            // from Create the stored lists are empty, so every input line becomes an insert. A
            // null or empty input list removes every detail, link and packing detail of the order.
            Velvevio.Debug.AppendLog("===== PackingSaleOrderController.HandleDetailAndStocks =====", true);
            // The stored state is loaded once, before any change, and these lists are not
            // refreshed after the inserts below.
            List<SaleOrderDetail> ltDetails = await _saleOrderDetailRepo.Where(
                r => r.OrderId == mainObj.Id && r.DeleteDatetime == null
            ).ToListAsync();
            // Links are found through the ids of the details just loaded, so links belonging to
            // soft-deleted details are ignored.
            List<SaleOrderDetailStock> ltDetailStocks = await _saleOrderDetailStockRepo.Where(
                r => r.DeleteDatetime == null && ltDetails.Select(o => o.Id).Contains(r.OrderDetailId)
            ).ToListAsync();
            List<PackingDetail> ltPackingDetails = await _packingDetailRepo.Where(
                r => r.PackingId == packingMain.Id && r.DeleteDatetime == null
            ).ToListAsync();

            // The else branch further down handles a null or empty request, which clears all
            // lines.
            if (ltInputDetails != null && ltInputDetails.Count > 0)
            {
                /** 檢查 begin **/
                List<ProductMain> ltProductAll = await _productRepo.Where(
                    r => ltInputDetails.Select(o => o.ProductId).Contains(r.Id)
                ).ToListAsync();
                // Available units for every requested product; it is consulted only for units that
                // are not yet linked to this order.
                List<AvailableItem> ltStockAll = await _stockService.GetAvailableStockList(
                    ltInputDetails.Select(o => o.ProductId).ToList()
                );
                /** 檢查 end **/

                /** 修改項目 begin **/
                List<SaleOrderDetail> ltModifyDetails = new List<SaleOrderDetail>();
                // Updates, deletions, new links and stock logs are collected in these lists and
                // written after both passes. New detail and packing-detail rows, however, are
                // inserted at once, because their Ids are needed by child rows in the same pass.
                List<PackingDetail> ltModifyPackingDetails = new List<PackingDetail>();
                List<SaleOrderDetailStock> ltCreateDetailStocks = new List<SaleOrderDetailStock>();
                List<Core.Models.StockService.Input.Create> ltCreateSstockLogs = new List<Core.Models.StockService.Input.Create>();

                foreach (ZendeVio.Admin.Models.PackingSaleOrder.Detail.CreateObj detail in ltInputDetails)
                {
                    ProductMain? productObj = ltProductAll.FirstOrDefault(
                        o => o.Id == detail.ProductId
                    );
                    // The product must exist even when its Stocks list is empty.
                    if (productObj == null)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                    }

                    // An entry with an empty Stocks list creates or updates nothing in this pass;
                    // in the second pass its stored detail still matches, so it is kept, but all
                    // of its stored stock links are released.
                    if (detail.Stocks != null && detail.Stocks.Count > 0)
                    {
                        // The same product with a different SeatWidthAttrId is a separate detail
                        // line.
                        SaleOrderDetail? detailObj = ltDetails.FirstOrDefault(
                            o => o.ProductId == detail.ProductId && o.SeatWidthAttrId == detail.SeatWidthAttrId
                        );
                        if (detailObj == null)
                        {
                            // Qty is the number of units listed; for example, three StockIds give
                            // Qty 3. Name, code and cover image are copied from the product as it
                            // is stored at this point.
                            detailObj = new SaleOrderDetail
                            {
                                OrderId = mainObj.Id,
                                ProductId = detail.ProductId,
                                SeatWidthAttrId = detail.SeatWidthAttrId,
                                ProductName = productObj.Name,
                                ProductCode = productObj.ProductCode,
                                CoverImage = productObj.CoverImage,
                                UnitPrice = detail.UnitPrice,
                                Qty = detail.Stocks.Count
                            };
                            // Inserted immediately so that detailObj.Id can key the packing detail
                            // and stock links below.
                            detailObj = await _saleOrderDetailRepo.AddAsync(detailObj, _admin.Id);
                        }
                        else
                        {
                            // For an existing line only UnitPrice and Qty change, and the write is
                            // deferred to UpdateRangeAsync after the loops.
                            detailObj.UnitPrice = detail.UnitPrice;
                            detailObj.Qty = detail.Stocks.Count;
                            ltModifyDetails.Add(detailObj);
                        }

                        // At most one packing detail per order detail is expected; the first one
                        // found is reused.
                        PackingDetail? packingDetailObj = ltPackingDetails.FirstOrDefault(
                            o => o.OrderDetailId == detailObj.Id
                        );
                        if (packingDetailObj == null)
                        {
                            // New packing detail rows get ParentProductId -1 and copy the Qty of
                            // their order detail.
                            packingDetailObj = new PackingDetail
                            {
                                PackingId = packingMain.Id,
                                OrderDetailId = detailObj.Id,
                                ParentProductId = -1,
                                ProductId = detailObj.ProductId,
                                Qty = detailObj.Qty,
                            };
                            packingDetailObj = await _packingDetailRepo.AddAsync(packingDetailObj, _admin.Id);
                        }
                        else
                        {
                            // Keeps the packing quantity equal to the order-line quantity on
                            // edits.
                            packingDetailObj.Qty = detailObj.Qty;
                            ltModifyPackingDetails.Add(packingDetailObj);
                        }

                        // Each listed unit is either already linked to this detail (and left
                        // untouched) or new (and validated, then reserved).
                        foreach (ZendeVio.Admin.Models.PackingSaleOrder.DetailStock.CreateObj stockItem in detail.Stocks)
                        {
                            SaleOrderDetailStock? stock = ltDetailStocks.FirstOrDefault(
                                o => o.OrderDetailId == detailObj.Id && o.StockId == stockItem.StockId
                            );
                            // Units that are already linked are skipped, so resending an unchanged
                            // list writes no stock logs and no new links.
                            if (stock == null)
                            {
                                AvailableItem? stockObj = ltStockAll.Where(o => o.StockId == stockItem.StockId).FirstOrDefault();
                                // A new unit must appear in the available list for the requested
                                // products; otherwise the error is logged with the order id,
                                // product code and StockId, and the call fails with EmptyStock.
                                if (stockObj == null)
                                {
                                    await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                                    {
                                        Source = "PackingSaleOrderController.Create",
                                        ErrMsg = "建立銷售出貨單(main = " + mainObj.Id + "), " + productObj.ProductCode + " 無可出貨產編(stockItem.StockId = " + stockItem.StockId + ")"
                                    }, _admin.Id);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                                }
                                else if (stockObj.PropertyNo != stockItem.PropertyNo)
                                {
                                    // The PropertyNo the client sent must equal the one stored for
                                    // that StockId; a mismatch is logged with both values and
                                    // rejected with EmptyStock.
                                    await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                                    {
                                        Source = "PackingSaleOrderController.Create",
                                        ErrMsg = "建立銷售出貨單(main = " + mainObj.Id + "), " + productObj.ProductCode + " 無可出貨產編(stockItem.PropertyNo = " + stockItem.PropertyNo + ", stockObj.PropertyNo = " + stockObj.PropertyNo + ")"
                                    }, _admin.Id);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                                }

                                // The link is only queued here; it is saved after both passes with
                                // AddRangeAsync.
                                ltCreateDetailStocks.Add(new SaleOrderDetailStock
                                {
                                    OrderDetailId = detailObj.Id,
                                    StockId = stockItem.StockId,
                                });
                                // Reserves the unit as 已被預約 with both ids negated; for example,
                                // order 57 with detail 301 is logged as OrderMainId -57 and
                                // OrderDetailId -301.
                                ltCreateSstockLogs.Add(new Core.Models.StockService.Input.Create
                                {
                                    StockId = stockItem.StockId,
                                    Status = (short)ZendeVio.Core.Enums.Stock.Status.已被預約,
                                    Memo = "建立銷售出貨單-加入輔具",
                                    OrderMainId = (-1) * mainObj.Id,
                                    OrderDetailId = (-1) * detailObj.Id,
                                });
                            }
                        }
                    }
                }

                // The second pass walks the stored details to find lines and units that the
                // request dropped.
                List<SaleOrderDetail> ltDeleteDetails = new List<SaleOrderDetail>();
                List<PackingDetail> ltDeletePackingDetails = new List<PackingDetail>();
                List<SaleOrderDetailStock> ltDeleteDetailStocks = new List<SaleOrderDetailStock>();
                foreach (SaleOrderDetail detailItem in ltDetails)
                {
                    // Uses the same (ProductId, SeatWidthAttrId) key as the first pass, so a line
                    // counts as kept exactly when the first pass matched it.
                    ZendeVio.Admin.Models.PackingSaleOrder.Detail.CreateObj? detail = ltInputDetails.FirstOrDefault(
                        o => o.ProductId == detailItem.ProductId && o.SeatWidthAttrId == detailItem.SeatWidthAttrId
                    );
                    List<SaleOrderDetailStock> itemStocks = ltDetailStocks.Where(
                        o => o.OrderDetailId == detailItem.Id
                    ).ToList();

                    // The whole line was dropped: the detail, its packing detail and every linked
                    // unit are queued for soft delete, and each unit is logged back to 可租用 with
                    // its order ids cleared.
                    if (detail == null)
                    {
                        // 刪訂單-無單需刪除
                        ltDeleteDetails.Add(detailItem);

                        PackingDetail? packingDetailObj = ltPackingDetails.FirstOrDefault(
                            o => o.OrderDetailId == detailItem.Id
                        );
                        if (packingDetailObj != null)
                        {
                            ltDeletePackingDetails.Add(packingDetailObj);
                        }

                        if (itemStocks != null && itemStocks.Count > 0)
                        {
                            ltDeleteDetailStocks.AddRange(itemStocks);

                            ltCreateSstockLogs.AddRange(itemStocks.Select(
                                stock => new Core.Models.StockService.Input.Create
                                {
                                    StockId = stock.StockId,
                                    Status = (short)ZendeVio.Core.Enums.Stock.Status.可租用,
                                    Memo = "銷售出貨單編輯-刪除品項",
                                    OrderMainId = null,
                                    OrderDetailId = null,
                                }
                            ).ToList());
                        }
                    }
                    else
                    {
                        // The line is kept, so only units missing from the request are released.
                        // For example, stored units 11 and 12 with input 12 and 13: 11 is released
                        // here, 12 is untouched and 13 was reserved in the first pass.
                        foreach (SaleOrderDetailStock stock in itemStocks)
                        {
                            ZendeVio.Admin.Models.PackingSaleOrder.DetailStock.CreateObj? dic = detail.Stocks.FirstOrDefault(
                                o => o.StockId == stock.StockId
                            );
                            if (dic == null)
                            {
                                // 刪除Stock
                                ltDeleteDetailStocks.Add(stock);
                                ltCreateSstockLogs.Add(new Core.Models.StockService.Input.Create
                                {
                                    StockId = stock.StockId,
                                    Status = (short)ZendeVio.Core.Enums.Stock.Status.可租用,
                                    Memo = "銷售出貨單編輯-刪除品項",
                                    OrderMainId = null,
                                    OrderDetailId = null,
                                });
                            }
                        }
                    }
                }

                // Stock logs are written first, then links, then packing details, then order
                // details; all of it runs inside the caller's transaction scope together with the
                // immediate inserts above.
                if (ltCreateSstockLogs != null && ltCreateSstockLogs.Count > 0)
                {
                    await _stockService.CreateLog(ltCreateSstockLogs, _admin.Id);
                }

                if (ltCreateDetailStocks != null && ltCreateDetailStocks.Count > 0)
                {
                    await _saleOrderDetailStockRepo.AddRangeAsync(ltCreateDetailStocks, _admin.Id);
                }
                if (ltDeleteDetailStocks != null && ltDeleteDetailStocks.Count > 0)
                {
                    await _saleOrderDetailStockRepo.MarkDeleteRangeAsync(ltDeleteDetailStocks, _admin.Id);
                }

                if (ltModifyPackingDetails != null && ltModifyPackingDetails.Count > 0)
                {
                    await _packingDetailRepo.UpdateRangeAsync(ltModifyPackingDetails, _admin.Id);
                }
                if (ltDeletePackingDetails != null && ltDeletePackingDetails.Count > 0)
                {
                    await _packingDetailRepo.MarkDeleteRangeAsync(ltDeletePackingDetails, _admin.Id);
                }

                // 正式寫入 DB
                if (ltModifyDetails != null && ltModifyDetails.Count > 0)
                {
                    await _saleOrderDetailRepo.UpdateRangeAsync(ltModifyDetails, _admin.Id);
                }
                if (ltDeleteDetails != null && ltDeleteDetails.Count > 0)
                {
                    await _saleOrderDetailRepo.MarkDeleteRangeAsync(ltDeleteDetails, _admin.Id);
                }
            }
            else
            {
                // Empty request: every linked unit is logged back to 可租用 and every link, packing
                // detail and detail is soft-deleted, while the order main and packing main stay.
                if (ltDetailStocks.Count > 0)
                {
                    List<Core.Models.StockService.Input.Create> ltStockLogs = ltDetailStocks.Select(
                        o => new Core.Models.StockService.Input.Create
                        {
                            StockId = o.StockId,
                            Status = (short)ZendeVio.Core.Enums.Stock.Status.可租用,
                            Memo = "銷售出貨單編輯-刪除品項",
                            OrderMainId = null,
                            OrderDetailId = null,
                        }
                    ).ToList();
                    await _stockService.CreateLog(ltStockLogs, _admin.Id);

                    await _saleOrderDetailStockRepo.MarkDeleteRangeAsync(ltDetailStocks, _admin.Id);
                }

                if (ltPackingDetails != null && ltPackingDetails.Count > 0)
                {
                    await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
                }
                if (ltDetails != null && ltDetails.Count > 0)
                {
                    await _saleOrderDetailRepo.MarkDeleteRangeAsync(ltDetails, _admin.Id);
                }
            }
            
            // Closing marker that pairs with the opening debug line of this method.
            Velvevio.Debug.AppendLog("------ PackingSaleOrderController.HandleDetailAndStocks -----", true);
        }

        /// <summary>
        /// 銷售出貨單-取得訂單地址
        /// </summary>
        private List<SaleOrderAddress> SetupOrderAddress(long orderId, Core.Models.Order.DeliveryObj deliveryObj, Core.Models.Order.InvoiceObj invoiceObj)
        {
            // Builds two unsaved rows, the delivery (出貨) address first and the invoice (發票)
            // address second; the invoice row has no Phone value. Callers save them with
            // AddRangeAsync.
            return new List<SaleOrderAddress>() {
                new SaleOrderAddress {
                    OrderId = orderId,
                    EN_Type = (short)ZendeVio.Core.Enums.OrderAddress.Type.出貨,
                    Receiver = deliveryObj.Receiver,
                    Mobile = deliveryObj.Mobile,
                    Phone = deliveryObj.Phone,
                    ZipCode = deliveryObj.ZipCode,
                    County = deliveryObj.County,
                    City = deliveryObj.City,
                    Address = deliveryObj.Address
                },
                new SaleOrderAddress {
                    OrderId = orderId,
                    EN_Type = (short)ZendeVio.Core.Enums.OrderAddress.Type.發票,
                    Receiver = invoiceObj.Receiver,
                    Mobile = invoiceObj.Mobile,
                    ZipCode = invoiceObj.ZipCode,
                    County = invoiceObj.County,
                    City = invoiceObj.City,
                    Address = invoiceObj.Address
                }
            };
        }

        /// <summary>
        /// 銷售出貨單-主檔編輯
        /// </summary>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Main.UpdateObj patchBody)
        {

            // Every exception inside this try, including NotFound from GetSaleOrderMain and
            // Shipment_PackingError below, reaches the client as the generic Exception status
            // after it is logged.
            try
            {
                SaleOrderMain? mainObj = await GetSaleOrderMain(patchBody.Id, isReadOnly: false);
                // GetSaleOrderMain throws instead of returning null on this path, so this check
                // always passes.
                if (mainObj != null)
                {
                    PackingMain? packingMain = await _packingService.GetOneByOrderId(mainObj.Id, Core.Enums.Packing.Type.銷售);
                    // When the order has no sale-type packing, nothing is changed and the action
                    // still returns Ok.
                    if (packingMain != null)
                    {
                        // Edits are allowed only before shipping, that is in status 待出貨 or 出貨準備中.
                        if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨
                            && packingMain.EN_Status != (short)Core.Enums.Packing.Status.出貨準備中)
                        {
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                        }

                        // The status check runs before the scope opens, so a rejected edit starts
                        // no transaction.
                        using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                        {
                            /** 編輯訂單 begin **/
                            ConvertHelper.Reflection<SaleOrderMain, ZendeVio.Admin.Models.PackingSaleOrder.Main.UpdateObj>(mainObj, patchBody);
                            // As in Create, the shared fields are mapped first and the nested
                            // invoice fields are then assigned one by one.
                            mainObj.EN_InvoiceType = patchBody.Invoice.EN_InvoiceType;
                            mainObj.InvoiceTaxNo = patchBody.Invoice.InvoiceTaxNo;
                            mainObj.InvoiceTitle = patchBody.Invoice.InvoiceTitle;
                            mainObj.EN_BillType = patchBody.Invoice.EN_BillType;
                            mainObj.MobileBarcode = patchBody.Invoice.MobileBarcode;

                            // mainObj is replaced with the returned entity, whose ShippingDate and
                            // Memo feed the packing update below.
                            mainObj = await _saleOrderMainRepo.UpdateAsync(mainObj, _admin.Id);
                            /** 編輯訂單 end **/

                            /** 編輯地址 begin **/
                            Velvevio.Debug.AppendLog("=== SaleOrderAddress, 先刪再重新加入 ===", true);
                            // Addresses are replaced, not edited: every current row is
                            // soft-deleted and a new pair is inserted, so address Ids change on
                            // each edit.
                            List<SaleOrderAddress> ltOrderAddress = await _saleOrderAddressRepo.Where(
                                r => r.OrderId == mainObj.Id && r.DeleteDatetime == null
                            ).ToListAsync();
                            await _saleOrderAddressRepo.MarkDeleteRangeAsync(ltOrderAddress, _admin.Id);

                            List<SaleOrderAddress> ltNewOrderAddress = SetupOrderAddress(mainObj.Id, patchBody.Delivery, patchBody.Invoice);
                            await _saleOrderAddressRepo.AddRangeAsync(ltNewOrderAddress, _admin.Id);
                            /** 編輯地址 end **/

                            packingMain.ScheduleDate = mainObj.ShippingDate;
                            // The packing's ScheduleDate and Memo follow the order values just
                            // saved.
                            packingMain.Memo = mainObj.Memo;
                            await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);

                            // Details are reconciled last, against the updated order and packing.
                            await HandleDetailAndStocks(mainObj, packingMain, patchBody.Details);

                            tran.Complete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);

                await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                {
                    Source = "PackingSaleOrderController.Update",
                    ErrMsg = ex.ToString()
                }, _admin.Id);

                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }

            // Ok is also returned when no packing main exists, even though nothing was written in
            // that case.
            return Ok();
        }

        /// <summary>
        /// 銷售出貨單-刪除訂單-軟刪除
        /// </summary>
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {

            // Same gating and error handling as Update: only 待出貨 or 出貨準備中 packings can be deleted,
            // and every failure leaves as the generic Exception status.
            try
            {
                SaleOrderMain? mainObj = await GetSaleOrderMain(id, isReadOnly: false);
                if (mainObj != null)
                {
                    PackingMain? packingMain = await _packingService.GetOneByOrderId(mainObj.Id, Core.Enums.Packing.Type.銷售);
                    if (packingMain != null)
                    {
                        if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨
                            && packingMain.EN_Status != (short)Core.Enums.Packing.Status.出貨準備中)
                        {
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                        }

                        using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // Deletion is soft throughout: rows get a DeleteDatetime instead of
                            // being removed.
                            List<SaleOrderDetail> ltDetails = await _saleOrderDetailRepo.Where(
                                r => r.OrderId == mainObj.Id && r.DeleteDatetime == null
                            ).ToListAsync();

                            /** 固定件一併更新 inactive & stock log begin **/
                            List<SaleOrderDetailStock> ltDetailStocks = await _saleOrderDetailStockRepo.Where(
                                r => r.DeleteDatetime == null && ltDetails.Select(o => o.Id).Contains(r.OrderDetailId)
                            ).ToListAsync();
                            // Each linked unit is logged back to 可租用 before its link is marked
                            // deleted, so reserved units become available again.
                            if (ltDetailStocks.Count > 0)
                            {
                                List<Core.Models.StockService.Input.Create> ltStockLogs = ltDetailStocks.Select(
                                    o => new Core.Models.StockService.Input.Create
                                    {
                                        StockId = o.StockId,
                                        Status = (short)ZendeVio.Core.Enums.Stock.Status.可租用,
                                        Memo = "銷售出貨單-刪除出貨單",
                                        OrderMainId = null,
                                        OrderDetailId = null,
                                    }
                                ).ToList();
                                await _stockService.CreateLog(ltStockLogs, _admin.Id);

                                await _saleOrderDetailStockRepo.MarkDeleteRangeAsync(ltDetailStocks, _admin.Id);
                            }
                            /** 固定件一併更新 inactive & stock log end **/

                            /** 移除address begin **/
                            List<SaleOrderAddress> ltOrderAddress = await _saleOrderAddressRepo.Where(
                                r => r.OrderId == mainObj.Id && r.DeleteDatetime == null
                            ).ToListAsync();
                            // Both address rows of the order are soft-deleted together.
                            await _saleOrderAddressRepo.MarkDeleteRangeAsync(ltOrderAddress, _admin.Id);
                            /** 移除address end **/

                            List<PackingDetail> ltPackingDetails = await _packingDetailRepo.Where(
                                r => r.PackingId == packingMain.Id && r.DeleteDatetime == null
                            ).ToListAsync();
                            // Children are marked deleted before their parents: packing details,
                            // then order details, then the packing main and the order main.
                            if (ltPackingDetails != null && ltPackingDetails.Count > 0)
                            {
                                await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
                            }

                            if (ltDetails != null && ltDetails.Count > 0)
                            {
                                await _saleOrderDetailRepo.MarkDeleteRangeAsync(ltDetails, _admin.Id);
                            }

                            // The packing main and the order main are removed last, inside the
                            // same scope, so a failure leaves all of them in place.
                            await _packingMainRepo.MarkDeleteAsync(packingMain, _admin.Id);
                            await _saleOrderMainRepo.MarkDeleteAsync(mainObj, _admin.Id);

                            tran.Complete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true);

                await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                {
                    Source = "PackingSaleOrderController.Delete",
                    ErrMsg = ex.ToString()
                }, _admin.Id);

                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }

            return Ok();
        }

        /// <summary>
        /// 銷售出貨單-訂單地址
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetOrderAddress([FromBody] ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.Query postBody)
        {
            // Searches regular orders (OrderMain) shipped by 到府收送 and returns a page of them with
            // their delivery and invoice data.
            Velvevio.Debug.AppendLog("=================================== PackingSaleOrderController.GetOrderAddress ====================================", true);

            // The keyword is trimmed and lower-cased; a null or blank keyword leaves it empty, and
            // an empty keyword matches every order.
            string keyword = "";
            if (postBody.Keyword != null && postBody.Keyword.Trim().Length > 0)
            {
                keyword = postBody.Keyword.Trim().ToLower();
            }

            // This query is not run on its own; it becomes a subquery so that an address match on
            // any of the six fields also selects the order.
            var qAddress = _orderAddressRepo.ReadOnly().Where(
                r => r.DeleteDatetime == null
                && (keyword == "" || keyword.Length <= 0
                    || r.Receiver.ToLower().Contains(keyword)
                    || r.Mobile.ToLower().Contains(keyword)
                    || r.ZipCode.ToLower().Contains(keyword)
                    || r.County.ToLower().Contains(keyword)
                    || r.City.ToLower().Contains(keyword)
                    || r.Address.ToLower().Contains(keyword)
                )
            );
            // The trailing OrderBy replaces the earlier OrderByDescending as the sort, so pages
            // come out by Id ascending.
            var q = _orderMainRepo.ReadOnly().Where(
                r => r.DeleteDatetime == null
                && r.EN_ShippingMethod == (short)Core.Enums.OrderMain.ShippingMethod.到府收送
                && (keyword == "" || keyword.Length <= 0
                    || r.TenantName.ToLower().Contains(keyword)
                    || r.TenantMobile.ToLower().Contains(keyword)
                    || qAddress.Select(o => o.OrderId).Contains(r.Id)
                )
            ).OrderByDescending(r => r.OrderNum).OrderBy(r => r.Id);
            // Writes the generated SQL to the debug log.
            Velvevio.Debug.AppendLog(q.ToQueryString(), true);

            // The total is counted before paging and runs as a separate query.
            int count = q.Count();
            // CurrentPage is 1-based: with PageSize 20 and CurrentPage 3, 40 rows are skipped and
            // 20 are taken.
            List<OrderMain> entities = await q.Skip(postBody.PageSize * (postBody.CurrentPage - 1)).Take(postBody.PageSize).ToListAsync();

            List<ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.ResultItem> ltResult = new List<ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.ResultItem>();

            if (entities != null && entities.Count > 0)
            {
                // Sale-type packings and all addresses for the page are fetched in one query each,
                // then matched in memory per order.
                List<PackingMain> ltPacking = await _packingMainRepo.ReadOnly().Where(
                    r => r.DeleteDatetime == null
                    && entities.Select(o => o.Id).Contains(r.OrderMainId)
                    && r.EN_Type == (short)ZendeVio.Core.Enums.Packing.Type.銷售
                ).ToListAsync();
                List<OrderAddress> ltAddresssAll = await _orderAddressRepo.ReadOnly().Where(
                    r => r.DeleteDatetime == null
                    && entities.Select(o => o.Id).Contains(r.OrderId)
                ).ToListAsync();

                foreach (OrderMain item in entities)
                {

                    // Delivery and Invoice start as empty objects, so an order without addresses
                    // still returns both.
                    ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.ResultItem result = new ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.ResultItem
                    {
                        OrderNum = item.OrderNum,
                        TenantName = item.TenantName,
                        TenantMobile = item.TenantMobile,
                        EN_PayMethod = item.EN_PayMethod,
                        Delivery = new Core.Models.Order.DeliveryObj(),
                        Invoice = new Core.Models.Order.InvoiceObj()
                    };

                    PackingMain? packing = ltPacking.FirstOrDefault(o => o.OrderMainId == item.Id);
                    // ShippingDate is set only when a sale-type packing whose OrderMainId equals
                    // this order's Id exists.
                    if (packing != null)
                    {
                        result.ShippingDate = packing.ScheduleDate;
                    }

                    // The first delivery (出貨) address of the order is copied into Delivery.
                    OrderAddress? orderAddressObj = ltAddresssAll.FirstOrDefault(
                        o => o.EN_Type == (short)ZendeVio.Core.Enums.OrderAddress.Type.出貨 && o.OrderId == item.Id
                    );
                    if (orderAddressObj != null)
                    {
                        ConvertHelper.Reflection<Core.Models.Order.DeliveryObj, OrderAddress>(result.Delivery, orderAddressObj);
                    }

                    OrderAddress? invoiceAddressObj = ltAddresssAll.FirstOrDefault(
                        o => o.EN_Type == (short)ZendeVio.Core.Enums.OrderAddress.Type.發票 && o.OrderId == item.Id
                    );
                    if (invoiceAddressObj != null)
                    {
                        ConvertHelper.Reflection<Core.Models.Order.InvoiceObj, OrderAddress>(result.Invoice, invoiceAddressObj);
                    }
                    // Invoice type, tax number, title, bill type and mobile barcode come from the
                    // order itself and are assigned after the address copy.
                    result.Invoice.EN_InvoiceType = item.EN_InvoiceType;
                    result.Invoice.InvoiceTaxNo = item.InvoiceTaxNo;
                    result.Invoice.InvoiceTitle = item.InvoiceTitle;
                    result.Invoice.EN_BillType = item.EN_BillType;
                    result.Invoice.MobileBarcode = item.MobileBarcode;

                    ltResult.Add(result);
                }
            }

            // Returns the page together with the total counted before paging.
            return ConvertHelper.GetPageList<ZendeVio.Admin.Models.PackingSaleOrder.OrderAddress.ResultItem>(ltResult, count, postBody.CurrentPage, postBody.PageSize);
        }

        /// <summary>
        /// 銷售出貨單-訂單單檔-已取得列表明細-包裝明細
        /// </summary>
        [HttpGet]
        public async Task<ZendeVio.Admin.Models.PackingSaleOrder.MainObj> GetPackingByOrderId([FromQuery] long id)
        {
            // Finds the sale-type packing for the given order id.
            PackingMain? entity = await _packingService.GetOneByOrderId(
                orderMainId: id,
                enType: Core.Enums.Packing.Type.銷售
            );
            ZendeVio.Admin.Models.PackingSaleOrder.MainObj obj = new ZendeVio.Admin.Models.PackingSaleOrder.MainObj();
            // With no packing found, an empty MainObj is returned instead of an error.
            if (entity != null)
            {
                ConvertHelper.Reflection<ZendeVio.Admin.Models.PackingSaleOrder.MainObj, PackingMain>(obj, entity);
                // Creator and modifier ids are resolved to names through IAdminService.
                obj.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
                obj.ModifierName = await _adminService.GetMemberName(entity.ModifierId);
            }

            return obj;
        }

        /// <summary>
        /// 銷售出貨單-訂單單檔-已取得列表明細-包裝明細-確認驗貨
        /// </summary>
        /// <returns></returns>
        [HttpPatch]
        public async Task<IActionResult> ConfirmQC([FromQuery] long id)
        {
            // Not wrapped in try, so NotFound and Shipment_PackingError reach the client with
            // their own status; it is a single update, so no transaction is opened.
            SaleOrderMain? mainObj = await GetSaleOrderMain(id, isReadOnly: false);
            if (mainObj != null)
            {
                PackingMain? packingMain = await _packingService.GetOneByOrderId(mainObj.Id, Core.Enums.Packing.Type.銷售);
                if (packingMain != null)
                {
                    // Quality check is confirmed only from 待出貨; any other status is rejected.
                    if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                    }

                    // Moves the packing to 出貨準備中 and stamps QcDate with the server's local time.
                    packingMain.EN_Status = (short)Core.Enums.Packing.Status.出貨準備中;
                    packingMain.QcDate = DateTime.Now;
                    await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);
                }
            }

            return Ok();
        }

        /// <summary>
        /// 銷售出貨單-訂單單檔-已取得列表明細-包裝明細-還原訂單
        /// </summary>
        /// <returns></returns>
        [HttpPatch]
        public async Task<IActionResult> RestoreQC([FromQuery] long id)
        {
            // Reverses ConfirmQC, and is accepted only from 出貨準備中.
            SaleOrderMain? mainObj = await GetSaleOrderMain(id, isReadOnly: false);
            if (mainObj != null)
            {
                PackingMain? packingMain = await _packingService.GetOneByOrderId(mainObj.Id, Core.Enums.Packing.Type.銷售);
                if (packingMain != null)
                {
                    if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.出貨準備中)
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                    }

                    // Returns the packing to 待出貨 and clears QcDate, so a later ConfirmQC stamps a
                    // new time.
                    packingMain.EN_Status = (short)Core.Enums.Packing.Status.待出貨;
                    packingMain.QcDate = null;
                    await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);
                }
            }

            return Ok();
        }
    }
}
