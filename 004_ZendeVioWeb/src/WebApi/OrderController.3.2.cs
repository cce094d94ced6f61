/*
 * Checks and records the stock picked for an order being created, and serves order lists, counts
 * and details limited to what the calling user may see. checkRelationsStocks checks the stock
 * picked for a cart item's gifts, bundles, supplies or additions against the needed quantity and
 * the store's stock. HandleShipTransferMain adds detail-stock links and stock-log requests to
 * lists the caller owns, then updates the order detail. AdjustmentStoreOrders looks for stock that
 * two new links share and tries to move an older order's claim on it. The GET endpoints start from
 * QueryOrderMainQueryWithUser, then page, count or expand a single order.
 */
using Velvevio;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq.Expressions;

using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Velvevio;
using Newtonsoft.Json;
using Microsoft.AspNetCore.StaticFiles;

using ZendeVio.Web.Models.Stock;


using ZendeVio.Core.Models;
using ZendeVio.Web.Utility;
using ZendeVio.Web.Models.Cart.Output;
using System.Transactions;
using ZendeVio.Core.Models.Order;
using Microsoft.Extensions.Configuration;
using ZendeVio.Web.Models.Store;


using ZendeVio.Services.PaymentProviderServices.Models;
using ZendeVio.Services.PaymentProviderServices.MerchantOrder;
using ZendeVio.Core.Models.PaymentProviderLog;
using ZendeVio.Core.Models.KvPaymentMethod;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Models.SplitCode;
using ZendeVio.Web.Models.OrderDetail;
using ZendeVio.Core.Models.OrderDetailStock;
using ZendeVio.Core.Models.StockService.Input;
using ZendeVio.Web.Models.OrderMain;
using ZendeVio.Core.Models.StoreInventory;
using ZendeVio.Services.PaymentProviderServices;
using ZendeVio.Core.Models.OrderStore;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Core.Models.Carts;
using ZendeVio.Adapters.Gateway;
using ZendeVio.Core.Models.TransferMigrate;
using ZendeVio.Core.Models.ProductRelation;
using ZendeVio.Core.Models.OrderAddressProxy;
using ZendeVio.Core.Models.SystemSetting;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        #region Privates
        /// <summary>
        /// Throws a Shipment_PickError or Shipment_StockError CustomException on the first check
        /// that fails and returns normally when all pass. It writes to the database only by
        /// reading; its one side effect is adding rows to the caller's ltDetailStockAll list.
        /// </summary>
        private async Task checkRelationsStocks(CartItem cartItemObj, List<Stock> ltStoreStockAll, List<OrderDetailStock> ltDetailStockAll, ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType)
        {
            // Only the four buy types below choose a list. Any other enBuyType leaves this null,
            // so the method returns without checking anything.
            List<ZendeVio.Core.Models.ProductRelation.ListItem>? ltRelations = null;
            if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Gift) { ltRelations = cartItemObj.ltGifts; }
            if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Bundle) { ltRelations = cartItemObj.ltBundles; }
            if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Supply) { ltRelations = cartItemObj.ltSupplies; }
            if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Addition) { ltRelations = cartItemObj.ltAdditions; }

            // A null or empty relation list is not an error; there is simply nothing to check.
            if (ltRelations != null && ltRelations.Count > 0)
            {
                foreach (var relationObj in ltRelations)
                {
                    // Only relations whose product type is 100 are checked. Relations of any other
                    // type are skipped even if stock was picked for them.
                    if (relationObj.EN_ProductType == 100)
                    {
                        // Gifts and bundles scale with the parent cart quantity: BundleQty 2 and
                        // cart Qty 3 need exactly 6 picked stocks. Supplies and additions use
                        // their own BuyQty and ignore the cart quantity.
                        int neeedQty = 0;
                        if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Gift) { neeedQty = relationObj.BundleQty * cartItemObj.Qty; }
                        if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Bundle) { neeedQty = relationObj.BundleQty * cartItemObj.Qty; }
                        if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Supply) { neeedQty = relationObj.BuyQty; }
                        if (enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.Addition) { neeedQty = relationObj.BuyQty; }
                        // A needed quantity of zero or less skips every stock check for this
                        // relation.
                        if (neeedQty > 0)
                        {
                            if (relationObj.Stocks == null || relationObj.Stocks.Count == 0)
                            {
                                Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.PickQtyError, checkRelationsStock, {enBuyType.ToString()}, 未選擇出貨產編", true);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PickError);
                            }
                            // The count must match exactly, so picking too many fails the same way
                            // as picking too few.
                            if (neeedQty != relationObj.Stocks.Count)
                            {
                                Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.PickQtyError, checkRelationsStock, {enBuyType.ToString()}, 已選擇的數量與租借數量不符", true);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_PickError);
                            }

                            //check stock
                            if (ltStoreStockAll != null && ltStoreStockAll.Count > 0)
                            {
                                //如果存在多筆訂單detail子訂單, 需多抓出, 確保庫存必定找的到
                                var ltDetailStockSameAll = ltDetailStockAll;
                                // Loads every order-detail-stock row that is not deleted and
                                // already points at one of this relation's picked stocks. The
                                // Contains over the picked ids becomes a single IN query, which
                                // runs once per relation.
                                var ltExtra = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null &&
                                                                    relationObj.Stocks.Select(s => s.Id).Contains(r.StockId)).ToListAsync();
                                // ltDetailStockSameAll is the same list object as
                                // ltDetailStockAll, so these rows are added to the caller's list.
                                // They stay there for later relations and for the caller, and the
                                // lookup below finds them.
                                ltDetailStockSameAll.AddRange(ltExtra);

                                // Each picked stock must pass three checks in order: it is in the
                                // store stock list, its property number matches, and some
                                // order-detail-stock row links to it.
                                foreach (var stockObj in relationObj.Stocks)
                                {
                                    //庫存存在
                                    var stockTemp = ltStoreStockAll.FirstOrDefault(o => o.Id == stockObj.Id);
                                    // Matched by Id only; the property number is compared
                                    // separately on the next check.
                                    if (stockTemp == null)
                                    {
                                        Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.Shipment_StockError, checkRelationsStock, {enBuyType.ToString()}, 無可出貨產編: {stockObj.PropertyNo}", true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                    }

                                    //產編相同
                                    if (stockTemp.PropertyNo != stockObj.PropertyNo)
                                    {
                                        Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.Shipment_StockError, checkRelationsStock, {enBuyType.ToString()}, " +
                                                                        $"出貨產編有誤: {stockTemp.PropertyNo} ≠ {stockObj.PropertyNo}", true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                    }

                                    //訂單子單存在
                                    var orderDetailSameStock = ltDetailStockAll.FirstOrDefault(o => o.StockId == stockObj.Id);
                                    // Searches ltDetailStockAll, which now also holds the rows
                                    // just loaded from the database.
                                    if (orderDetailSameStock == null)
                                    {
                                        Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.Shipment_StockError, checkRelationsStock, {enBuyType.ToString()}, " +
                                                                        $"找不到原始子訂單（展示用）: {stockObj.PropertyNo}", true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                    }
                                }
                            }
                            else
                            {
                                // Reached when a relation needs picked stock but the store stock
                                // list is null or empty.
                                Velvevio.Debug.AppendLog($"======OrderController.Create======ASE.Shipment_StockError, checkRelationsStock, {enBuyType.ToString()}, 無門市庫存資料", true);
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does not save the detail-stock links or stock logs. It appends them to
        /// ltCreateOrderDetailStocks and ltCreateStockLogs, and the caller must save them. The
        /// transfer detail and the order detail update are saved here right away.
        /// </summary>
        private async Task HandleShipTransferMain(CartItem cartItem, User userObj, List<Stock> ltStoreStockAll, OrderMain orderMainObj, OrderDetail orderDetailObj, TransferMain? transferMainObj,
         List<OrderDetailStock> ltCreateOrderDetailStocks, List<ZendeVio.Core.Models.StockService.Input.Create> ltCreateStockLogs)
        {
            //使用調撥明細功能
            if (transferMainObj != null)
            {
                // The transfer detail copies the order detail's product and quantity and links the
                // transfer to that detail.
                TransferDetail transferDetail = new()
                {
                    TransferId = transferMainObj.Id,
                    OrderDetailId = orderDetailObj.Id,
                    ProductId = orderDetailObj.ProductId,
                    Qty = orderDetailObj.Qty,
                };
                // The negated user id is passed as the repository's second argument, the same
                // pattern every repository call in this file uses.
                await _transferDetailRepo.AddAsync(transferDetail, -userObj.Id);
                Velvevio.Debug.AppendLog($">>ADD NEW transfer DETAIL<< {JsonHelper.ToJson(transferDetail)}", true);
            }

            //handle stocks
            if (cartItem.EN_ProductType == 100 && cartItem.Stocks != null && cartItem.Stocks.Count > 0 && ltStoreStockAll != null && ltStoreStockAll.Count > 0)
            {
                // A picked stock that is not in ltStoreStockAll is skipped without error.
                // checkRelationsStocks is where missing stock causes a failure.
                foreach (var stockObj in cartItem.Stocks)
                {
                    // Each stock found adds one link row and one stock-log request with status
                    // 400. Both carry the order and detail ids, and the log uses the order's owner
                    // store.
                    var stockFound = ltStoreStockAll.Where(o => o.Id == stockObj.Id).FirstOrDefault();
                    if (stockFound != null)
                    {
                        //新產編
                        ltCreateOrderDetailStocks.Add(new OrderDetailStock
                        {
                            OrderDetailId = orderDetailObj.Id,
                            StockId = stockFound.Id,
                        });

                        //產編
                        ltCreateStockLogs.Add(new Core.Models.StockService.Input.Create()
                        {
                            StockId = stockFound.Id,
                            Status = 400, //庫存狀態-預約
                            Memo = $"調撥-門市庫存轉客人租用",
                            OrderMainId = orderMainObj.Id,
                            OrderDetailId = orderDetailObj.Id,
                            StoreId = orderMainObj.OwnerStoreId,
                        });
                    }
                }
            }

            //沿用原始子訂單：改狀態
            orderDetailObj.EN_Status = 700;
            // Runs whether or not a transfer main was given or any stock matched, so the detail is
            // always set to status 700 and saved.
            await _orderDetailRepo.UpdateAsync(orderDetailObj, -userObj.Id);
            Velvevio.Debug.AppendLog($">>UPDATE ORDER DETAIL<<, {JsonHelper.ToJson(orderDetailObj)}", true);
        }

        /// <summary>
        /// Does nothing unless two entries in ltNewOrderDetailStocks share a StockId. For each such
        /// pair it either hands the stock's earlier order to CheckInventoryTransfer or throws
        /// Shipment_StockError.
        /// </summary>
        private async Task AdjustmentStoreOrders(long storeId, User userObj, List<OrderDetailStock> ltNewOrderDetailStocks)
        {
            //重複
            var dup = ltNewOrderDetailStocks
                .SelectMany((o, i) => ltNewOrderDetailStocks.Skip(i + 1), (a, b) => (a, b))
                .Where(x => x.a.StockId == x.b.StockId);

            if (dup.Any())
            {
                // Every StockId chosen in this batch, duplicates included. Inventory rows for
                // these stocks are excluded from the replacement candidates.
                var selectedStockIDs = ltNewOrderDetailStocks.Select(o => o.StockId);
                // Loaded once for the store and shared by every duplicate pair handled in the
                // loop.
                var storeInventories = await _productService.GetStoreInventories(storeId);

                //確認重複，門市庫存是否足夠
                foreach (var item in dup)
                {
                    // Candidate replacement rows are the store inventory rows that are not chosen
                    // in this batch and whose status converts to one of these four values.
                    var extraGoodStatus = new List<StockAttr.Status> { StockAttr.Status.NotYetShip, StockAttr.Status.InDockUse, StockAttr.Status.AfterUse, StockAttr.Status.Return };
                    // Despite its name, this holds inventory rows, not ids.
                    var extraStockIDs = storeInventories
                           .Where(o => !selectedStockIDs.Contains(o.StockId))
                           .Where(o => extraGoodStatus.Contains(ZendeVio.Core.Helpers.EnumHelper.ToEnum<StockAttr.Status>(o.Status)))
                           .ToList();

                    //舊訂單目標出貨產編是否劃撥
                    var oldOrder = storeInventories
                                        .Where(o => o.OrderMainId != -1 && o.OrderDetailId != -1)
                                        .Where(o => o.StockId == item.b.StockId).FirstOrDefault();
                    // The stock must already be tied to an order, meaning both the main and detail
                    // ids differ from -1. Otherwise the duplicate cannot be resolved and the
                    // method throws.
                    if (oldOrder != null)
                    {
                        //庫存可調整就處理
                        await ModifyOrderController.CheckInventoryTransfer(oldOrder.OrderMainId, oldOrder.OrderDetailId,
                                 storeInventories, extraStockIDs, _orderMainRepo, _orderDetailRepo, _orderDetailStockRepo);
                    }
                    else
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                    }
                }
            }
        }

        #endregion

        #region Queries
        /// <summary>
        /// Fetches the user again and filters out soft-deleted orders. User types 100 and 300 see
        /// only their own orders. Type 200 sees orders with source 200 that belong to its store.
        /// Any other type matches no rows. The query is returned unexecuted, so callers can add
        /// filters.
        /// </summary>
        private async Task<IQueryable<OrderMain>> QueryOrderMainQueryWithUser()
        {
            var userObj = await CheckAndGetUser();

            IQueryable<OrderMain> query = _orderMainRepo.ReadOnly()
                                                        .Where(r => r.DeleteDatetime == null &&
                                                        (//顧客
                                                        userObj.Type == 100 && r.UserId == userObj.Id ||
                                                        //廠商
                                                        userObj.Type == 300 && r.UserId == userObj.Id ||
                                                        //門市
                                                        userObj.Type == 200 && r.EN_Source == 200 && r.OwnerStoreId == userObj.StoreId));
            return query;
        }
        #endregion

        #region Get Method
        //====================================================================
        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage,
                                                        [FromQuery] int pageSize,
                                                        [FromQuery] int? status = default,
                                                        [FromQuery] string? keyword = null)
        {
            // When no user is found, the method returns an empty success result instead of a paged
            // list.
            var result = new OutputBase();

            var userObj = await CheckAndGetUser();

            if (userObj != null)
            {
                var query = await QueryOrderMainQueryWithUser();
                // The order is set before filtering; the Where calls added later keep this
                // ordering.
                query = query.OrderByDescending(o => o.UpdateDatetime);

                //篩選條件
                if (status != null)
                {
                    // The nullable int is cast straight to the status enum, so an unknown number
                    // just matches nothing.
                    query = query.Where(o => o.EN_Status == (Core.Enums.OrderMain.Status)status);
                }

                // Keyword search matches part of either the order number or the payment provider
                // trade number.
                if (!String.IsNullOrEmpty(keyword))
                {
                    query = query.Where(o => o.OrderNo.Contains(keyword) || o.PaymentProviderTradeNo.Contains(keyword));
                }

                // Counts the filtered rows before paging, so the count is the total over all
                // pages.
                var count = query.Count();
                // Pages start at 1: currentPage 3 with pageSize 20 skips 40 rows and takes the
                // next 20.
                var ltItems = await query
                                    .Skip((currentPage - 1) * pageSize)
                                    .Take(pageSize)
                                    .ToListAsync();

                // All stores and merchants are loaded in full and joined in memory for the page's
                // rows.
                var ltStores = await _storeService.GetStoresAll();
                var ltMerchants = await _productService.GetMerchants();

                // For store users, the owner store name is blank on orders from another store, and
                // otherwise it is the store name only. Other users see "Code InvoiceCode", or
                // "Code Name" when the invoice code is empty. For example, code A01 with name
                // North and no invoice code gives "A01 North". Merchant store names for the order
                // are joined with commas, and a null name becomes an empty string.
                var Items = ltItems.Select(o => new MainItem
                {
                    ProDisplay = EnumHelper.GetDescription<SystemSetting.OrderSource>(o.EN_Source),
                    Id = o.Id,
                    EN_Status = (int)o.EN_Status,
                    OrderNo = o.OrderNo,
                    PaymentProviderTradeNo = o.PaymentProviderTradeNo,
                    OwnerStoreId = o.OwnerStoreId,
                    OwnerStoreName = userObj.Type == 200 && o.OwnerStoreId != userObj.StoreId ? "" : ltStores.Where(x => x.Id == o.OwnerStoreId).Select(s =>
                                           userObj.Type == 200 ? s.Name : (String.IsNullOrEmpty(s.InvoiceCode) ? $"{s.Code} {s.Name}" : $"{s.Code} {s.InvoiceCode}")).FirstOrDefault(),
                    HireStartDate = o.HireStartDate,
                    HireEndDate = o.HireEndDate,
                    CreateDatetime = o.CreateDatetime,
                    MerchantStoreNames = String.Join(",", ltMerchants.Where(x => x.OrderId == o.Id).Select(x => x.StoreName == null ? "" : x.StoreName))
                });

                return Ok(result.Success(new
                {
                    Count = count,
                    List = Items
                }));
            }

            return result.Success();
        }

        //====================================================================
        [HttpGet]
        public async Task<object> GetCount()
        {
            // Each property below runs its own count query over the user-scoped orders, which
            // makes six database round trips in total.
            OutputBase result = new OutputBase();

            var userObj = await CheckAndGetUser();

            if (userObj != null)
            {
                var query = await QueryOrderMainQueryWithUser();

                return Ok(result.Success(new
                {
                    ToBeContinued = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.ToBeContinued).Count(),
                    AftercareModify = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.AftercareModify).Count(),
                    Progress = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.Progress).Count(),
                    Return = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.Return).Count(),
                    Done = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.Done).Count(),
                    Cancel = query.Where(x => x.EN_Status == Core.Enums.OrderMain.Status.Cancel).Count()
                }));
            }
            return result.Success();
        }

        //====================================================================
        [HttpGet]
        public async Task<object> GetOne([FromQuery] long id)
        {
            // Returns the built item itself, not a wrapped OutputBase, and returns null when there
            // is no user.
            var userObj = await CheckAndGetUser();

            if (userObj != null)
            {
                var query = await QueryOrderMainQueryWithUser();

                // The id is looked up inside the user-scoped query, so an order the user may not
                // see gives RecordNotExist, the same as a missing order.
                var entity = await query.FirstOrDefaultAsync(x => x.Id == id);

                if (entity == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecordNotExist);
                }

                var storeWithMarket = await _storeService.GetStoreWithMarket(entity.OwnerStoreId);
                bool isCodConsumableFee = false;
                bool isCodFreight = false;
                // Both COD flags stay false unless the order has a positive owner store, that
                // store is found, and the order source is 200.
                if (entity.OwnerStoreId > 0 && storeWithMarket != null && entity.EN_Source == 200)
                {
                    isCodConsumableFee = storeWithMarket.Is_CodConsumableFee == 1;
                    isCodFreight = storeWithMarket.Is_CodFreight == 1;
                }

                //主訂單
                ZendeVio.Web.Models.OrderMain.Item orderObj = new ZendeVio.Web.Models.OrderMain.Item();
                // Copies the entity's values onto the output item. The COD flags and the details
                // wrapper are then set after the copy.
                ConvertHelper.Reflection(orderObj, entity);
                orderObj.IsCodConsumableFee = isCodConsumableFee;
                orderObj.IsCodFreight = isCodFreight;
                orderObj.Details = new DetailItemCharge()
                {
                    List = new List<Models.OrderDetail.Item>(),
                    IsCodConsumableFee = isCodConsumableFee,
                    IsCodFreight = isCodFreight
                };

                //子訂單
                var ltDetailAll = await _orderService.GetOrderDetails(id);
                if (ltDetailAll != null && ltDetailAll.Count > 0)
                {
                    var ltAttributes = await _productService.GetProductAttributes();
                    // Only details whose ParentProductId is -1 become top-level items. They are
                    // sorted by start date, then end date, then product name.
                    foreach (var item in ltDetailAll.Where(o => o.ParentProductId == -1).ToList()
                                                .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName))
                    {
                        ZendeVio.Web.Models.OrderDetail.Item detailItem = new Models.OrderDetail.Item();
                        ConvertHelper.Reflection(detailItem, item);
                        detailItem.IsCodConsumableFee = isCodConsumableFee;
                        if (detailItem.SeatWidthAttrId > 0)
                        {
                            // The seat width name comes from product attributes of type 100 with
                            // the matching id. If none is found, the name is left unset.
                            var attr = ltAttributes.FirstOrDefault(o => o.EN_Type == 100 && o.Id == detailItem.SeatWidthAttrId);
                            if (attr != null) { detailItem.SeatWidthAttrName = attr.Name; }
                        }

                        // Child details are matched to this item by its ProductId. SubDetail then
                        // sorts them into the four buy-type lists.
                        var ltDetailsSub = ltDetailAll.Where(o => o.ParentProductId == item.ProductId).ToList();

                        ZendeVio.Core.Helpers.OrderHelper.TransformTo.SubDetail subDetail = new();
                        subDetail.mainDetailItem = item;
                        subDetail.ltDetailAll = ltDetailsSub;
                        detailItem.ltGifts = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.Gift);
                        detailItem.ltBundles = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.Bundle);
                        detailItem.ltSupplies = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.Supply);
                        detailItem.ltAdditions = subDetail.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.Addition);

                        orderObj.Details.List.Add(detailItem);
                    }
                }

                //外部取得配送Obj
                orderObj.Delivery = await _orderService.GetDeliveryObj(orderObj.Id);

                //外部取得發票Obj
                orderObj.Invoice = await _orderService.GetInvoiceObj(entity);

                //取得契約書數量
                orderObj.Contracts = await _orderContractRepo.ReadOnly().Where(r => r.OrderId == orderObj.Id && r.DeleteDatetime == null).CountAsync();

                return orderObj;
            }

            return null;
        }
        #endregion
    }
}
