/*
 * Creates a rental order from a posted cart. It first validates the caller, the tenant details,
 * product availability and stock, then writes the order and all of its related rows inside one
 * transaction. Validation runs before any order data is written, and each failure is recorded
 * through CreateExceptionLog and raised as a CustomException carrying an ApiStatus code. Required
 * quantities for main products and their related gift, bundle, supply and addition products are
 * merged per product id and compared with the available counts that the cart items record in a
 * shared dictionary. Store staff shipping from store stock must also pick concrete stock items,
 * which are matched against the store's stock and its existing display order links. The write
 * phase adds the order header, addresses, an optional transfer record, detail rows, stock logs and
 * detail-to-stock links, marks the cart rows deleted and adjusts store display orders before the
 * TransactionScope completes.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Freight;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.ProductRelation;
using ZendeVio.Core.Models.StockService.Input;
using ZendeVio.Web.Helpers.Order;
using ZendeVio.Web.Models.Cart;
using ZendeVio.Web.Models.Cart.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using static ZendeVio.Core.Enums.OrderDetail;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// 建立訂單
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> Create([FromBody] OrderInfo postBody)
        {
            // CheckAndGetUser resolves the caller; when it yields null, the whole body is skipped
            // and the action returns null instead of throwing.
            Core.Models.User userObj = await CheckAndGetUser();
            if (userObj != null)
            {
                //================================ 檢查購物車
                if (postBody.ltCartItems == null || postBody.ltCartItems.Count == 0)
                {
                    // Every validation failure below follows this pattern: log under the caller's
                    // id with an ASE tag, then throw a CustomException with the matching
                    // ApiStatus. No order rows have been written yet, so these throws leave no
                    // partial order behind.
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 購物車不可為空");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }

                // These trace lines only record the caller type, the store id and the raw posted
                // body; no later logic reads them.
                Velvevio.Debug.AppendLog("=====================================================================================");
                Velvevio.Debug.AppendLog("=== OrderController.Create === User: " + userObj.enType.ToString() + ", StoreId: " + userObj.StoreId.ToString());
                Velvevio.Debug.AppendLog(postBody.ToJson(), false);

                // TenantName is required for every user type, but only a null value fails here, so
                // an empty string still passes.
                if (postBody.TenantName == null)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantName");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistTenant);
                }
                // Email is required only for Customer and Official callers; store staff orders
                // later take the staff username as the order email.
                if (userObj.enType == User.Type.Customer || userObj.enType == User.Type.Official)
                {
                    if (postBody.Email == null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-Email");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistTenant);
                    }
                }
                // TenantMobile is required for every caller and, like TenantName, is rejected only
                // when null.
                if (postBody.TenantMobile == null)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantMobile");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistTenant);
                }
                // Any caller other than Store staff must send a TenantZipCode; unlike the name and
                // mobile checks, an empty string is rejected as well.
                if (userObj.enType != User.Type.Store) // 會員（一般客戶、行政人員）
                {
                    if (postBody.TenantZipCode == null || postBody.TenantZipCode.Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantZipCode");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistTenant);
                    }
                }

                //================================ 檢查庫存

                long storeUserId = -1;
                // storeUserId stays -1 for non-store callers and becomes the staff member's
                // StoreId otherwise. It is passed as the store argument to the relation, stock,
                // product and freight lookups below.
                if (userObj.enType == User.Type.Store) // 門市店員
                {
                    storeUserId = userObj.StoreId;
                }

                // Holds one entry per product demand, with main products first and relation
                // products appended later. Duplicate product ids are allowed here and are merged
                // before the stock check.
                List<ProductQtyItem> ltRequiredQtys = new List<ProductQtyItem>();

                #region === 購物車數量 ===

                // Ids of the main cart products only; relation product ids are gathered separately
                // and combined with these for the later product and stock lookups.
                List<long> productMainIds = postBody.ltCartItems.Select(x => x.ProductId).ToList();

                // This first lookup is limited to Online status and passes -1 as the store
                // argument, so it only verifies that the carted main products are on sale. The
                // product data used for pricing is read again further down, with storeUserId and
                // no status filter.
                var ltProducts = await _productService.GetList(productMainIds, -1, Core.Enums.Product.Status.Online);
                // An empty result means none of the carted products is online, which is reported
                // as an empty cart rather than as a missing product.
                if (ltProducts == null || ltProducts.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 檢查是否上架，產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }
                foreach (CartItem cartItem in postBody.ltCartItems)
                {
                    // A carted product missing from the online list aborts the order with
                    // NotExistProduct, so one offline item rejects the whole cart.
                    ProductMain tmpProductObj = ltProducts.FirstOrDefault(o => o.Id == cartItem.ProductId);
                    if (tmpProductObj == null) // 新增品項
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.NotExistProduct, NotExistProduct: " + cartItem.ProductId.ToString() + ", " + cartItem.ProductCode);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                    }

                    // 只記錄產品本身的需求數量
                    // 關聯商品的需求數量在下方 #region === 關聯商品 === 中處理
                    ltRequiredQtys.Add(new ProductQtyItem()
                    {
                        ProductId = cartItem.ProductId,
                        SeatWidthAttrId = cartItem.SeatWidthAttrId,
                        Qty = cartItem.Qty,
                        ProductCode = cartItem.ProductCode,
                        ProductType = cartItem.EN_ProductType
                    });
                }

                #endregion

                #region === 關聯商品 ===

                // The wheelchair category id is used in each cart item's relation quantity
                // calculation and is later handed to the relation detail builder.
                long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();
                List<long> relationProductIds = new List<long>();
                // Relation rows for all main products are read at once for the given store; each
                // cart item then selects its own rows from this shared list.
                List<ListItem> ltRelationsAll = await _productService.GetProductRelationList(productMainIds, storeUserId);
                if (ltRelationsAll == null)
                {
                    // With no relation data at all, the order is rejected only if some cart item
                    // buys supplies or additions; gift and bundle entries are not counted in this
                    // sum.
                    if (postBody.ltCartItems.Sum(o => o.ltSupplies.Sum(c => c.BuyQty) + o.ltAdditions.Sum(d => d.BuyQty)) > 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.RelationErrorCart, 關聯商品錯誤（無關連商品）");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                    }
                }
                else
                {
                    foreach (CartItem cartItem in postBody.ltCartItems)
                    {
                        // Each cart item contributes the ids and required quantities of its
                        // related products, both derived from the shared relation list; the
                        // wheelchair category id takes part in the quantity calculation.
                        relationProductIds.AddRange(cartItem.GetRelationProductIds(ltRelationsAll));
                        ltRequiredQtys.AddRange(cartItem.GetltRequiredQtys(ltRelationsAll, wheelchairCateId));
                    }
                    // Removes repeated ids when several cart items reference the same related
                    // product.
                    relationProductIds = relationProductIds.Distinct().ToList(); // 關聯商品編號
                }

                #endregion

                // 檢查庫存數量
                // 沒有足夠庫存/超過租期的，提供替代商品
                // 相同【產品編號】的【需求數量】，加總起來處理
                ltRequiredQtys = ltRequiredQtys
                    .GroupBy(o => o.ProductId)
                    .Select(g => new ProductQtyItem()
                    {
                        ProductId = g.Key,
                        SeatWidthAttrId = g.First().SeatWidthAttrId,
                        Qty = g.Sum(o => o.Qty),
                        ProductCode = g.First().ProductCode,
                        ProductType = g.First().ProductType
                    })
                    .ToList();

                // 取得該會員的現有庫存
                List<Core.Entities.Stock> ltStoreStockAll = await _stockService.GetStoreStocks(storeUserId);

                // ltRequiredQtys has just been merged per product id. For example, main product 10
                // with Qty 2 and a relation entry for product 10 with Qty 1 become one entry with
                // Qty 3, keeping the seat width, code and type of the first entry. ltStoreStockAll
                // above holds the stock read for storeUserId. ltDetailStockAll collects existing
                // detail-to-stock links for stock items that store staff pick, and is filled only
                // on the store shipping path.
                List<Core.Entities.OrderDetailStock> ltDetailStockAll = new List<Core.Entities.OrderDetailStock>();

                // This is the union of main and relation ids without duplicates. It feeds the full
                // product read, the Warehouse-status stock read and the reserved-detail read.
                List <long> productIdsAll = new List<long>(); // 所有產品編號（含關聯商品）
                productIdsAll.AddRange(productMainIds); // 主商品
                productIdsAll.AddRange(relationProductIds); // 關聯商品編號
                productIdsAll = productIdsAll.Distinct().ToList();

                // The second product read covers all carted and related products for this store
                // with no status filter. An empty result means EmptyCart, while a single missing
                // product is caught per cart item below.
                List<Core.Entities.ProductMain> ltProductAll = await _productService.GetList(productIdsAll, storeUserId, null);
                if (ltProductAll == null || ltProductAll.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
                }

                // 取得總庫存
                List<Core.Entities.Stock> ltAvailableStockAll = await _stockService.GetStocks(productIdsAll, Core.Enums.Stock.Status.Warehouse, storeUserId);
                // 取得所有租期內，被預約的庫存項目
                List<Core.Entities.OrderDetail> ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productIdsAll);
                // Filled per cart item by SetdcAvailableQtys from the Warehouse-status stock and
                // the reserved details read just above. The required-quantity check later indexes
                // this dictionary directly by product id, so every product in ltRequiredQtys must
                // have an entry by then; a missing key would throw.
                Dictionary<long, int> dcAvailableQtys = new Dictionary<long, int>(); // 實際可用數量（減掉預約的數量）

                foreach (CartItem cartItem in postBody.ltCartItems)
                {
                    #region === 庫存檢查 ===

                    // Looks up the full product record from the unfiltered list. SetttingPrice,
                    // SetdcAvailableQtys and the product type check below all need this record.
                    Core.Entities.ProductMain tmpProductObj = ltProductAll.FirstOrDefault(o => o.Id == cartItem.ProductId);
                    if (tmpProductObj == null) // 新增品項
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.NotExistProduct, NotExistProduct: " + cartItem.ProductId.ToString() + ", " + cartItem.ProductCode);
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                    }

                    // Runs for every cart item before the write phase, where each order detail
                    // copies UnitPrice, Deposit, fees and Cost from the cart item.
                    cartItem.SetttingPrice(tmpProductObj);
                    // Receives the shared dictionary together with the relation list, the
                    // warehouse stock and the reserved details, so available counts can be
                    // recorded for this item's products.
                    cartItem.SetdcAvailableQtys(tmpProductObj, dcAvailableQtys, ltRelationsAll, ltAvailableStockAll, ltReservedDetailAll);

                    #endregion

                    #region === Store, 租期內展示訂單 ===

                    // Picking specific stock items applies only to store staff shipping a rental
                    // from the Store ship place.
                    if (userObj.enType == User.Type.Store) // 門市訂單（服務人員登入）
                    {
                        // Staff booking a rental for display at the store (RentedFor.Store) skip
                        // these checks; only Shipping rentals validate the ship place and the
                        // picked stock.
                        if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping)
                        {
                            // When shipping to store is allowed, each item must name a ship place;
                            // a value of zero or below counts as not chosen.
                            if (postBody.IsAllowShippingToStore && cartItem.EN_ShipPlace <= 0)
                            {
                                await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyPickPlace, 請選擇出貨點");
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyPickPlace);
                            }

                            // 門市庫存出貨
                            if (cartItem.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store)
                            {
                                // Shipping from store stock needs the store's stock list read
                                // earlier; an empty list fails before any per-item matching.
                                if (ltStoreStockAll == null || ltStoreStockAll.Count == 0)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 無門市庫存資料");
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                }

                                // Only items whose product type is Product need picked stock. For
                                // them, the number of picked stock entries must equal Qty exactly;
                                // for example, Qty 2 with one picked item fails with PickQtyError.
                                // The non-deleted detail-to-stock links of the picked items are
                                // then loaded into ltDetailStockAll.
                                if (tmpProductObj.EN_ProductType == Core.Enums.Product.ProductType.Product)
                                {
                                    if (cartItem.Stocks == null || cartItem.Stocks.Count == 0 || cartItem.Stocks.Count != cartItem.Qty)
                                    {
                                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.PickQtyError, 已選擇的數量與租借數量不符");
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PickQtyError);
                                    }

                                    // 取得推薦的原始展示訂單
                                    // 取出展示訂單原本的庫存
                                    // 比對展示訂單庫存與實際庫存
                                    // 紀錄訂單品項 => 實際庫存
                                    ltDetailStockAll.AddRange(await _orderDetailStockRepo.ReadOnly()
                                        .Where(r => r.DeleteDatetime == null && cartItem.Stocks.Select(s => s.Id).Contains(r.StockId))
                                        .ToListAsync());

                                    // 檢查是否為有效的 "實際庫存"
                                    // 檢查是否為有效的 "原始展示訂單"
                                    foreach (Core.Models.Stock.ListItem stockObj in cartItem.Stocks)
                                    {
                                        // Each picked stock item must be in the store's stock,
                                        // carry the same PropertyNo as sent, and already be linked
                                        // to an order detail. The first mismatch aborts with
                                        // Shipment_StockError and names the property number in the
                                        // log.
                                        Core.Entities.Stock stock = ltStoreStockAll.FirstOrDefault(o => o.Id == stockObj.Id);
                                        if (stock == null)
                                        {
                                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 無可出貨產編: " + stockObj.PropertyNo);
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                        }

                                        // The id match alone is not enough; the property number
                                        // sent by the client must also agree with the stored one.
                                        if (stock.PropertyNo != stockObj.PropertyNo)
                                        {
                                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 出貨產編有誤: " + stock.PropertyNo + " ≠ " + stockObj.PropertyNo);
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                        }

                                        // The link must be among the rows loaded above, so a
                                        // picked store item that is not yet tied to a display
                                        // order detail cannot be shipped this way.
                                        Core.Entities.OrderDetailStock orderDetailStock = ltDetailStockAll.FirstOrDefault(o => o.StockId == stockObj.Id);
                                        if (orderDetailStock == null)
                                        {
                                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 找不到原始子訂單（展示用）: " + stockObj.PropertyNo);
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Shipment_StockError);
                                        }
                                    }
                                }

                                // 檢查"配件商品"的庫存
                                await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, BuyType.Gift);
                                // Together with the Gift call just above, these calls check the
                                // accessories of each relation type against the same store stock
                                // and detail links. The main product's stock was handled by the
                                // picked-stock loop.
                                await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, BuyType.Bundle);
                                await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, BuyType.Supply);
                                await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, BuyType.Addition);
                            }
                        }
                    }

                    #endregion
                }

                #region === 庫存檢查（測試用） ===

                // Compares each merged requirement with its available count. Every entry is first
                // written to the exception log with its required and stock figures, even when the
                // check passes.
                foreach (ProductQtyItem obj in ltRequiredQtys)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", " " + obj.ProductId.ToString() + ", " + obj.ProductCode + ":::" + obj.enProductType.ToString() + ", required: " + obj.Qty.ToString() + ", Stock: " + dcAvailableQtys[obj.ProductId].ToString());
                    // Only products of type Product are stock-checked; accessories and consumables
                    // pass whatever their count.
                    if (obj.enProductType == Core.Enums.Product.ProductType.Product) // 不檢查配件耗材庫存
                    {
                        // Example: required 3 with 2 available throws EmptyStock, while required 2
                        // with 2 available passes, because only a strictly smaller count fails.
                        if (dcAvailableQtys[obj.ProductId] < obj.Qty)
                        {
                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyStock, EmptyStock: " + obj.ProductId.ToString() + ", required: " + obj.Qty.ToString() + ", Stock: " + dcAvailableQtys[obj.ProductId].ToString());
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock);
                        }
                    }
                }

                #endregion

                #region === 預檢，郵遞區號 ===

                // Home delivery needs a delivery zip code before freight is computed; other
                // shipping methods skip this check.
                if (postBody.EN_ShippingMethod == OrderMain.ShippingMethod.HomeDelivery)
                {
                    if (postBody.Delivery.ZipCode == null || postBody.Delivery.ZipCode.Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.ZipCodeError, 請選擇縣市");
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ZipCodeError);
                    }
                }

                #endregion

                #region === 計算運費 ===

                // HandleFreightage computes freight for the posted order using the store id and
                // the user's market id. The result is traced, and its detail items supply the
                // delivery area.
                Core.Models.Freight.Order dt = await postBody.HandleFreightage(_freightService, storeUserId, userObj.MarketId);
                // The area comes from the first detail item with positive delivery freight. For
                // example, items with freight 0 and 120 give the area of the 120 item. A null
                // list, or freight of zero everywhere, leaves the value null, which becomes -1.
                long? freightAreaIdObj = dt.ltDetailItems?.FirstOrDefault(x => x.DeliveryFreightage > 0)?.DeliveryAreaId;
                long freightAreaId = freightAreaIdObj.GetValueOrDefault(-1);
                Velvevio.Debug.AppendLog(dt.ToJson());

                #endregion

                // Declared outside the try block so that the created header can be returned after
                // the transaction block.
                OrderMain orderMainObj = null;
                // Any exception in this block, including a CustomException thrown by a helper, is
                // caught below and turned into the generic FAIL status after logging.
                try
                {
                    // The order number is drawn from the sequence service before the transaction
                    // opens. The negated user id is passed here and to every repository call
                    // below.
                    string orderNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Order, -userObj.Id); // 訂單編號
                    string transferNum = ""; // 出貨單號
                    // A shipment number is drawn only for store staff shipping a rental where at
                    // least one cart item ships from store stock. The same three conditions later
                    // decide whether the transfer record is created, so the number stays empty
                    // exactly when no transfer is written.
                    if (userObj.enType == User.Type.Store)
                    {
                        if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping)
                        {
                            // 判斷商品是否有「由門市庫存出貨」的選項
                            if (postBody.ltCartItems.Where(o => o.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store).Count() > 0) // 由門市庫存出貨
                            {
                                // 產生出貨單號
                                transferNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Shipping, -userObj.Id);
                            }
                        }
                    }

                    // SQL Transaction
                    // 記錄庫存異動
                    // ---------- 訂單 ----------
                    using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // 訂單
                        OrderMain entityMain = new OrderMain() // 訂單
                        {
                            OrderNum = orderNum,
                            OriginalId = -1,
                            EN_Type = OrderMain.Type.Normal,
                            UserId = userObj.Id,
                            EN_RentedFor = postBody.EN_RentedFor,
                            EN_PayMethod = postBody.EN_PayMethod,
                            EN_ShippingMethod = postBody.EN_ShippingMethod,
                            OwnerStoreId = userObj.StoreId,
                            EN_PaymentStatus = OrderMain.PaymentStatus.Valid,
                            EN_InvoiceType = postBody.Invoice.EN_InvoiceType,
                            InvoiceTaxNo = postBody.Invoice.InvoiceTaxNo, // 統一編號
                            InvoiceTitle = postBody.Invoice.InvoiceTitle, // 發票抬頭
                            EN_BillType = postBody.Invoice.EN_BillType, // 發票類型
                            MobileBarcode = postBody.Invoice.MobileBarcode, // 手機條碼
                            Remark = postBody.Remark // 備註說明
                        };
                        // From here the rows are built inside a TransactionScope with async flow
                        // enabled, so the ambient transaction follows the awaits below and nothing
                        // commits until Complete is reached. Customer and Official callers get
                        // status New and all tenant fields from the post, with the source set by
                        // caller type.
                        if (userObj.enType == User.Type.Customer || userObj.enType == User.Type.Official) // 會員（一般客戶、行政人員）
                        {
                            entityMain.EN_Status = OrderMain.OrderStatus.New;
                            entityMain.TenantName = postBody.TenantName;
                            entityMain.TenantPhone = postBody.TenantPhone;
                            entityMain.TenantMobile = postBody.TenantMobile;
                            entityMain.TenantZipCode = postBody.TenantZipCode;
                            entityMain.TenantCounty = postBody.TenantCounty;
                            entityMain.TenantCity = postBody.TenantCity;
                            entityMain.TenantAddress = postBody.TenantAddress;
                            entityMain.Email = postBody.Email;
                            entityMain.TenantRelation = postBody.TenantRelation;
                            if (userObj.enType == User.Type.Official)
                            {
                                entityMain.EN_Source = OrderMain.Source.Official;
                            }
                            else
                            {
                                entityMain.EN_Source = OrderMain.Source.Frontend;
                            }
                        }
                        else if (userObj.enType == User.Type.Store) // 門市店員
                        {
                            // Store staff orders start OnSite with source Store and use the staff
                            // username as the email. User types that match neither branch keep the
                            // entity's default status and source.
                            entityMain.EN_Status = OrderMain.OrderStatus.OnSite;
                            entityMain.EN_Source = OrderMain.Source.Store;
                            entityMain.Email = userObj.Username;

                            // A shipping rental records the real tenant and the store's extra fee.
                            // A display rental instead uses the staff member's own name and
                            // phones, with the fixed store display relation label.
                            if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping)
                            {
                                entityMain.StoreOtherFee = postBody.StoreOtherFee;
                                entityMain.TenantName = postBody.TenantName;
                                entityMain.TenantPhone = postBody.TenantPhone;
                                entityMain.TenantMobile = postBody.TenantMobile;
                                entityMain.TenantRelation = postBody.TenantRelation;
                            }
                            else if (postBody.EN_RentedFor == OrderMain.RentedFor.Store)
                            {
                                entityMain.TenantName = userObj.Name;
                                entityMain.TenantPhone = userObj.Phone;
                                entityMain.TenantMobile = userObj.Mobile;
                                entityMain.TenantRelation = "門市展示";
                            }
                        }
                        // AddAsync returns the stored header, whose Id keys the addresses, the
                        // transfer and the details that follow.
                        orderMainObj = await _orderMainRepo.AddAsync(entityMain, -userObj.Id);
                        Velvevio.Debug.AppendLog(">>ADD NEW ORDER MAIN<< " + entityMain.ToJson());

                        // 訂單配送地址
                        // 內容：配送、發票
                        DeliveryObj deliveryObj = new DeliveryObj()
                        {
                            OrderId = orderMainObj.Id, // 訂單編號
                            Receiver = postBody.Delivery.Receiver,
                            Mobile = postBody.Delivery.Mobile,
                            Phone = postBody.Delivery.Phone
                        };
                        // Only the delivery fields that apply to the chosen shipping method are
                        // set; every method except store pickup stores StoreId -1.
                        if (postBody.EN_ShippingMethod == OrderMain.ShippingMethod.PickupAtStore) // 門市自取
                        {
                            deliveryObj.StoreId = postBody.Delivery.StoreId;
                        }
                        else if (postBody.EN_ShippingMethod == OrderMain.ShippingMethod.HomeDelivery) // 宅配到府
                        {
                            deliveryObj.StoreId = -1;
                            deliveryObj.ZipCode = postBody.Delivery.ZipCode;
                            deliveryObj.County = postBody.Delivery.County;
                            deliveryObj.City = postBody.Delivery.City;
                            deliveryObj.Address = postBody.Delivery.Address;
                            // freightAreaId is -1 when no freight detail item carried delivery
                            // freight.
                            deliveryObj.FreightAreaId = freightAreaId;
                        }
                        else if (postBody.EN_ShippingMethod == OrderMain.ShippingMethod.CarryIn) // 機場直送
                        {
                            deliveryObj.StoreId = -1;
                        }
                        else if (postBody.EN_ShippingMethod == OrderMain.ShippingMethod.Comprehensive) // 綜合配送
                        {
                            deliveryObj.StoreId = -1;
                        }
                        // CreateDeliveryAddress turns the delivery data into address rows. The
                        // invoice address is appended to the same list for non-store callers, so
                        // all addresses are saved in the single call below.
                        List<OrderAddress> ltAddress = _orderService.CreateDeliveryAddress(deliveryObj);

                        // 發票寄送地址
                        if (userObj.enType != User.Type.Store) // 會員（一般客戶、行政人員）
                        {
                            // Only non-store callers get an invoice address, built from the
                            // invoice section of the post.
                            ltAddress.Add(new OrderAddress()
                            {
                                OrderId = orderMainObj.Id, // 訂單編號
                                EN_Type = OrderAddress.Type.Invoice, // 地址類別
                                StoreId = -1,
                                Receiver = postBody.Invoice.Receiver,
                                Mobile = postBody.Invoice.Mobile,
                                ZipCode = postBody.Invoice.ZipCode,
                                County = postBody.Invoice.County,
                                City = postBody.Invoice.City,
                                Address = postBody.Invoice.Address
                            });
                        }

                        await _orderAddressRepo.AddRangeAsync(ltAddress, -userObj.Id);
                        Velvevio.Debug.AppendLog(">>ADD NEW ORDER ADDRESS<< " + ltAddress.ToJson());

                        #region === 出貨單（僅展示訂單，由門市庫存出貨才會觸發）===

                        // Stays null unless a transfer is created. HandleShipTransferMain runs
                        // only on the path that creates one, while the relation builder receives
                        // null for all other orders.
                        TransferMain transferMainObj = null;
                        if (userObj.enType == User.Type.Store)
                        {
                            if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping)
                            {
                                // 判斷商品是否有「由門市庫存出貨」的選項
                                if (postBody.ltCartItems.Where(o => o.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store).Count() > 0) // 由門市庫存出貨
                                {
                                    // 新增出貨單
                                    transferMainObj = new TransferMain()
                                    {
                                        OrderMainId = orderMainObj.Id,
                                        TransferNum = transferNum,
                                        TransferDate = DateTime.Now,
                                        Memo = "門市庫存出貨"
                                    };
                                    // TransferDate uses the server's local time.
                                    transferMainObj = await _transferMainRepo.AddAsync(transferMainObj, -userObj.Id);
                                    Velvevio.Debug.AppendLog(">>ADD NEW TRANSFER Main<< " + transferMainObj.ToJson());
                                }
                            }
                        }

                        #endregion

                        #region === 訂子單 ===

                        // Both lists are filled across all cart items by HandleShipTransferMain
                        // and the relation builder, and are written once after the loop.
                        List<OrderDetailStock> ltCreateOrderDetailStocks = new List<OrderDetailStock>(); // 訂單品項關聯的庫存
                        List<Create> ltCreateStockLogs = new List<Create>(); // 新增庫存交易記錄
                        foreach (CartItem cartItem in postBody.ltCartItems)
                        {
                            Velvevio.Debug.AppendLog("===== " + cartItem.ProductId.ToString() + ", " + cartItem.ProductCode + " x " + cartItem.Qty.ToString());
                            // One detail row per cart item; relation products get their own rows
                            // below, built with this detail passed in. The posted ship place is
                            // kept only for store staff, and every other caller is set to
                            // Warehouse.
                            Core.Entities.OrderDetail orderDetailObj = new Core.Entities.OrderDetail() //  訂子單
                            {
                                OrderId = orderMainObj.Id,
                                OriginalId = -1,
                                ParentProductId = -1,
                                ProductId = cartItem.ProductId,
                                ProductCode = cartItem.ProductCode,
                                ProductName = cartItem.ProductName,
                                CoverImage = cartItem.CoverImage,
                                FreightTypeId = cartItem.FreightTypeId,
                                EN_PeriodType = cartItem.EN_PeriodType,
                                UnitPrice = cartItem.UnitPrice,
                                Qty = cartItem.Qty,
                                StartDate = cartItem.StartDate,
                                EndDate = cartItem.EndDate,
                                ConsumableFee = cartItem.ConsumableFee,
                                Deposit = cartItem.Deposit,
                                DepositRefund = 0,
                                DeliveryFreightage = cartItem.DeliveryFreightage,
                                TakebackFreightage = cartItem.TakebackFreightage,
                                EN_RenewStatus = 0,
                                EN_ShipPlace = userObj.enType == User.Type.Store ? cartItem.EN_ShipPlace : Core.Enums.Order.ShipPlace.Warehouse,
                                EN_BuyType = cartItem.EN_BuyType,
                                SeatWidthAttrId = cartItem.SeatWidthAttrId,
                                IsAddedAirMattress = cartItem.IsAddedAirMattress
                            };

                            // 訂子單狀態
                            if (userObj.enType == User.Type.Customer) // 會員
                            {
                                orderDetailObj.EN_Status = Core.Enums.OrderDetail.OrderProductStatus.New;
                            }
                            else if (userObj.enType == User.Type.Official) // 行政人員
                            {
                                orderDetailObj.EN_Status = Core.Enums.OrderDetail.OrderProductStatus.New;
                                // Official callers get a cost of one tenth of the unit price,
                                // rounded half away from zero. For example, UnitPrice 1234 gives
                                // 123.4, which is stored as 123.
                                orderDetailObj.Cost = (int)Math.Round(cartItem.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                            }
                            else if (userObj.enType == User.Type.Store)
                            {
                                // Store staff details start as Displayed. Cost is copied from the
                                // cart item only for shipping rentals and otherwise keeps its
                                // default.
                                orderDetailObj.EN_Status = Core.Enums.OrderDetail.OrderProductStatus.Displayed;
                                if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping) // 出租
                                {
                                    orderDetailObj.Cost = cartItem.Cost;
                                }
                            }
                            // The saved detail replaces the local object, so the later steps and
                            // the relation builder use the stored record.
                            orderDetailObj = await _orderDetailRepo.AddAsync(orderDetailObj, -userObj.Id);
                            Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL<< " + orderDetailObj.ToJson());

                            #region === 主商品庫存檢查 ===

                            if (userObj.enType == User.Type.Store) // 門市店員（展示訂單）
                            {
                                if (orderMainObj.EN_RentedFor == OrderMain.RentedFor.Shipping) // 出租
                                {
                                    if (orderDetailObj.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store) // 由門市庫存出貨
                                    {
                                        // For main items shipped from store stock,
                                        // HandleShipTransferMain receives the transfer and the two
                                        // shared lists; the traces show what it added to them.
                                        await HandleShipTransferMain(cartItem, userObj, ltStoreStockAll, orderMainObj, orderDetailObj, transferMainObj, ltCreateOrderDetailStocks, ltCreateStockLogs);

                                        Velvevio.Debug.AppendLog("ltCreateOrderDetailStocks: " + ltCreateOrderDetailStocks.ToJson());
                                        Velvevio.Debug.AppendLog("ltCreateStockLogs: " + ltCreateStockLogs.ToJson());
                                    }
                                }
                            }

                            #endregion

                            #region === 關聯商品 ===

                            // Walks every BuyType value except Main and picks the cart's matching
                            // list. An enum value outside the four handled types would reach the
                            // builder with a null list.
                            foreach (BuyType enRelationType in Enum.GetValues(typeof(BuyType)))
                            {
                                if (enRelationType == BuyType.Main) { continue; }

                                List<ListItem> ltCartRelations = null;
                                if (enRelationType == BuyType.Gift) { ltCartRelations = cartItem.ltGifts; }
                                if (enRelationType == BuyType.Bundle) { ltCartRelations = cartItem.ltBundles; }
                                if (enRelationType == BuyType.Supply) { ltCartRelations = cartItem.ltSupplies; }
                                if (enRelationType == BuyType.Addition) { ltCartRelations = cartItem.ltAdditions; }

                                Velvevio.Debug.AppendLog("關聯商品 " + enRelationType.ToString());
                                // The builder gets the caller, the header, this main detail, the
                                // wheelchair category, the relation rows, the store stock and the
                                // transfer, along with the same shared stock-link and stock-log
                                // lists.
                                TransformTo.RelationCreate relationObj = new TransformTo.RelationCreate()
                                {
                                    enBuyType = enRelationType,
                                    userObj = userObj,
                                    orderMainObj = orderMainObj,
                                    mainOrderDetailObj = orderDetailObj,
                                    WheelchairCateId = wheelchairCateId,
                                    ltRelationsAll = ltRelationsAll,
                                    ltCartRelations = ltCartRelations,
                                    ltStoreStockAll = ltStoreStockAll,
                                    transferMainObj = transferMainObj,
                                    ltCreateOrderDetailStocks = ltCreateOrderDetailStocks,
                                    ltCreateStockLogs = ltCreateStockLogs
                                };
                                // ltReservedDetailAll is reused here to hold the relation details
                                // to create. Its earlier reserved details were needed only for the
                                // available counts above.
                                ltReservedDetailAll = relationObj.GetCreateOrderDetails();

                                // 新增訂子單
                                if (ltReservedDetailAll != null && ltReservedDetailAll.Count > 0)
                                {
                                    // Relation details are saved only when the builder returns
                                    // any.
                                    await _orderDetailRepo.AddRangeAsync(ltReservedDetailAll, -userObj.Id);
                                    Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL (RELATION)<< " + ltReservedDetailAll.ToJson());

                                    // 門市展示訂單：關聯產出庫單
                                    if (userObj.enType == User.Type.Store)
                                    {
                                        if (orderMainObj.EN_RentedFor == OrderMain.RentedFor.Shipping) // 出租
                                        {
                                            if (orderDetailObj.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store) // 由門市庫存出貨
                                            {
                                                // On the store-stock shipping path, transfer details
                                                // are built from the relation details only after
                                                // those details have been added. A null result skips
                                                // both the transfer insert and the update that
                                                // follows.
                                                List<TransferDetail> ltCreateTransferDetails = relationObj.GetCreateTransferDetails(ltReservedDetailAll);
                                                if (ltCreateTransferDetails != null)
                                                {
                                                    // After the transfer details are saved, the relation
                                                    // details are written again with UpdateRangeAsync to
                                                    // store their adjusted rental dates.
                                                    await _transferDetailRepo.AddRangeAsync(ltCreateTransferDetails, -userObj.Id);
                                                    Velvevio.Debug.AppendLog(">>ADD NEW TRANSFER DETAIL (RELATION)<< " + ltCreateTransferDetails.ToJson());

                                                    // 修改關聯商品的出租日期
                                                    await _orderDetailRepo.UpdateRangeAsync(ltReservedDetailAll, -userObj.Id);
                                                    Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL (RELATION)<< " + ltReservedDetailAll.ToJson());
                                                }
                                            }
                                        }

                                    }

                                }
                            }

                            #endregion
                        }

                        #endregion

                        #region === 庫存記錄與交易紀錄 ===

                        // Stock logs collected over all items are written in one call, and only
                        // when there are any.
                        if (ltCreateStockLogs.Count > 0)
                        {
                            Velvevio.Debug.AppendLog("建立庫存記錄, ltCreateStockLogs: " + ltCreateStockLogs.Count.ToString());
                            await _stockService.CreateLog(ltCreateStockLogs, -userObj.Id);
                        }

                        // Detail-to-stock links are saved once every detail exists, and before
                        // AdjustmentStoreOrders reads the same list below.
                        if (ltCreateOrderDetailStocks.Count > 0)
                        {
                            Velvevio.Debug.AppendLog("記錄訂單品項對應產編, ltCreateOrderDetailStocks: " + ltCreateOrderDetailStocks.Count.ToString());
                            await _orderDetailStockRepo.AddRangeAsync(ltCreateOrderDetailStocks, -userObj.Id);
                            Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL STOCK<< " + ltCreateOrderDetailStocks.ToJson());
                        }

                        #endregion

                        #region === 判斷是否訂單已經交付 ===

                        // Runs after all details, links and logs have been added for this order.
                        await _orderService.CheckAndChangeMainToDelivered(orderMainObj, -userObj.Id);

                        #endregion

                        #region === 刪除購物車 ===

                        // 移除購物車
                        List<Core.Entities.Cart> ltCarts = await _cartRepo.Where(x => x.DeleteDatetime == null
                         && x.UserId == userObj.Id
                         && (postBody.ltCartItems.Select(o => o.ProductId).Contains(x.ProductId) || postBody.ltCartItems.Select(o => o.CartId).Contains(x.ParentCartId)))
                            .ToListAsync();
                        // The rows removed are the caller's non-deleted carts whose product is one
                        // of the ordered products, or whose ParentCartId is one of the posted cart
                        // ids. They are marked deleted rather than removed.
                        await _cartRepo.MarkDeleteRangeAsync(ltCarts, -userObj.Id);
                        Velvevio.Debug.AppendLog(">>DELETE CART<< ");
                        #endregion

                        #region === 調整"對應租期內的展示訂單"的訂單狀態 ===

                        // Store shipping orders that draw on store stock then adjust the display
                        // orders tied to the linked stock items, using the links created above.
                        // This is the last write before Complete.
                        if (userObj.enType == User.Type.Store)
                        {
                            if (postBody.EN_RentedFor == OrderMain.RentedFor.Shipping)
                            {
                                Velvevio.Debug.AppendLog(".................修正展示訂單品項...............");
                                if (postBody.ltCartItems.Where(o => o.EN_ShipPlace == Core.Enums.Order.ShipPlace.Store).Count() > 0) // 由門市庫存出貨
                                {
                                    await AdjustmentStoreOrders(storeUserId, userObj, ltCreateOrderDetailStocks);
                                }
                            }
                        }

                        #endregion

                        // The TransactionScope's Complete call follows this trace line; if it is
                        // never reached, disposing the scope rolls back every write above.
                        Velvevio.Debug.AppendLog("=====================================================================================");

                        // --- End of SQL Transaction  ---
                        tran.Complete();
                    }
                }
                catch (Exception ex)
                {
                    // The full exception goes to both the trace and the exception log, while the
                    // caller receives only FAIL. Complete was not reached, so the scope has
                    // already been disposed without committing.
                    Velvevio.Debug.AppendLog(ex.ToString());
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.CreateFailure \r\n" + ex.ToString());
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FAIL);
                }


                // Returns the header entity obtained from AddAsync.
                return orderMainObj;
            }

            // Reached only when CheckAndGetUser found no user.
            return null;
        }
    }
}
