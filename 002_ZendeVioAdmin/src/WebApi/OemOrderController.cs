/*
 * Handles admin Web API requests for OEM shipment orders, each stored as an OemOrderMain with
 * address rows, one PackingMain of type 代工, detail lines, and links from each detail to individual
 * OemStock units. Create and Update write the header, addresses and packing row. They then call
 * HandleDetailAndStocks, which compares the requested lines and stock units with the stored ones
 * and writes the adds, updates, deletions and stock status logs. Last, they call
 * CalculateOrderFreightage, which re-reads the details and sets the freight on the header. Create,
 * Update and Delete do their writes inside a TransactionScope that flows across awaits. ConfirmQC
 * and RestoreQC move the packing row between 待出貨 and 已出貨. The product picking and
 * CalculateFreightage endpoints only read data and compute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Oem.OrderMain.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Oem;
using static ZendeVio.Core.Models.StockService.Output;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Every action in this controller is subject to AdminAuthorizeFilter configured with
    /// Code.代工_出貨管理. _admin, used below for each write, comes from BaseApiController.
    /// </summary>
    [AdminAuthorizeFilter(new Code[] { Code.代工_出貨管理 })]
    public class OemOrderController : BaseApiController
    {
        private readonly IAdminService _adminService;
        private readonly IOemService _oemService;
        // Repositories are queried through Where and ToListAsync, and written through Add, Update
        // and MarkDelete calls that take the acting admin's Id.
        private readonly IRepository<OemOrderMain> _orderMainRepo;
        private readonly IRepository<OemOrderAddress> _orderAddressRepo;
        private readonly IRepository<OemOrderDetail> _orderDetailRepo;
        private readonly IRepository<OemOrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;
        private readonly IRepository<OemProductCategory> _categoryRepo;
        private readonly IRepository<OemProductMain> _productRepo;
        private readonly IRepository<OemStock>  _stockRepo;
        private readonly ISequenceService _sequenceService;
        private readonly IOemDeliveryService _oemDeliveryService;
        private readonly IProductService _productService;
        private readonly IPackingService _packingService;
        // Provides the available-stock lists used to validate picked units, and CreateLog, which
        // records stock status changes such as 出租中 and 可租用.
        private readonly IOemStockService _stockService;
        private readonly ISysConfigService _sysConfigService;
        private readonly IExceptionLogService _exceptionLogService;

        // Only stores the injected dependencies; no queries run at construction.
        public OemOrderController(             IAdminService  adminService,
                                                IOemService   oemService,
                          IRepository<OemOrderMain> orderMainRepo, 
                       IRepository<OemOrderAddress> orderAddressRepo,         
                        IRepository<OemOrderDetail> orderDetailRepo,
                    IRepository<OemOrderDetailStock> orderDetailStockRepo,       
                            IRepository<PackingMain> packingMainRepo,           
                          IRepository<PackingDetail> packingDetailRepo,          
                     IRepository<OemProductCategory> categoryRepo,      
                            IRepository<OemProductMain>   productRepo, 
                                 IRepository<OemStock>    stockRepo,  
                                     ISequenceService  sequenceService,         
                                 IOemDeliveryService  oemDeliveryService,        
                                      IProductService      productService,    
                                      IPackingService      packingService,    
                                     IOemStockService       stockService, 
                                      ISysConfigService    sysConfigService, 
                                  IExceptionLogService exceptionLogService)
        {
            _adminService         =       adminService;
            _oemService           =         oemService;
            _orderMainRepo        =      orderMainRepo;
            _orderAddressRepo     =   orderAddressRepo;
            _orderDetailRepo      =    orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _packingMainRepo      =      packingMainRepo;
            _packingDetailRepo    =    packingDetailRepo;
            _categoryRepo         =       categoryRepo;
            _productRepo          =        productRepo;
            _stockRepo            =          stockRepo;
            _sequenceService      =      sequenceService;
            _oemDeliveryService   =   oemDeliveryService;
            _productService       =       productService;
            _packingService       =       packingService;
            _stockService         =         stockService;
            _sysConfigService     =     sysConfigService;
            _exceptionLogService  =  exceptionLogService;
        }
        /// <summary>
        /// Í[]    1. OemOrderMain + OemAddress + PackingMain
        /// Í[]    2. OemOrderDetail + PackingDetail + OemOrderDetailStock + OemStock
        /// </summary>
        /// <param name="postBody"></param>
        [HttpPost]
        public async Task<object> Create([FromBody] CreateObj postBody)
        {
            // Rejects a missing or empty zip code before any transaction opens, because the
            // freight area lookup and the freight calculation both depend on it.
            if (postBody.Delivery.ZipCode == null || postBody.Delivery.ZipCode.Length == 0) // 郵遞區號錯誤
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ZipCodeError);

            // Declared outside the try so the saved entity, later changed by
            // CalculateOrderFreightage, can be returned after the scope is disposed.
            OemOrderMain? mainObj = null;
            try
            {
                // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
                // awaits below. If any step throws before tran.Complete(), disposing the scope
                // rolls back every write made here.
                using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // Í[]     1. OemOrderMain + OemAddress + PackingMain
                    var main = new OemOrderMain();
                    // ConvertHelper.Reflection fills the new header from the request body. The two
                    // freight fields are then overwritten with -1, because the request does not
                    // decide them.
                    ConvertHelper.Reflection<OemOrderMain, CreateObj>(main, postBody);
                    // -1 is a placeholder until CalculateOrderFreightage sets real values. If the
                    // order ends up with no active details, both fields stay -1.
                    main.FreightTypeId = -1;
                    main.FreightAreaId = -1;
                    // The entity returned by AddAsync carries the new Id. That Id becomes the
                    // foreign key for the addresses, the packing row and the details written next.
                    mainObj = await _orderMainRepo.AddAsync(main, _admin.Id);

                    // The freight area is resolved from the order's market and the delivery zip
                    // code, and is stored on the address rows.
                    var freightAreaId = await _oemService.GetFreightAreaId(mainObj.OemMarketId, postBody.Delivery.ZipCode);
                    var deliveryObj = new DeliveryObj
                    {
                        OrderId = mainObj.Id,
                        Receiver = postBody.Receiver,
                        Mobile = postBody.Mobile,
                        ZipCode = postBody.Delivery.ZipCode,
                        County = postBody.Delivery.County,
                        City = postBody.Delivery.City,
                        Address = postBody.Delivery.Address,
                        FreightAreaId = freightAreaId
                    };
                    // CreateDeliveryAddress turns the single DeliveryObj into the list of
                    // OemOrderAddress rows that is inserted in one call.
                    var ltAddress = _oemDeliveryService.CreateDeliveryAddress(deliveryObj);
                    await _orderAddressRepo.AddRangeAsync(ltAddress, _admin.Id);

                    // Draws the next packing number from the Packing sequence. Because this call
                    // runs inside the scope, it is part of the same transaction.
                    var packingNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Packing, _admin.Id);
                    // The packing row starts in 待出貨, which is the only status that Update, Delete
                    // and ConfirmQC accept. ScheduleDate and Memo are copied from the header, and
                    // Update copies them again on each edit.
                    var packingMain = new PackingMain
                    {
                        EN_Type      = (short)Core.Enums.Packing.Type.代工,
                        OrderMainId  = mainObj.Id,
                        PackingNum   = packingNum,
                        ScheduleDate = mainObj.ShippingDate,
                        EN_Status    = (short)Core.Enums.Packing.Status.待出貨,
                        Memo         = mainObj.Memo
                    };
                    packingMain = await _packingMainRepo.AddAsync(packingMain, _admin.Id);
                    // 有可能依然會沒庫存數!!
                    if (postBody.Details != null && postBody.Details.Count > 0) // 無可出貨產編!!
                    {
                        // This check only asks whether any requested product has available stock.
                        // For example, two products where just one has units in stock still pass.
                        // Each individual stock unit is validated later in HandleDetailAndStocks.
                        List<AvailableItem>? ltAvailableStock = await _stockService.GetAvailableStockList(postBody.Details.Select(o => o.ProductId).ToList());
                        if (ltAvailableStock == null || ltAvailableStock.Count == 0)
                        {
                            // Writes an exception log entry and then throws EmptyStock, which
                            // aborts the scope, so the header, addresses and packing row are not
                            // committed.
                            await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create { Source = "OemOrderController.Create" }, _admin.Id);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                        }

                        // Runs only when details were sent. With no details, the order is saved
                        // without lines, and CalculateOrderFreightage then leaves the freight
                        // placeholders at -1.
                        await HandleDetailAndStocks(mainObj, packingMain, postBody.Details);
                    }

                    // 取得訂單運費
                    await CalculateOrderFreightage(mainObj, deliveryObj.ZipCode);

                    // Marks the transaction to commit; the actual commit happens when the using
                    // block disposes the scope.
                    tran.Complete();
                } // using(Tran)
            }
            catch (Exception ex)
            {
                // Appends the full exception to the debug log, and the bare throw rethrows it with
                // its original stack.
                Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
            }

            // The returned header already carries FreightTypeId, FreightAreaId and Freightage,
            // because CalculateOrderFreightage changed this same instance.
            return mainObj; // { success : true, data : { id : OemOrderMain.Id } }
        }

        /// <summary>
        /// Í[]    1. OemOrderMain + OemAddress + PackingMain
        /// Í[]    2. OemOrderDetail + PackingDetail + OemOrderDetailStock + OemStock
        /// </summary>
        /// <param name="patchBody"></param>
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] UpdateObj patchBody)
        {
            try
            {
                // If no order is returned, the method skips every change below and still answers
                // Ok.
                var oemMain = await _oemService.CheckAndGetOemOrderMain(patchBody.Id);
                if (oemMain != null)
                {
                    // The packing row is looked up by order Id and type 代工. Without one, nothing
                    // is updated and the result is Ok.
                    var packingMain = await _packingService.GetOneByOrderId(oemMain.Id, Core.Enums.Packing.Type.代工);
                    if (packingMain != null)
                    {
                        // Edits are allowed only while packing is 待出貨. After ConfirmQC sets 已出貨,
                        // this throws Shipment_PackingError until RestoreQC reverts the status.
                        if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨)
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);

                        try
                        {
                            // Same async-flow scope as in Create; the header, addresses, packing
                            // row, details and stock links commit or roll back together.
                            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                            {
                                // Í[]     1. OemOrderMain + OemAddress + PackingMain
                                ConvertHelper.Reflection<OemOrderMain, UpdateObj>(oemMain, patchBody);
                                // Applies the patch body to the loaded header through
                                // ConvertHelper.Reflection, then saves it. The saved instance is
                                // used from here on.
                                oemMain = await _orderMainRepo.UpdateAsync(oemMain, _admin.Id);
                                Velvevio.Debug.AppendLog($"=== OemOrderAddress, 先刪再重新加入 ===", true);
                                // Addresses are replaced, not merged: all active rows for the
                                // order are marked deleted, and a fresh set is built from the
                                // patch body.
                                var ltOldAddress = await _orderAddressRepo.Where(r =>   r.OrderId == oemMain.Id
                                                                                     && r.DeleteDatetime == null).ToListAsync();
                                await _orderAddressRepo.MarkDeleteRangeAsync(ltOldAddress, _admin.Id);

                                var freightAreaId = await _oemService.GetFreightAreaId(oemMain.OemMarketId, patchBody.Delivery.ZipCode);
                                var deliveryObj = new DeliveryObj
                                {
                                    OrderId = oemMain.Id,
                                    Receiver = patchBody.Receiver,
                                    Mobile = patchBody.Mobile,
                                    ZipCode = patchBody.Delivery.ZipCode,
                                    County = patchBody.Delivery.County,
                                    City = patchBody.Delivery.City,
                                    Address = patchBody.Delivery.Address,
                                    FreightAreaId = freightAreaId
                                };
                                var ltAddress = _oemDeliveryService.CreateDeliveryAddress(deliveryObj);
                                await _orderAddressRepo.AddRangeAsync(ltAddress, _admin.Id);

                                // Keeps the packing row's schedule date and memo in step with the
                                // updated header.
                                packingMain.ScheduleDate = oemMain.ShippingDate;
                                packingMain.Memo         = oemMain.Memo;
                                await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);

                                // A null or empty Details list takes the delete-all branch of
                                // HandleDetailAndStocks, which removes every line and logs each
                                // linked stock as 可租用.
                                await HandleDetailAndStocks(oemMain, packingMain, patchBody.Details);

                                // 取得訂單運費
                                await CalculateOrderFreightage(oemMain, deliveryObj.ZipCode);
                                // Reached only when every step above succeeds; otherwise disposing
                                // the scope rolls everything back.
                                tran.Complete();
                            } // using(Tran)
                        }
                        catch (Exception ex)
                        {
                            // Because the outer catch also logs, an error raised inside the
                            // transaction is appended to the debug log twice before it reaches the
                            // caller.
                            Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
            }
            // Returns Ok whether or not an order or packing row was found, as long as nothing
            // threw.
            return Ok(); // { success : true }
        }
        /// <summary>
        /// Í[] 1. OemOrderDetail (新增/刪除/編輯)
        /// Í[] 2. PackingDetail (新增/刪除/編輯)
        /// Í[] 3. OemOrderDetailStock (新增/刪除)
        /// Í[] 4. OemStock (批次寫入)
        /// </summary>
        private async Task HandleDetailAndStocks(OemOrderMain mainObj, PackingMain packingMain, List<Admin.Models.Oem.OrderDetail.Input.CreateObj>? ltInputDetails)
        {
            // Works by loading the order's current details, their stock links and the packing
            // details, then comparing them with the input. A line is identified by ProductId plus
            // SeatWidthAttrId, where null matches only null. New detail and packing rows are
            // inserted at once, because their Ids are needed for linking. All other changes are
            // collected in lists and written at the end.
            Velvevio.Debug.AppendLog("===== OemOrderController.HandleDetailAndStocks =====", true);
            // 目前資訊
            var ltOemDetails = await _orderDetailRepo.Where(r => r.OrderId == mainObj.Id && r.DeleteDatetime == null).ToListAsync();
            
            // The in-memory Id list is used in Contains, so only links belonging to this order's
            // active details are loaded.
            var ltOemDetailStocks = await _orderDetailStockRepo.Where(r =>   r.DeleteDatetime == null
                                                                          && ltOemDetails.Select(o => o.Id).Contains(r.OrderDetailId)).ToListAsync();
            // Packing details are matched to order details later through OrderDetailId.
            var ltPackingDetails = await _packingDetailRepo.Where(r =>   r.PackingId == packingMain.Id
                                                                      && r.DeleteDatetime == null).ToListAsync();

            // A null or empty input list falls through to the else branch, which removes every
            // existing line.
            if (ltInputDetails != null && ltInputDetails.Count > 0)
            {
                // Loads all referenced products in one query. An input ProductId with no product
                // row throws NotExistProduct.
                var ltProductAll = await _productRepo.Where(r => ltInputDetails.Select(o => o.ProductId).Contains(r.Id)).ToListAsync();
                // Available stock for all input products; a newly picked stock unit must appear in
                // this list to be linked.
                var ltOemStockAll = await _stockService.GetAvailableStockList(ltInputDetails.Select(o => o.ProductId).ToList());

                // These lists hold changes to existing rows, so the updates run in one batch after
                // the loop.
                var ltModifyDetails        = new List<OemOrderDetail>(); // 修改 OemOrderDetail
                var ltModifyPackingDetails = new List<PackingDetail>();  // 修改 PackingDetail

                // Holds the new detail-to-stock links, plus the status log entries for stocks that
                // are picked or released.
                var ltCreateDetailStocks = new List<OemOrderDetailStock>();         // 新增 OemOrderDetailStock
                var ltCreateSstockLogs   = new List<Core.Models.OemStockService.Input.Create>(); // 成為代工輔具
                foreach (var detail in ltInputDetails)
                {
                    // OemProductMain
                    var productObj = ltProductAll.FirstOrDefault(o => o.Id == detail.ProductId);
                    if (productObj == null)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);

                    // An input line without Stocks is skipped here. In the deletion pass, however,
                    // it still matches its stored detail. That detail row is kept with its old
                    // Qty, and all of its linked stocks are removed and logged as 可租用.
                    if (detail.Stocks != null && detail.Stocks.Count > 0)
                    {
                        // Compares the nullable seat-width ids as long?. For example, a stored
                        // detail with null and an input line with null match, while null and 10 do
                        // not.
                        var detailObj = ltOemDetails.FirstOrDefault(o => {
                            if (o.ProductId == detail.ProductId)
                            {
                                long? id1 = o.SeatWidthAttrId, id2 = detail.SeatWidthAttrId;
                                return id1 == id2; // null代表一條腿
                            }
                            return false;
                        });
                        // No stored line for this product and seat width, so one is inserted now.
                        // Its Qty is the number of picked units, so three stocks give Qty 3.
                        if (detailObj == null)
                        {
                            // OemOrderDetail
                            detailObj = new OemOrderDetail
                            {
                                OrderId          = mainObj.Id,
                                ProductId        = detail.ProductId,
                                SeatWidthAttrId  = detail.SeatWidthAttrId, // null代表一條腿
                                ProductName      = productObj.Name,
                                ProductCode      = productObj.ProductCode,
                                CoverImage       = productObj.CoverImage,
                                FreightTypeId    = productObj.FreightTypeId,
                                Qty              = detail.Stocks.Count()
                            };
                            detailObj = await _orderDetailRepo.AddAsync(detailObj, _admin.Id);
                        }
                        else
                        {
                            // An existing line takes the new unit count as Qty and is queued for
                            // the batch update.
                            detailObj.Qty = detail.Stocks.Count();
                            ltModifyDetails.Add(detailObj); // 記得要更新
                        }
                        
                        // PackingDetail
                        var packingDetail = ltPackingDetails.FirstOrDefault(o => o.OrderDetailId == detailObj.Id);
                        if (packingDetail == null)
                        {
                            packingDetail = new PackingDetail
                            {
                                PackingId       = packingMain.Id,
                                OrderDetailId   = detailObj.Id,
                                ParentProductId = -1, // 沒有父層產品 !!
                                ProductId       = detailObj.ProductId,
                                Qty             = detailObj.Qty,
                            };
                            packingDetail = await _packingDetailRepo.AddAsync(packingDetail, _admin.Id);
                        }
                        else
                        {
                            // An existing packing row follows the detail's new Qty and is queued
                            // for the batch update.
                            packingDetail.Qty = detailObj.Qty;
                            ltModifyPackingDetails.Add(packingDetail); // 記得要更新
                        }


                        // Units already linked to this detail are left unchanged. Only units not
                        // yet linked are validated and queued.
                        foreach (var stock in detail.Stocks)
                        {
                            // OemOrderDetailStock
                            var stockObj = ltOemDetailStocks.FirstOrDefault(o => o.OrderDetailId == detailObj.Id && o.StockId == stock.StockId);
                            if (stockObj == null)
                            {
                                // OemStock
                                var oemStock = ltOemStockAll.Where(o => o.StockId == stock.StockId).FirstOrDefault();
                                if (oemStock == null)
                                {
                                    #region 簡訊通知
                                    await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                                    {
                                        Source = "OemOrderController.Create",
                                        ErrMsg = $"建立代工單(main = {mainObj.Id.ToString()}), {productObj.ProductCode} 無可出貨產編(stock.StockId = {stock.StockId.ToString()})",
                                    }, _admin.Id);
                                    #endregion

                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                                }
                                // The unit is also rejected when the PropertyNo sent by the client
                                // differs from the stored one for that StockId.
                                if (oemStock.PropertyNo != stock.PropertyNo)
                                {
                                    #region 簡訊通知
                                    await _exceptionLogService.Create(new Core.Models.ExceptionLog.Input.Create
                                    {
                                        Source = "OemOrderController.Create",
                                        ErrMsg = $"建立代工單(main = {mainObj.Id.ToString()}), {productObj.ProductCode} 無可出貨產編(stock.PropertyNo = {stock.PropertyNo}, oemStock.PropertyNo = {oemStock.PropertyNo})",
                                    }, _admin.Id);
                                    #endregion

                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                                }

                                // Queues the link between the detail and the stock unit; it is
                                // inserted after the loop.
                                ltCreateDetailStocks.Add(new OemOrderDetailStock()
                                {
                                    OrderDetailId = detailObj.Id,
                                    StockId = stock.StockId
                                });

                                // Queues a log entry that moves the unit to 出租中, carrying the
                                // order and detail Ids.
                                ltCreateSstockLogs.Add(new Core.Models.OemStockService.Input.Create
                                {
                                    StockId       = stock.StockId,
                                    Status        = (short)Core.Enums.Stock.Status.出租中,
                                    Memo          = "建立代工單-加入輔具",
                                    OrderMainId   = mainObj.Id,
                                    OrderDetailId = detailObj.Id
                                });
                            }
                        }
                    }
                }

                // 找出需要"刪除"的品項
                var ltDeleteDetails        = new List<OemOrderDetail>();  // OemOrderDetail
                var ltDeletePackingDetails = new List<PackingDetail>();   // PackingDetail
                var ltDeleteDetailStocks   = new List<OemOrderDetailStock>(); // OemOrderDetailStock
                // Deletion pass: every stored detail is checked again against the input, using the
                // same ProductId plus SeatWidthAttrId match as above.
                foreach (var oemDetail in ltOemDetails)
                {
                    Admin.Models.Oem.OrderDetail.Input.CreateObj? obj = ltInputDetails.FirstOrDefault(o => {
                        if (o.ProductId == oemDetail.ProductId)
                        {
                            long? id1 = o.SeatWidthAttrId, id2 = oemDetail.SeatWidthAttrId;
                            return id1 == id2; // null代表一條腿
                        }
                        return false;
                    });
                    var oemDetailStocks = ltOemDetailStocks.Where(o => o.OrderDetailId == oemDetail.Id).ToList();
                    
                    // The stored line has no matching input line, so the detail, its packing row
                    // and all its stock links are queued for deletion. Each of those stocks gets a
                    // 可租用 log entry.
                    if (obj == null) // 已經刪除的產品品項ort編號(捨棄)
                    {
                        ltDeleteDetails.Add(oemDetail);
                        var packingDetail = ltPackingDetails.FirstOrDefault(o => o.OrderDetailId == oemDetail.Id);
                        if (packingDetail != null)
                            ltDeletePackingDetails.Add(packingDetail);
                        if (oemDetailStocks != null && oemDetailStocks.Count > 0)
                        {
                            ltDeleteDetailStocks.AddRange(oemDetailStocks);
                            ltCreateSstockLogs.AddRange(oemDetailStocks.Select(stock => { return new Core.Models.OemStockService.Input.Create
                                {
                                    StockId       = stock.StockId,
                                    Status        = (short)Core.Enums.Stock.Status.可租用,
                                    Memo          = "出貨單編輯-刪除品項"
                                };
                            }).ToList());
                        }
                    }
                    else
                    {
                        // The line is still present. Any linked unit missing from the input line's
                        // Stocks is unlinked and logged as 可租用.
                        foreach (var stock in oemDetailStocks)
                        {
                            var dic = obj.Stocks?.FirstOrDefault(o => o.StockId == stock.StockId);
                            if (dic == null) // 已經刪除的產品產編(捨棄)
                            {
                                ltDeleteDetailStocks.Add(stock);
                                ltCreateSstockLogs.Add(new Core.Models.OemStockService.Input.Create
                                {
                                    StockId       = stock.StockId,
                                    Status        = (short)Core.Enums.Stock.Status.可租用,
                                    Memo          = "出貨單編輯-刪除品項"
                                });
                            }
                        }
                    }
                }

                #region Create log
                // Writes run in this order: status logs first, then new links, removed links,
                // packing details, and order details.
                if (ltCreateSstockLogs != null && ltCreateSstockLogs.Count > 0)
                    await _stockService.CreateLog(ltCreateSstockLogs, _admin.Id);
                #endregion

                #region Add
                if (ltCreateDetailStocks != null && ltCreateDetailStocks.Count > 0)
                    await _orderDetailStockRepo.AddRangeAsync(ltCreateDetailStocks, _admin.Id);
                #endregion

                #region Delete
                if (ltDeleteDetailStocks != null && ltDeleteDetailStocks.Count > 0)
                    await _orderDetailStockRepo.MarkDeleteRangeAsync(ltDeleteDetailStocks, _admin.Id);

                if (ltModifyPackingDetails != null && ltModifyPackingDetails.Count > 0)
                    await _packingDetailRepo.UpdateRangeAsync(ltModifyPackingDetails, _admin.Id);
                if (ltDeletePackingDetails != null && ltDeletePackingDetails.Count > 0)
                    await _packingDetailRepo.MarkDeleteRangeAsync(ltDeletePackingDetails, _admin.Id);

                // Details are updated after their packing rows, both using the Qty values set in
                // the loop.
                if (ltModifyDetails != null && ltModifyDetails.Count > 0)
                    await _orderDetailRepo.UpdateRangeAsync(ltModifyDetails, _admin.Id);
                if (ltDeleteDetails != null && ltDeleteDetails.Count > 0)
                    await _orderDetailRepo.MarkDeleteRangeAsync(ltDeleteDetails, _admin.Id);
                #endregion
            }
            else // 刪掉全部
            {
                #region Create log
                // Delete-all branch: each stock linked to the order is logged as 可租用. The links,
                // packing details and details are then marked deleted. The header and packing row
                // stay.
                if (ltOemDetailStocks.Count > 0)
                {
                    var ltLogs = ltOemDetailStocks.Select(o => { return new Core.Models.OemStockService.Input.Create {
                            StockId       = o.StockId,
                            Status        = (short)Core.Enums.Stock.Status.可租用,
                            Memo          = "出貨單編輯-刪除品項"
                        };
                    }).ToList();
                    await _stockService.CreateLog(ltLogs, _admin.Id);
                }

                if (ltOemDetailStocks.Count > 0)
                    await _orderDetailStockRepo.MarkDeleteRangeAsync(ltOemDetailStocks, _admin.Id);
                if (ltPackingDetails != null && ltPackingDetails.Count > 0)
                    await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
                if (ltOemDetails != null && ltOemDetails.Count > 0)
                    await _orderDetailRepo.MarkDeleteRangeAsync(ltOemDetails, _admin.Id);
                #endregion
            }

            // Closing marker that pairs with the opening log line of this method.
            Velvevio.Debug.AppendLog("------ OemOrderController.HandleDetailAndStocks -----", true);
        }

        // Marks the order, its packing row, details, packing details and stock links as deleted in
        // one transaction. Linked stocks are logged back to 可租用.
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            try {
                // When no order is returned, nothing is deleted and the result is Ok.
                var oemMain = await _oemService.CheckAndGetOemOrderMain(id);
                if (oemMain != null)
                {
                    // Deletion is refused with Shipment_PackingError when a packing row exists
                    // whose status is not 待出貨.
                    PackingMain? packingMain = await _packingService.GetOneByOrderId(oemMain.Id, Core.Enums.Packing.Type.代工);
                    if (packingMain != null && packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);

                    try
                    {
                        using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // Loads the active details, and then the active stock links of those
                            // details, before anything is marked deleted.
                            var ltOemDetails  = await _orderDetailRepo.Where(r => r.OrderId == oemMain.Id && r.DeleteDatetime == null).ToListAsync();
                            var ltOemDetailStocks = await _orderDetailStockRepo.Where(r =>   r.DeleteDatetime == null
                                                                                          && ltOemDetails.Select(o => o.Id).Contains(r.OrderDetailId)).ToListAsync();
                            // Stocks are released by a 可租用 log entry with a delete-specific memo,
                            // and then their links are marked deleted.
                            if (ltOemDetailStocks.Count > 0)
                            {
                                var ltLogs = ltOemDetailStocks.Select(o => { return new Core.Models.OemStockService.Input.Create {
                                        StockId       = o.StockId,
                                        Status        = (short)Core.Enums.Stock.Status.可租用,
                                        Memo          = "出貨單編輯-刪除出貨單"
                                    };
                                }).ToList();
                                await _stockService.CreateLog(ltLogs, _admin.Id);
                                await _orderDetailStockRepo.MarkDeleteRangeAsync(ltOemDetailStocks, _admin.Id);
                            }
                            // Packing details are found through the packing row's Id and marked
                            // deleted before the details they point to.
                            var ltPackingDetails = await _packingDetailRepo.Where(r => r.PackingId == packingMain.Id && r.DeleteDatetime == null).ToListAsync();
                            if (ltPackingDetails != null && ltPackingDetails.Count > 0)
                                await _packingDetailRepo.MarkDeleteRangeAsync(ltPackingDetails, _admin.Id);
                            if (ltOemDetails != null && ltOemDetails.Count > 0)
                                await _orderDetailRepo.MarkDeleteRangeAsync(ltOemDetails, _admin.Id);

                            // The packing row and the order header are marked deleted last.
                            await _packingMainRepo.MarkDeleteAsync(packingMain, _admin.Id);
                            await _orderMainRepo.MarkDeleteAsync(oemMain, _admin.Id);
                            // Commits all deletions together; any exception above leaves them all
                            // rolled back.
                            tran.Complete();
                        } // using(Tran)
                    }
                    catch (Exception ex)
                    {
                        Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
            }
            return Ok(); // { success : true }
        }

        // Recomputes freight from the stored active details, so it sees rows written earlier in
        // the same transaction. HandleFreightage sets each line's freight, and the header takes
        // the highest line freight. When there are no active details, the header is not touched.
        private async Task CalculateOrderFreightage(OemOrderMain mainObj, string zipCode)
        {
            var ltDetails = await _orderDetailRepo.Where(r =>   r.DeleteDatetime == null
                                                             && r.OrderId == mainObj.Id).ToListAsync();
            if (ltDetails != null && ltDetails.Count > 0)
            {
                // HandleFreightage returns the details with Freightage set from the market and zip
                // code; the updated list is saved.
                ltDetails = await _oemService.HandleFreightage(mainObj.OemMarketId, zipCode, ltDetails);
                await _orderDetailRepo.UpdateRangeAsync(ltDetails, _admin.Id);

                // OemOrderMain 少運費最高的品項
                mainObj.FreightTypeId = ltDetails.Where(o => o.Freightage > 0).OrderByDescending(o => o.Freightage).Select(o => o.FreightTypeId).FirstOrDefault(-1);
                mainObj.FreightAreaId = await _oemService.GetFreightAreaId(mainObj.OemMarketId, zipCode);
                // The order freight is the maximum line freight, not the sum: lines of 0, 120 and
                // 80 give 120.
                mainObj.Freightage    = ltDetails.Select(o => o.Freightage).Max();
                await _orderMainRepo.UpdateAsync(mainObj, _admin.Id);
            }
        }

        #region 產品挑選
        /// <summary>
        /// 產品挑選-產品清單(可依產品類別、品牌挑選)
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> GetProductListWithStock([FromBody] Models.Oem.OrderMain.Input.Query postBody)
        {
            // Lists products for the picker with their available stock counts, paged. The product
            // filter is built as one IQueryable, with the category and stock conditions as
            // subqueries.
            Velvevio.Debug.AppendLog("\r\n=========================================================================== \r\nOemOrderController.GetProductListWithStock: \r\n===========================================================================", true);
            try
            {
                // 取出 marketId, 因為訂單新增時 Request 沒有 marketId
                Velvevio.Debug.AppendLog("marketId: " + postBody.MarketId, true);
                // -1 means the request has no market, so it is replaced with the admin's member
                // market. If that lookup also yields -1, the market filter is skipped in both
                // queries.
                if (postBody.MarketId == -1)
                    postBody.MarketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
                
                // 取得所有可用的parent_category.id
                var cateIds = _categoryRepo.ReadOnly()
                                           .Where(r =>   r.DeleteDatetime == null
                                                      && r.Status == 1
                                                      && (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
                                                      && (postBody.ParentId == null || postBody.ParentId == -1 || r.ParentId == postBody.ParentId))
                                           .Select(r => r.Id);

                // An empty keyword disables the text filter. Otherwise the trimmed, lowercased
                // keyword is matched as a substring of either ProductCode or Name.
                var keyword = ""; // 對"產品 or 代碼"做模糊比對
                if (   postBody.Keyword != null
                    && postBody.Keyword.Trim().Length > 0)
                    keyword = postBody.Keyword.Trim().ToLower();
                // A null or -1 ParentId or CategoryId means no filter. cateIds narrows results to
                // active categories under the chosen parent. A product must have at least one
                // non-deleted stock row, in any status, within the requested seat widths. Sorting
                // by Sort and then Id keeps page boundaries stable.
                var query = _productRepo.ReadOnly()
                                        .Where(r =>   r.DeleteDatetime == null
                                                   && (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
                                                   && (postBody.ParentId == null || postBody.ParentId == -1 || cateIds.Contains(r.CategoryId))
                                                   && (postBody.CategoryId == null || postBody.CategoryId == -1 || r.CategoryId == postBody.CategoryId)
                                                   && (keyword == "" ||
                                                       (keyword.Length > 0 &&
                                                        (r.ProductCode.ToLower().Contains(keyword) ||
                                                         r.Name       .ToLower().Contains(keyword))))
                                                   && _stockRepo.ReadOnly()
                                                                .Where(s =>   s.DeleteDatetime == null
                                                                           && (postBody.SeatWidthAttrs == null || postBody.SeatWidthAttrs.Count == 0 || postBody.SeatWidthAttrs.Contains((long)s.SeatWidthAttrId)))
                                                                .Select(s => s.ProductId)
                                                                .Contains(r.Id))
                                        .OrderBy(r => r.Sort)
                                        .ThenBy(r => r.Id);

                // Logs the generated SQL.
                Velvevio.Debug.AppendLog(query.ToQueryString(), true);
                // Counts all matches before paging, so the page list can report the total.
                int totalCount = query.Count();
                // CurrentPage is 1-based. For example, PageSize 20 and CurrentPage 3 skip 40 rows
                // and take 20.
                var ltCurrent  = await query.Skip(postBody.PageSize * (postBody.CurrentPage - 1))
                                     .Take(postBody.PageSize)
                                     .ToListAsync(); // List<OemProductMain>
                var ltIds      = ltCurrent.Select(o => o.Id).ToList();
                // 取出OemStock
                var ltStocks   = await _stockRepo.ReadOnly()
                                                 .Where(r =>   r.DeleteDatetime == null
                                                            && r.Status == (short)Core.Enums.Stock.Status.可租用 // 舊貨預訂
                                                            && ltIds.Contains(r.ProductId)).ToListAsync(); // List<OemStock>
                // Products whose CategoryId is in this list get per-seat-width counts. Other
                // products get a single count. Only stocks in 可租用 status, loaded for this page,
                // are counted, so a listed product can show an AvailableQty of 0.
                var seatWidthAttrIds = await _sysConfigService.GetOemCategoryIds_Wheelchair(); // 輪椅類別
                
                // Attributes of type 代工_尺寸; each one becomes a candidate seat-width entry for
                // wheelchair-category products.
                var ltAttributes = await _productService.GetltAttributes(Core.Enums.ProductAttributes.Type.代工_尺寸, null); // ProductAttributes

                // 處理 OemProductMain.Stocks (available + reserved) + OemProductMain.SeatWidthAttrs.Stocks (available + reserved)
                var ltResult = new List<Models.OemProductMain.Output.ListItem>();
                foreach (var entity in ltCurrent)
                {
                    var item = new Models.OemProductMain.Output.ListItem();
                    // 一般C端前台輔具Item
                    ConvertHelper.Reflection<Models.OemProductMain.Output.ListItem, OemProductMain>(item, entity);
                    if (ltStocks != null)
                    {
                        // OemProductMain.Stocks (available + reserved)
                        item.Stocks = new List<Core.Models.Product.StockItem>();

                        var ltAvailable = ltStocks.Where(o => o.ProductId == entity.Id).ToList();

                        #region 這個產品有寬度屬性
                        // Per-seat-width branch: one entry per attribute, limited to the requested
                        // SeatWidthAttrs when any are given.
                        if (seatWidthAttrIds.Contains(entity.CategoryId))
                        {
                            item.SeatWidthAttrs = new List<Core.Models.Product.AttributesItem>();

                            #region 依搜尋條件來取得 StockItem 並建立屬性所需欄位
                            foreach (var attrObj in ltAttributes)
                            {
                                // 一般C端前台輔具屬性SeatWidthAttrItem
                                if (   postBody.SeatWidthAttrs == null
                                    || postBody.SeatWidthAttrs.Count == 0
                                    || (postBody.SeatWidthAttrs != null && postBody.SeatWidthAttrs.Count > 0 && postBody.SeatWidthAttrs.Contains(attrObj.Id)))
                                {
                                    if (ltAvailable != null && ltAvailable.Count > 0)
                                    {
                                        // Counts this product's available units that carry the
                                        // attribute. For example, 5 available units with 2 at
                                        // attribute 10 give AvailableQty 2 for attribute 10.
                                        var stockObj = new Core.Models.Product.AttributesItem
                                        {
                                            Id             = attrObj.Id,
                                            Name           = attrObj.Name,
                                            AvailableQty   = ltAvailable.Where(o => o.SeatWidthAttrId == attrObj.Id).Count()
                                        };
                                        // Echoes back the caller's already-picked stocks for this
                                        // product and width, so the picker can show current
                                        // selections.
                                        if (postBody.Stocks != null && postBody.Stocks.Count > 0)
                                            stockObj.Stocks = postBody.Stocks.Where(o => o.ProductId == entity.Id && o.SeatWidthAttrId == attrObj.Id).ToList();

                                        // Widths with no available units are left out, so a
                                        // product with no stock gets an empty SeatWidthAttrs list.
                                        if (stockObj.AvailableQty > 0) // 有可用庫存才Push到"SeatWidthAttrs"
                                            item.SeatWidthAttrs.Add(stockObj);
                                    }
                                }
                            }
                            #endregion
                        }
                        #endregion
                        #region 一般產品
                        else
                        {
                            #region 依搜尋條件來取得 StockItem 並建立屬性所需欄位
                            // Other products get one count of all their available units, and the
                            // picked stocks for the product are echoed back.
                            item.AvailableQty = ltAvailable.Count();

                            if (postBody.Stocks != null && postBody.Stocks.Count > 0)
                                item.Stocks = postBody.Stocks.Where(o => o.ProductId == entity.Id).ToList();
                            #endregion
                        }
                        #endregion
                    }
                    ltResult.Add(item);
                } // foreach(... in ltCurrent)

                // Wraps the page items with the total count, current page and page size.
                return ConvertHelper.GetPageList(ltResult, totalCount, postBody.CurrentPage, postBody.PageSize);
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
            }
        }

        /// <summary>
        /// 產品挑選-依『產品ID, 尺寸(選填)』取備貨可出貨產編清單
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="attrId"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetAvailableStockList([FromQuery] long productId, [FromQuery] long? attrId)
        {
            // Returns the stock service's available units for one product, optionally narrowed by
            // attrId, without changes.
            List<AvailableItem>? ltAvailableStock = await _stockService.GetAvailableStockList(productId, attrId);
            return ltAvailableStock;
        }
        #endregion
        /// <summary>
        /// 供前端用的, 不入虖
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> CalculateFreightage([FromBody] Models.Oem.OrderMain.Input.HandleFreight postBody)
        {
            // Computes freight for an unsaved order and returns the request body with freight
            // filled in; nothing is written to the database.
            Velvevio.Debug.AppendLog("===== OemOrderController.CalculateFreightage =====", true);
            
            try
            {
                // Reset first, so a request without details returns a header freight of 0.
                postBody.MainObj.Freightage = 0;
            
                if (postBody.ltDetails != null && postBody.ltDetails.Count > 0)
                {   
                    // Builds temporary detail entities holding only the fields that
                    // HandleFreightage and the matching below need.
                    var ltDetailEntities = postBody.ltDetails.Select(o => new OemOrderDetail {
                        ProductId        = o.ProductId,
                        SeatWidthAttrId  = o.SeatWidthAttrId,
                        Freightage       = o.Freightage
                    }).ToList();

                    Velvevio.Debug.AppendLog(JsonHelper.ToJson(ltDetailEntities), true);
                    var returnObj = await _oemService.HandleFreightage(postBody.MainObj.OemMarketId, 
                                                                         postBody.MainObj.Delivery.ZipCode,
                                                                         ltDetailEntities);
                    ltDetailEntities = returnObj;

                    foreach (var item in postBody.ltDetails)
                    {
                        // Copies each computed freight back to the request line with the same
                        // ProductId and SeatWidthAttrId. Lines without a match keep the freight
                        // they were sent with.
                        var obj =  ltDetailEntities.FirstOrDefault(o => {
                            if (o.ProductId == item.ProductId)
                            {
                                long? id1 = o.SeatWidthAttrId, id2 = item.SeatWidthAttrId;
                                return id1 == id2; // null代表一條腿
                            }
                            return false;
                        });
                        if (obj != null)
                            item.Freightage = obj.Freightage;
                    }
                    // As with stored orders, the header freight is the largest line freight; lines
                    // of 50 and 90 give 90.
                    postBody.MainObj.Freightage = postBody.ltDetails.Max(o => o.Freightage);
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString(), true); throw;
            }
            Velvevio.Debug.AppendLog("----- OemOrderController.CalculateFreightage End -----", true);
            return postBody;
        }
        
        #region QC
        // Moves the packing row from 待出貨 to 已出貨 and stamps QcDate with local time. Any other
        // status throws Shipment_PackingError. A missing order or packing row returns Ok with no
        // change.
        [HttpPatch]
        public async Task<IActionResult> ConfirmQC([FromQuery] long id)
        {
            var oemMain = await _oemService.CheckAndGetOemOrderMain(id);
            if (oemMain != null)
            {
                var packingMain = await _packingService.GetOneByOrderId(oemMain.Id, Core.Enums.Packing.Type.代工);
                if (packingMain != null)
                {
                    if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.待出貨)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                    packingMain.EN_Status = (short)Core.Enums.Packing.Status.已出貨;
                    packingMain.QcDate    = System.DateTime.Now;
                    await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);
                }
            }
            return Ok();
        }

        // Reverses ConfirmQC: only a packing row in 已出貨 returns to 待出貨, and QcDate is cleared so
        // that Update and Delete are allowed again.
        [HttpPatch]
        public async Task<IActionResult> RestoreQC([FromQuery] long id)
        {
            var oemMain = await _oemService.CheckAndGetOemOrderMain(id);
            if (oemMain != null)
            {
                var packingMain = await _packingService.GetOneByOrderId(oemMain.Id, Core.Enums.Packing.Type.代工);
                if (packingMain != null)
                {
                    if (packingMain.EN_Status != (short)Core.Enums.Packing.Status.已出貨)
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PackingError);
                    packingMain.EN_Status = (short)Core.Enums.Packing.Status.待出貨;
                    packingMain.QcDate    = null;
                    await _packingMainRepo.UpdateAsync(packingMain, _admin.Id);
                }
            }
            return Ok();
        }
        #endregion
    }
}
