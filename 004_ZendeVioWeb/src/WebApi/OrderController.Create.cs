/*
 * Handles the order-creation POST. It resolves the caller, validates the posted cart and the
 * tenant, payment, delivery and invoice fields against fixed whitelists, then checks stock.
 * Central shipping is checked by counting rentable units; store shipping is checked against the
 * exact store stock units the client picked and the sub-units attached to them. After freight is
 * computed and numbers are taken, one TransactionScope writes the order main, addresses, optional
 * transfer main, main and relation details, stock logs and detail-stock links, then soft-deletes
 * cart rows. Cart items changed during validation (prices, reassigned Stocks) feed the writes, so
 * validation must run first.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.ProductRelation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ApiStatus = ZendeVio.Core.Enums.ApiStatus;
using ApiStatusEnum = ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        #region Create 建立訂單

        /// <summary>
        /// 建立訂單
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<object> Create([FromBody] Models.Cart.Output.OrderInfo postBody)
        {
            // When no user comes back, the whole body is skipped and execution falls through to
            // the final return of null.
            Core.Models.User? userObj = await CheckAndGetUser();
            if (userObj is not null)
            {
                #region 購物車檢查 + Null Check
                // Rejecting an empty or null cart here means every later LINQ step over
                // ltCartItems and productMainIds works on at least one item.
                if (postBody.ltCartItems is null || postBody.ltCartItems.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 購物車不可為空");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyCart);
                }
                #endregion

                // Each trace entry here holds a separator, the caller's enType and StoreId, and
                // the full posted body as JSON, before any validation can reject it.
                Velvevio.Debug.AppendLog("=====================================================================================", true);
                Velvevio.Debug.AppendLog("=== OrderController.Create === User: " + userObj.enType.ToString() + ", StoreId: " + userObj.StoreId.ToString());
                Velvevio.Debug.AppendLog(Core.Helpers.JsonHelper.ToJson(postBody), false);

                #region 1. 訂單前置檢查

                #region 訂單主檔：租借目的
                // Only purposes 100 and 200 are accepted. The log text at the next check and the
                // tenant relation written later show that 200 is the store display purpose.
                if (postBody.EN_RentedFor != 100 && postBody.EN_RentedFor != 200)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidRentedFor, 租借目的不正確: " + postBody.EN_RentedFor.ToString());
                    throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidRentedFor);
                }

                // A store display order (200) may only be created by a 通路 user. Every other user
                // type is limited to purpose 100.
                if (postBody.EN_RentedFor == 200 && userObj.enType != Core.Enums.User.Type.通路)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidRentedFor, 非通路身分不可建立門市展示訂單, enType: " + userObj.enType.ToString());
                    throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidRentedFor);
                }
                #endregion

                #region 訂單主檔：租借使用人
                // Tenant name, mobile and relation are required only for purpose 100. For display
                // orders the tenant fields are filled later from the user's own record instead of
                // the posted body.
                if (postBody.EN_RentedFor == 100)
                {
                    // Whitespace-only values count as empty because each value is trimmed before
                    // its length is tested.
                    if (postBody.TenantName is null || postBody.TenantName.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantName");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                    if (postBody.TenantMobile is null || postBody.TenantMobile.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantMobile");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                    if (postBody.TenantRelation is null || postBody.TenantRelation.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantRelation");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                }

                // Email is required for 直客 and 通路轉介 callers. This test rejects only null, without
                // the trim-and-length test used for the other fields.
                if (userObj.enType == Core.Enums.User.Type.直客 || userObj.enType == Core.Enums.User.Type.通路轉介)
                {
                    if (postBody.Email is null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-Email");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                }

                // Every non-通路 caller must give a tenant zip code and address. The zip code is
                // tested for length without trimming, while the address is trimmed.
                if (userObj.enType != Core.Enums.User.Type.通路)
                {
                    if (postBody.TenantZipCode is null || postBody.TenantZipCode.Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantZipCode");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                    if (postBody.TenantAddress is null || postBody.TenantAddress.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無承租人資料-TenantAddress");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                }

                // For purpose 100 the delivery receiver and mobile are required. These belong to
                // the person using the item, which the log text separates from the tenant.
                if (postBody.EN_RentedFor == 100)
                {
                    if (postBody.Delivery.Receiver is null || postBody.Delivery.Receiver.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無使用人資料-Receiver");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                    if (postBody.Delivery.Mobile is null || postBody.Delivery.Mobile.Trim().Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyTenant, 無使用人資料-Mobile");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyTenant);
                    }
                }
                #endregion

                #region 訂單主檔：付款資料
                // The payment method must be one of 100, 300 or 500. Any other value is logged
                // with the posted number and rejected as InvalidParameter.
                if (postBody.EN_PayMethod != 100 && postBody.EN_PayMethod != 300 && postBody.EN_PayMethod != 500)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidParameter, 付款方式不在白名單: " + postBody.EN_PayMethod.ToString());
                    throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidParameter);
                }
                #endregion

                #region 出貨到施工站的關聯商品檢查(居家照顧床)相關檢查
                // storeUserId scopes later product, relation, stock and freight lookups to the
                // caller's store, and is -1 for anyone who is not 通路. The ship place is taken from
                // the client only for a 通路 rental (purpose 100); all other cases are forced to
                // 100. For example, a 通路 display order and a 直客 rental both get ship place 100,
                // whatever was posted.
                long storeUserId = userObj.enType == Core.Enums.User.Type.通路 ? userObj.StoreId : -1;
                int orderShipPlace = userObj.enType == Core.Enums.User.Type.通路 && postBody.EN_RentedFor == 100 ? postBody.EN_ShipPlace : 100;

                // This can only fail for a 通路 rental that posted a zero or negative EN_ShipPlace,
                // since every other path sets 100.
                if (orderShipPlace <= 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyPickPlace, 請選擇出貨點");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyPickPlace);
                }

                // Collects the quantity each product needs, first one entry per main cart line,
                // then entries for relation products. It is grouped by product further down.
                List<Models.Cart.ProductQtyItem> ltRequiredQtys = new List<Models.Cart.ProductQtyItem>();

                #region 檢查產品是否上架
                // productMainIds keeps one id per cart line, so a product appearing on two lines
                // is listed twice. Only products in the 上架 status are returned.
                List<long> productMainIds = postBody.ltCartItems.Select(x => x.ProductId).ToList();
                List<ProductMain>? ltProductForRent = await _productService.GetList(productMainIds, -1, Core.Enums.Product.Status.上架);

                // Only a completely empty result is rejected here. A cart where only some products
                // are unlisted is caught per item in the loop below.
                if (ltProductForRent is null || ltProductForRent.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 檢查是否上架，產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyCart);
                }
                #endregion

                // The bed freight type id comes from system config. Any listed cart product with
                // that freight type cannot be sent to a store.
                long bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();

                // With such a product in the cart, display orders (purpose 200) and store-shipped
                // orders (ship place 200) are both refused, each with its own status code.
                if (ltProductForRent.Any(o => o.FreightTypeId == bedFreightTypeId))
                {
                    if (postBody.EN_RentedFor == 200)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.StoreDisplayNotAllowShippingToStore, 門市展示訂單含無法配送到門市的品項(居家照顧床)");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.StoreDisplayNotAllowShippingToStore);
                    }
                    if (orderShipPlace == 200)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.ShipFromStoreNotAllowShippingToStore, 門市出貨訂單含無法配送到門市的品項(居家照顧床)");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.ShipFromStoreNotAllowShippingToStore);
                    }
                }

                #region 根據來源，切分不同的檢查資料
                // 主商品的檢查資料
                foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                {
                    // 比對前端送過來的商品資料是否一致，避免竄改資料
                    ProductMain? productObj = ltProductForRent.FirstOrDefault(o => o.Id == cartItem.ProductId);

                    // Every cart line must match a listed product by id. Otherwise the line's id
                    // and code are logged and NotExistProduct is thrown.
                    if (productObj is null)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.NotExistProduct, NotExistProduct: " + cartItem.ProductId + ", " + cartItem.ProductCode);
                        throw new CustomException<ApiStatus>(ApiStatusEnum.NotExistProduct);
                    }

                    // The main-line entry copies quantity, seat width, code and type straight from
                    // the cart item.
                    ltRequiredQtys.Add(new Models.Cart.ProductQtyItem
                    {
                        ProductId = cartItem.ProductId,
                        SeatWidthAttrId = cartItem.SeatWidthAttrId,
                        Qty = cartItem.Qty,
                        ProductCode = cartItem.ProductCode,
                        ProductType = cartItem.EN_ProductType
                    });
                }

                // The wheelchair category id is passed to GetltRequiredQtys both here and in the
                // central allocation loop, so relation quantities are derived the same way in both
                // places.
                long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();

                // 關聯商品的檢查資料
                List<long> relationProductIds = new List<long>();
                // Relations are loaded for all main products at once, scoped by storeUserId.
                List<ListItem>? ltRelationsAll = await _productService.GetProductRelationList(productMainIds, storeUserId);

                // With no relation data at all, any supply or addition carrying a positive BuyQty
                // is refused. Gifts and bundles are not part of this sum.
                if (ltRelationsAll is null)
                {
                    if (postBody.ltCartItems.Sum(o => o.ltSupplies.Sum(a => a.BuyQty) + o.ltAdditions.Sum(c => c.BuyQty)) > 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.RelationErrorCart, 關聯商品錯誤（無關連商品）");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.RelationErrorCart);
                    }
                }
                else
                {
                    // Each cart item contributes its relation product ids and required quantities,
                    // both worked out from the shared relation list.
                    foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                    {
                        relationProductIds.AddRange(cartItem.GetRelationProductIds(ltRelationsAll));
                        ltRequiredQtys.AddRange(cartItem.GetltRequiredQtys(ltRelationsAll, wheelchairCateId));
                    }

                    // Deduplicated so a relation product shared by several mains is loaded and
                    // counted as one id in productIdsAll.
                    relationProductIds = relationProductIds.Distinct().ToList();
                }

                // Entries are merged per ProductId and their Qty summed. Seat width, code and type
                // come from the first entry in each group. For example, product 7 with qty 2 at
                // width A plus qty 1 at width B becomes one entry: qty 3 at width A.
                ltRequiredQtys = ltRequiredQtys.GroupBy(o => o.ProductId).Select(g => new Models.Cart.ProductQtyItem
                {
                    ProductId = g.Key,
                    SeatWidthAttrId = g.First().SeatWidthAttrId,
                    Qty = g.Sum(o => o.Qty),
                    ProductCode = g.First().ProductCode,
                    ProductType = g.First().ProductType
                }).ToList();
                #endregion

                // 門市出貨：取得門市庫存及各主 stock 身上掛的子件
                bool isStoreShipPlace = orderShipPlace == 200;
                // Store-shipping state. ltStoreStockAll is the store's stock.
                // dcStoreAttachedStocks maps a main stock id to the sub stock entities hanging on
                // it. dcStoreAttached reduces that to counts per sub product. The two dictionaries
                // stay empty when the ship place is not the store or no store stock is found.
                List<Core.Entities.Stock>? ltStoreStockAll = null;
                Dictionary<long, List<Core.Entities.Stock>> dcStoreAttachedStocks = new Dictionary<long, List<Core.Entities.Stock>>();
                Dictionary<long, Dictionary<long, int>> dcStoreAttached = new Dictionary<long, Dictionary<long, int>>();
                if (isStoreShipPlace)
                {
                    // Store stock is loaded only for store shipping and only for the caller's
                    // store (storeUserId).
                    ltStoreStockAll = await _stockService.GetStoreStocks(storeUserId);
                    if (ltStoreStockAll is not null)
                    {
                        // The attached sub stocks are fetched for the whole store stock list in
                        // one call.
                        dcStoreAttachedStocks = await _stockService.GetStoreStockAttachedStocks(ltStoreStockAll);
                        // Counts attached subs by product. For example, main stock 11 holding two
                        // units of product 5 and one of product 8 becomes {11: {5: 2, 8: 1}},
                        // which the whole-set check below compares against the cart.
                        dcStoreAttached = dcStoreAttachedStocks.ToDictionary(
                            kv => kv.Key,
                            kv => kv.Value.GroupBy(sub => sub.ProductId).ToDictionary(g => g.Key, g => g.Count()));
                    }
                }

                // 租借庫存檢查
                List<OrderDetailStock> ltDetailStockAll = new List<OrderDetailStock>();

                // The union of main and relation product ids, deduplicated, drives the second
                // product load, the central stock query and the reserved-detail query.
                List<long> productIdsAll = new List<long>();
                productIdsAll.AddRange(productMainIds);
                productIdsAll.AddRange(relationProductIds);
                productIdsAll = productIdsAll.Distinct().ToList();

                // This second load has no status filter but does use the store scope. Its records
                // supply the product types and the data handed to pricing and to the order writes.
                List<ProductMain>? ltProductAll = await _productService.GetList(productIdsAll, storeUserId);
                if (ltProductAll is null || ltProductAll.Count == 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyCart, 產品資料錯誤");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyCart);
                }

                {
                    #region 租賃檢查
                    // Central rentable stock is queried only when not shipping from the store. For
                    // store shipping the list stays empty and store stock is used instead.
                    List<Stock> ltCentralAvailableStockAll = new List<Stock>();
                    if (!isStoreShipPlace)
                    {
                        // Only stock in the 可租用 status is counted as available, and a null result
                        // becomes an empty list so later Count calls are valid.
                        List<Stock>? ltStockAvailableAll = await _stockService.GetStocks(productIdsAll, Core.Enums.Stock.Status.可租用, -1);
                        ltCentralAvailableStockAll = ltStockAvailableAll ?? new List<Stock>();
                    }

                    // Order details already holding stock for these products. Their quantities are
                    // subtracted from availability in the central check.
                    List<OrderDetail>? ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productIdsAll, -1);

                    //  stock計算檢查資料
                    Dictionary<long, int> dcAllocatedQtys = new Dictionary<long, int>();

                    // Holds store stock ids already given to an earlier cart line or relation
                    // list, so one physical unit cannot be assigned twice within the same order.
                    HashSet<long> assignedStoreStockIds = new HashSet<long>();

                    // The same dcAllocatedQtys dictionary is passed for every cart item, so
                    // whatever SetdcAvailableQtys records for one item is still there for the
                    // next.
                    foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                    {
                        // 比對前端送過來的商品資料是否一致，避免竄改資料
                        ProductMain? productObj = ltProductAll.FirstOrDefault(o => o.Id == cartItem.ProductId);

                        if (productObj is null)
                        {
                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.NotExistProduct, NotExistProduct: " + cartItem.ProductId + ", " + cartItem.ProductCode);
                            throw new CustomException<ApiStatus>(ApiStatusEnum.NotExistProduct);
                        }

                        // SetttingPrice receives the server-side product record. The UnitPrice,
                        // Deposit and Cost later copied into OrderDetail are read back from this
                        // cart item.
                        cartItem.SetttingPrice(productObj);

                        // The stock list handed over depends on the ship place: the store's stock
                        // for store shipping, otherwise the central rentable stock.
                        cartItem.SetdcAvailableQtys(productObj, dcAllocatedQtys, ltRelationsAll, isStoreShipPlace ? ltStoreStockAll : ltCentralAvailableStockAll, ltReservedDetailAll);
                    }

                    // 門市出貨：逐 cartItem 驗證前端挑選的產編
                    if (isStoreShipPlace)
                    {
                        // Store shipping with no store stock at all is refused before any per-item
                        // matching is attempted.
                        if (ltStoreStockAll is null || ltStoreStockAll.Count == 0)
                        {
                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 無門市庫存資料");
                            throw new CustomException<ApiStatus>(ApiStatusEnum.Shipment_StockError);
                        }

                        foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                        {
                            // First cannot throw here, because the earlier loop already rejected
                            // any cart item whose product is missing from ltProductAll.
                            ProductMain productObj = ltProductAll.First(o => o.Id == cartItem.ProductId);

                            // 主品：前端挑選的主 stock 須在門市庫存中且未被占用
                            if (productObj.EN_ProductType == 100)
                            {
                                // A main product (type 100) needs at least Qty picked units. Extra
                                // picks beyond Qty are dropped by the Take below.
                                if (cartItem.Stocks is null || cartItem.Stocks.Count < cartItem.Qty)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.PickQtyError, 門市出貨未挑滿主品產編: " + cartItem.ProductCode + ", 已挑 " + (cartItem.Stocks is null ? 0 : cartItem.Stocks.Count).ToString() + " / 需 " + cartItem.Qty.ToString());
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.PickQtyError);
                                }

                                // Taking the ids into a HashSet collapses repeated picks. For
                                // example, with Qty 2 and picks {11, 11}, only one id remains, so
                                // the count check below fails.
                                HashSet<long> pickedMainIds = cartItem.Stocks.Take(cartItem.Qty).Select(s => s.Id).ToHashSet();

                                // A picked unit counts only if it is in this store's stock, is
                                // tied to an order (OrderMainId set), and was not assigned to an
                                // earlier line. For example, with Qty 2 and picks {11, 12} where
                                // 12 went to a previous line, one unit matches and the order is
                                // refused.
                                List<Stock> pickedMainStocks = ltStoreStockAll
                                    .Where(s => pickedMainIds.Contains(s.Id) && s.OrderMainId.HasValue && !assignedStoreStockIds.Contains(s.Id))
                                    .ToList();

                                if (pickedMainStocks.Count != cartItem.Qty)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.StoreDisplayOrderMismatch, 前端 pick 的主 stock 不在展示池或已被占用: " + cartItem.ProductCode);
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.StoreDisplayOrderMismatch);
                                }

                                // The seat width is compared only when the cart line names a
                                // positive width. Every picked unit must then have exactly that
                                // width.
                                if (cartItem.SeatWidthAttrId is not null && cartItem.SeatWidthAttrId > 0 && pickedMainStocks.Any(s => s.SeatWidthAttrId != cartItem.SeatWidthAttrId))
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.StoreDisplayOrderMismatch, 主 stock 座寬不符: " + cartItem.ProductCode);
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.StoreDisplayOrderMismatch);
                                }

                                // 整組連帶檢查：每個主 stock 身上掛的子件數量須與購物車的組合相符
                                Dictionary<long, int> cartCombineQty = new Dictionary<long, int>();
                                // Expected sub quantities are built from the cart's relations.
                                // Every relation id goes into cartCombineIds, but only positive
                                // quantities go into cartCombineQty, so a relation with zero
                                // quantity expects zero attached units.
                                HashSet<long> cartCombineIds = new HashSet<long>();
                                foreach (ListItem combineObj in CollectRelations(cartItem))
                                {
                                    cartCombineIds.Add(combineObj.ProductId);
                                    // 固定 combo（BundleQty>0）：cart.Qty 表「幾組」,cart vs pick 比對要乘組數,否則 N 組 combo 會誤判整組被拆
                                    int picked = combineObj.BundleQty > 0 && combineObj.EN_RelationType != 200 && combineObj.EN_RelationType != 300
                                        ? cartItem.Qty * combineObj.BundleQty
                                        : combineObj.BuyQty;
                                    // Quantities of the same sub product from different relation
                                    // lists are added together under one key.
                                    if (picked > 0) cartCombineQty[combineObj.ProductId] = (cartCombineQty.TryGetValue(combineObj.ProductId, out var q) ? q : 0) + picked;
                                }
                                // Falls back to 1 so the per-unit division below never divides by
                                // zero when Qty is 0.
                                int baseQty = cartItem.Qty > 0 ? cartItem.Qty : 1;
                                foreach (Core.Entities.Stock mainStock in pickedMainStocks)
                                {
                                    // A main stock with no attached entry is treated as having
                                    // nothing attached, so every expected sub must then be 0.
                                    Dictionary<long, int> actualAttached = dcStoreAttached.TryGetValue(mainStock.Id, out var v) ? v : new Dictionary<long, int>();
                                    foreach (long combineId in cartCombineIds)
                                    {
                                        // The expected count per main unit is the cart total
                                        // divided by the number of mains, rounded half away from
                                        // zero. For example, Qty 2 with a fixed combo of BundleQty
                                        // 3 gives 6, so 3 per main. A BuyQty of 3 over Qty 2 gives
                                        // 1.5, which becomes 2.
                                        int expected = (int)decimal.Round((decimal)(cartCombineQty.TryGetValue(combineId, out var e) ? e : 0) / baseQty, MidpointRounding.AwayFromZero);
                                        int actual = actualAttached.TryGetValue(combineId, out var a) ? a : 0;
                                        // Any difference, more or fewer, refuses the order. The
                                        // log names the product code, property number, sub product
                                        // id and both counts.
                                        if (actual != expected)
                                        {
                                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.StoreDisplayOrderMismatch, 門市展示組合不符(整組不可拆): " + cartItem.ProductCode + ", 產編 " + mainStock.PropertyNo + ", 子件 ProductId " + combineId.ToString() + " 需 " + expected.ToString() + " 實有 " + actual.ToString());
                                            throw new CustomException<ApiStatus>(ApiStatusEnum.StoreDisplayOrderMismatch);
                                        }
                                    }
                                }

                                // The client's Stocks are replaced with server records of the
                                // picked units (id, product, property number, seat width), in
                                // store-stock order. The later checks and HandleShipTransferMain
                                // read these values.
                                cartItem.Stocks = pickedMainStocks.Select(s => new Core.Models.Stock.ListItem
                                {
                                    Id = s.Id,
                                    ProductId = s.ProductId,
                                    PropertyNo = s.PropertyNo,
                                    SeatWidthAttrId = s.SeatWidthAttrId
                                }).ToList();
                                // Recorded only after every check for this line has passed, so a
                                // rejected line never reaches this point.
                                foreach (Core.Entities.Stock ms in pickedMainStocks) assignedStoreStockIds.Add(ms.Id);
                            }

                            // 主品/配件 共用：指派關聯商品的產編
                            AssignFlatStocks(cartItem.ltGifts, cartItem, ltStoreStockAll, assignedStoreStockIds);
                            // All four relation lists, in the order gifts, bundles, supplies,
                            // additions, receive the same store stock list and the same
                            // assignedStoreStockIds set. This applies to every cart item, whether
                            // main or accessory.
                            AssignFlatStocks(cartItem.ltBundles, cartItem, ltStoreStockAll, assignedStoreStockIds);
                            AssignFlatStocks(cartItem.ltSupplies, cartItem, ltStoreStockAll, assignedStoreStockIds);
                            AssignFlatStocks(cartItem.ltAdditions, cartItem, ltStoreStockAll, assignedStoreStockIds);

                            // 整組子件存在性檢查（全類型涵蓋：gift/bundle/supply/addition）：
                            //  每個 combine 子件 s 都必須是被挑中的某個主 stock 身上掛的 attached（dcStoreAttachedStocks）；
                            //  任一子件不在 allowed 集合 → 拒單（換子件 / 加子件 / 散挑都擋）
                            if (productObj.EN_ProductType == 100 && cartItem.Stocks is not null)
                            {
                                // Allowed sub ids are the union of the attached sub stock ids of
                                // all main units picked for this line.
                                HashSet<long> allowedSubIds = cartItem.Stocks
                                    .SelectMany(m => dcStoreAttachedStocks.TryGetValue(m.Id, out var sub) ? sub.Select(s => s.Id) : Enumerable.Empty<long>())
                                    .ToHashSet();

                                // Gathers the stocks recorded on the four relation lists, skipping
                                // null lists, entries with no positive BuyQty and entries without
                                // Stocks.
                                List<Core.Models.Stock.ListItem> actualSubStocks = new List<List<ListItem>?> { cartItem.ltGifts, cartItem.ltBundles, cartItem.ltSupplies, cartItem.ltAdditions }
                                    .Where(l => l is not null)
                                    .SelectMany(l => l!.Where(o => o.BuyQty > 0 && o.Stocks is not null).SelectMany(o => o.Stocks!))
                                    .ToList();

                                // For example, if main 11 carries subs {21, 22} and the supplies
                                // list holds stock 23, then 23 is invalid and the order is
                                // refused.
                                List<Core.Models.Stock.ListItem> invalidSubs = actualSubStocks.Where(s => !allowedSubIds.Contains(s.Id)).ToList();
                                if (invalidSubs.Count > 0)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.StoreDisplayOrderMismatch, 子件不是挑中主機身上掛的(整組不可拆): " + cartItem.ProductCode + ", 主機 " + string.Join("、", cartItem.Stocks.Select(s => s.PropertyNo)) + ", 子件 " + string.Join("、", invalidSubs.Select(s => s.PropertyNo)));
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.StoreDisplayOrderMismatch);
                                }
                            }

                            // 主品：核對挑選的產編與其原始展示子訂單
                            if (productObj.EN_ProductType == 100)
                            {
                                // For a main with Qty 0, the earlier checks pass with an empty
                                // pick set. This test then refuses it, because zero picked units
                                // are not allowed.
                                if (cartItem.Stocks is null || cartItem.Stocks.Count == 0 || cartItem.Stocks.Count != cartItem.Qty)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.PickQtyError, 已選擇的數量與租借數量不符");
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.PickQtyError);
                                }

                                // Loads the live (not deleted) detail-stock links of the picked
                                // units. Results pile up across cart items in ltDetailStockAll,
                                // which checkRelationsStocks also receives.
                                ltDetailStockAll.AddRange(await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && cartItem.Stocks.Select(s => s.Id).Contains(r.StockId)).ToListAsync());

                                foreach (Core.Models.Stock.ListItem stockObj in cartItem.Stocks)
                                {
                                    // Each picked unit must still be in store stock with the same
                                    // property number. Both values were copied from store stock
                                    // above.
                                    Stock? storeStockObj = ltStoreStockAll.FirstOrDefault(o => o.Id == stockObj.Id);
                                    if (storeStockObj is null)
                                    {
                                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 無可出貨產編: " + stockObj.PropertyNo);
                                        throw new CustomException<ApiStatus>(ApiStatusEnum.Shipment_StockError);
                                    }
                                    if (storeStockObj.PropertyNo != stockObj.PropertyNo)
                                    {
                                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 出貨產編有誤: " + storeStockObj.PropertyNo + " ≠ " + stockObj.PropertyNo);
                                        throw new CustomException<ApiStatus>(ApiStatusEnum.Shipment_StockError);
                                    }

                                    // Every picked main unit must already have a live detail-stock
                                    // link. The log text calls it the original display sub order.
                                    OrderDetailStock? detailStockObj = ltDetailStockAll.FirstOrDefault(o => o.StockId == stockObj.Id);
                                    if (detailStockObj is null)
                                    {
                                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.Shipment_StockError, 找不到原始子訂單（展示用）: " + stockObj.PropertyNo);
                                        throw new CustomException<ApiStatus>(ApiStatusEnum.Shipment_StockError);
                                    }
                                }
                            }

                            // 關聯商品的產編檢查
                            await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, Core.Enums.OrderDetail.BuyType.贈送_耗材);
                            // The same relation check then runs for bundles, supplies and
                            // additions. Each call gets the store stock and the accumulated
                            // detail-stock links.
                            await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, Core.Enums.OrderDetail.BuyType.租借_組合品);
                            await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                            await checkRelationsStocks(cartItem, ltStoreStockAll, ltDetailStockAll, Core.Enums.OrderDetail.BuyType.加購);
                        }
                    }
                    else
                    {
                        // stock計算
                        Dictionary<string, int> dcCentralAllocated = new Dictionary<string, int>();
                        // Central allocations are keyed as "productId_seatWidth", with -1 for no
                        // width. dcCentralAllocated carries quantities already taken by earlier
                        // items, and dcShortage gathers one message entry per key.
                        Dictionary<string, (string ProductName, int RequiredQty, int AvailableQty)> dcShortage = new Dictionary<string, (string, int, int)>();

                        // Seat width attributes are loaded only to add a width name to the
                        // shortage message.
                        List<Core.Models.ProductAttributes.ListItem>? ltSeatWidthAttrForMsg = await _productService.GetltAttributes(Core.Enums.ProductAttributes.Type.座寬);

                        foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                        {
                            // 組合這個CartItem需占用的所有商品（主商品本體 + 關聯）
                            List<Models.Cart.ProductQtyItem> ltAllocItems = new List<Models.Cart.ProductQtyItem>
                            {
                                new Models.Cart.ProductQtyItem
                                {
                                    // Each item's allocation list starts with the main product
                                    // itself. Relation quantities are added next, only when
                                    // relation data exists.
                                    ProductId = cartItem.ProductId,
                                    SeatWidthAttrId = cartItem.SeatWidthAttrId,
                                    Qty = cartItem.Qty,
                                    ProductCode = cartItem.ProductCode,
                                    ProductType = cartItem.EN_ProductType
                                }
                            };
                            if (ltRelationsAll != null) ltAllocItems.AddRange(cartItem.GetltRequiredQtys(ltRelationsAll, wheelchairCateId));

                            // Only entries of product type 單品 with a positive quantity are checked
                            // and counted. All other entries are skipped.
                            foreach (Models.Cart.ProductQtyItem productItem in ltAllocItems)
                            {
                                // 只檢查 Main（租賃庫存）商品
                                if (productItem.enProductType != Core.Enums.Product.ProductType.單品 || productItem.Qty <= 0) continue;

                                // A missing or non-positive seat width matches central stock of
                                // any width. Otherwise only units of the same width are counted.
                                int availableCentral = ltCentralAvailableStockAll.Count(s => s.ProductId == productItem.ProductId && (productItem.SeatWidthAttrId == null || productItem.SeatWidthAttrId <= 0 || s.SeatWidthAttrId == productItem.SeatWidthAttrId));
                                // Reserved quantity uses the same width rule. With no reserved
                                // list the quantity is 0.
                                int reservedQty = ltReservedDetailAll?.Where(o => o.ProductId == productItem.ProductId && (productItem.SeatWidthAttrId == null || productItem.SeatWidthAttrId <= 0 || o.SeatWidthAttrId == productItem.SeatWidthAttrId)).Sum(o => o.Qty) ?? 0;

                                string key = productItem.ProductId + "_" + (productItem.SeatWidthAttrId ?? -1);
                                int alreadyAllocated = dcCentralAllocated.ContainsKey(key) ? dcCentralAllocated[key] : 0;
                                // Availability for this key is available minus reserved minus
                                // already allocated. For example, 5 available, 2 reserved and 1
                                // allocated leave 2.
                                int availableCentralLeft = availableCentral - reservedQty - alreadyAllocated;
                                // The product as a whole, across every seat width, must also have stock left.
                                int availableProductLeft = ltCentralAvailableStockAll.Count(s => s.ProductId == productItem.ProductId) - (ltReservedDetailAll?.Where(o => o.ProductId == productItem.ProductId).Sum(o => o.Qty) ?? 0) - dcCentralAllocated.Where(kv => kv.Key.StartsWith(productItem.ProductId + "_")).Sum(kv => kv.Value);
                                // The key's figure is capped by what is left for the product
                                // across all widths. For example, width A may show 2 left while
                                // the product has 4 units, 2 reserved and 1 allocated under any
                                // width, so only 1 remains.
                                if (availableProductLeft < availableCentralLeft) availableCentralLeft = availableProductLeft;

                                // A line is written through CreateExceptionLog for every checked
                                // entry, whether or not stock suffices. It records the key, the
                                // required quantity and each term of the subtraction.
                                await CreateExceptionLog(userObj.Id, "OrderController.Create", " " + productItem.ProductId + "/" + (productItem.SeatWidthAttrId ?? -1) + ", " + productItem.ProductCode + ":::" + productItem.enProductType.ToString() + ", required: " + productItem.Qty + ", Central Stock: " + availableCentral + " - Reserved: " + reservedQty + " - Allocated: " + alreadyAllocated + " = " + availableCentralLeft);

                                // A shortage is logged and recorded, but the loop keeps going so
                                // every item is examined before anything is thrown.
                                if (availableCentralLeft < productItem.Qty)
                                {
                                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyStock, EmptyStock(Central): " + productItem.ProductId + "/" + (productItem.SeatWidthAttrId ?? -1) + ", required: " + productItem.Qty + ", availableCentral: " + availableCentralLeft);

                                    // 記錄缺貨資訊（同一 product+座寬 累加，避免主商品與關聯商品重複顯示）
                                    if (dcShortage.ContainsKey(key))
                                    {
                                        // For a key seen before, the required quantity is added
                                        // on. The name and the available figure from the first
                                        // record are kept.
                                        var s = dcShortage[key];
                                        dcShortage[key] = (s.ProductName, s.RequiredQty + productItem.Qty, s.AvailableQty);
                                    }
                                    else
                                    {
                                        // The name falls back to the product code when no product
                                        // is found. A width name is appended in brackets when the
                                        // seat width is positive and its attribute is known.
                                        string productName = ltProductAll?.FirstOrDefault(p => p.Id == productItem.ProductId)?.Name ?? productItem.ProductCode;
                                        if (productItem.SeatWidthAttrId != null && productItem.SeatWidthAttrId > 0)
                                        {
                                            string? seatWidth = ltSeatWidthAttrForMsg?.FirstOrDefault(a => a.Id == productItem.SeatWidthAttrId.Value)?.Name;
                                            if (!string.IsNullOrEmpty(seatWidth))
                                                productName = productName + " (" + seatWidth + ")";
                                        }
                                        // A negative figure is shown as 0 available.
                                        dcShortage[key] = (productName, productItem.Qty, availableCentralLeft < 0 ? 0 : availableCentralLeft);
                                    }
                                }

                                // 累計已配置數量（無論缺貨與否都加，避免下一個 item 誤判）
                                dcCentralAllocated[key] = alreadyAllocated + productItem.Qty;
                            }
                        }

                        // 統一收集缺貨訊息，一次回覆前端
                        if (dcShortage.Count > 0)
                        {
                            // Each shortage becomes one line of the form "name：需 required，可配
                            // available". The lines are joined with newlines and sent as the
                            // EmptyStock message.
                            var ltShortageMsgs = dcShortage.Values
                                .Select(o => o.ProductName + "：需 " + o.RequiredQty + "，可配 " + o.AvailableQty)
                                .ToList();
                            throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyStock, "\n" + string.Join("\n", ltShortageMsgs));
                        }
                    }
                    #endregion
                }

                // 允許出貨到門市的訂單類型
                bool isAllowShipToStore = !ltProductForRent.Any(o => o.FreightTypeId == bedFreightTypeId);
                #endregion

                #region 白名單檢查：運送方式 + 發票資料（擋繞過前端的非法組合）
                // 白名單：
                //   展示：9000
                //   門市出貨：100
                //   其他：200（宅配）；可送門市時另加 300、400，店員再加 100
                int orderShippingMethod = postBody.EN_RentedFor == 200 ? 9000 : postBody.EN_ShippingMethod;

                // orderShippingMethod is forced to 9000 for display orders. For example, a 通路
                // rental from central with no bed allows {200, 100, 300, 400}, while a 直客 order
                // containing a bed allows only {200}.
                List<int> ltAllowedShipping = new List<int>();
                if (postBody.EN_RentedFor == 200)
                {
                    // A display order with a bed item leaves the list empty. That case was already
                    // refused earlier by StoreDisplayNotAllowShippingToStore.
                    if (isAllowShipToStore) ltAllowedShipping.Add(9000);
                }
                else if (orderShipPlace == 200)
                {
                    ltAllowedShipping.Add(100);
                }
                else
                {
                    ltAllowedShipping.Add(200);
                    if (isAllowShipToStore)
                    {
                        if (userObj.enType == Core.Enums.User.Type.通路) ltAllowedShipping.Add(100);
                        ltAllowedShipping.Add(300);
                        ltAllowedShipping.Add(400);
                    }
                }

                if (!ltAllowedShipping.Contains(orderShippingMethod))
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidShippingMethod, 運送方式不在白名單: " + orderShippingMethod.ToString() + ", EN_RentedFor: " + postBody.EN_RentedFor.ToString() + ", orderShipPlace: " + orderShipPlace.ToString() + ", enType: " + userObj.enType.ToString() + ", isAllowShipToStore: " + isAllowShipToStore.ToString());
                    throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidShippingMethod);
                }

                // Home delivery (200) needs a non-blank address. Method 100 needs a positive store
                // id from the delivery data.
                if (orderShippingMethod == 200 && (postBody.Delivery.Address is null || postBody.Delivery.Address.Trim().Length == 0))
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.AddressEmptyError, 無運送地址");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.AddressEmptyError);
                }
                if (orderShippingMethod == 100 && postBody.Delivery.StoreId <= 0)
                {
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidParameter, 未選取還門市");
                    throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidParameter);
                }

                // Invoice rules apply only to non-通路 callers. 通路 orders skip them, and no invoice
                // address row is written for them later.
                if (userObj.enType != Core.Enums.User.Type.通路)
                {
                    // Invoice type must be 100 or 200. Type 200 also needs a non-blank tax number,
                    // which the log calls 三聯式.
                    if (postBody.Invoice.EN_InvoiceType != 100 && postBody.Invoice.EN_InvoiceType != 200)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidParameter, 發票格式不在白名單: " + postBody.Invoice.EN_InvoiceType.ToString());
                        throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidParameter);
                    }
                    if (postBody.Invoice.EN_InvoiceType == 200 && (postBody.Invoice.InvoiceTaxNo is null || postBody.Invoice.InvoiceTaxNo.Trim().Length == 0))
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidParameter, 三聯式未填統一編號");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidParameter);
                    }
                    // The bill type must be 100 or 200. Type 100 (paper) then needs the full
                    // mailing data checked next.
                    if (postBody.Invoice.EN_BillType != 100 && postBody.Invoice.EN_BillType != 200)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.InvalidParameter, 發票索取方式不在白名單: " + postBody.Invoice.EN_BillType.ToString());
                        throw new CustomException<ApiStatus>(ApiStatusEnum.InvalidParameter);
                    }
                    // 紙本發票寄送：補完整欄位檢查（收件人/手機/郵遞區號/地址）
                    if (postBody.Invoice.EN_BillType == 100
                        && (postBody.Invoice.Receiver is null || postBody.Invoice.Receiver.Trim().Length == 0
                          || postBody.Invoice.Mobile is null || postBody.Invoice.Mobile.Trim().Length == 0
                          || postBody.Invoice.ZipCode is null || postBody.Invoice.ZipCode.Trim().Length == 0
                          || postBody.Invoice.Address is null || postBody.Invoice.Address.Trim().Length == 0))
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.AddressEmptyError, 紙本發票寄送資料不完整");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.AddressEmptyError);
                    }
                    // An invoice of type 100 with bill type 200 is the case that requires a mobile
                    // barcode carrier, as the log text says.
                    if (postBody.Invoice.EN_InvoiceType == 100 && postBody.Invoice.EN_BillType == 200)
                    {
                        if (postBody.Invoice.MobileBarcode is null || postBody.Invoice.MobileBarcode.Trim().Length == 0)
                        {
                            await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyMobileBarcode, 電子發票未填手機條碼載具");
                            throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyMobileBarcode);
                        }
                    }
                }
                #endregion

                #region 新增訂單 → 運送方式==宅配 → 郵遞區號檢查
                // Home delivery also needs a zip code. It is tested for length only, without
                // trimming.
                if (orderShippingMethod == 200)
                {
                    if (postBody.Delivery.ZipCode is null || postBody.Delivery.ZipCode.Length == 0)
                    {
                        await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.ZipCodeError, 請選擇縣市");
                        throw new CustomException<ApiStatus>(ApiStatusEnum.ZipCodeError);
                    }
                }
                #endregion

                #region 新增訂單 → 電梯樓層 → 不可為空 + 必要
                // 樓層檢查
                try
                {
                    // CheckFloor receives the shipping method, the freight types of the listed
                    // cart products, and the posted elevator and floor values. Its own
                    // CustomException is logged with those inputs and rethrown unchanged with
                    // throw, so the original status and stack are kept.
                    await _freightService.CheckFloor(orderShippingMethod, ltProductForRent.Select(o => o.FreightTypeId), postBody.Delivery.EN_Elevator, postBody.Delivery.Floor);
                }
                catch (CustomException<ApiStatus>)
                {
                    // 記錄請求內容，方便對資料看是前端/後端哪側 bug
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.EmptyFloor, 未選電梯或樓層, EN_Elevator: " + postBody.Delivery.EN_Elevator.ToString() + ", Floor: " + postBody.Delivery.Floor.ToString());
                    throw;
                }
                #endregion

                // 計算訂單的運費設定
                Core.Models.Freight.Order freightOrderObj = await postBody.HandleFreightage(_freightService, storeUserId, userObj.MarketId);

                // The freight area is taken from the first freight detail with a positive delivery
                // freightage, or -1 when none qualifies. Only home-delivery addresses store it.
                long freightAreaId = freightOrderObj.ltDetailItems?.FirstOrDefault(x => x.DeliveryFreightage > 0)?.DeliveryAreaId ?? -1;

                // Logs the computed freight object in full.
                Velvevio.Debug.AppendLog(Core.Helpers.JsonHelper.ToJson(freightOrderObj), true);
                #endregion


                #region 新增訂單 → DB
                //去資料庫新增訂單Main、OrderAddress、TransferMain、OrderDetail、OrderDetailStock處理
                OrderMain? orderMainObj = null;
                string messages = "";
                try
                {
                    #region 取號
                    // The order number is taken before the transaction scope opens. The negated
                    // user id passed here is also the operator id on every write below.
                    string num = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Order, -1 * userObj.Id);

                    // A transfer number is requested only for store shipping. Otherwise it stays
                    // an empty string and no transfer main is created.
                    string transferNum = "";
                    if (isStoreShipPlace)
                    {
                        transferNum = await _sequenceService.GetNum(Core.Enums.Sequence.Type.Transfer, -1 * userObj.Id);
                    }
                    #endregion

                    // 做Transaction
                    using (System.Transactions.TransactionScope tran = new System.Transactions.TransactionScope(
                        System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                    {
                        #region 新增訂單 → Main → DB
                        // Everything up to tran.Complete runs in the ambient TransactionScope
                        // opened above. Its async flow option lets the transaction follow the
                        // awaits; an exception before Complete disposes the scope without
                        // committing. The main record starts as type 100 and payment status 100,
                        // with invoice data copied as posted.
                        OrderMain entityMain = new OrderMain
                        {
                            OrderNum = num,
                            OriginalId = -1,
                            EN_Type = 100,
                            UserId = userObj.Id,
                            EN_RentedFor = postBody.EN_RentedFor,
                            EN_PayMethod = postBody.EN_PayMethod,
                            EN_ShippingMethod = orderShippingMethod,
                            EN_ShipPlace = orderShipPlace,
                            OwnerStoreId = userObj.StoreId,
                            EN_PaymentStatus = 100,
                            EN_InvoiceType = postBody.Invoice.EN_InvoiceType,
                            InvoiceTaxNo = postBody.Invoice.InvoiceTaxNo,
                            InvoiceTitle = postBody.Invoice.InvoiceTitle,
                            EN_BillType = postBody.Invoice.EN_BillType,
                            MobileBarcode = postBody.Invoice.MobileBarcode,
                            Remark = postBody.Remark
                        };

                        // 直客 and 通路轉介 callers get status 100 and all posted tenant fields, with
                        // source 300 for 通路轉介 and 100 for 直客. 通路 callers get status 210, source
                        // 200 and their username as email. Any other enType sets none of these.
                        if (userObj.enType == Core.Enums.User.Type.直客 || userObj.enType == Core.Enums.User.Type.通路轉介)
                        {
                            entityMain.EN_Status = 100;
                            entityMain.TenantName = postBody.TenantName;
                            entityMain.TenantPhone = postBody.TenantPhone;
                            entityMain.TenantMobile = postBody.TenantMobile;
                            entityMain.TenantZipCode = postBody.TenantZipCode;
                            entityMain.TenantCounty = postBody.TenantCounty;
                            entityMain.TenantCity = postBody.TenantCity;
                            entityMain.TenantAddress = postBody.TenantAddress;
                            entityMain.Email = postBody.Email;
                            entityMain.TenantRelation = postBody.TenantRelation;
                            if (userObj.enType == Core.Enums.User.Type.通路轉介)
                            {
                                entityMain.EN_Source = 300;
                            }
                            else
                            {
                                entityMain.EN_Source = 100;
                            }
                        }
                        else
                        {
                            if (userObj.enType == Core.Enums.User.Type.通路)
                            {
                                entityMain.EN_Status = 210;
                                entityMain.EN_Source = 200;
                                entityMain.Email = userObj.Username;
                                // A 通路 rental copies the posted tenant and store fee. A 通路 display
                                // order uses the caller's own name, phone and mobile, with a fixed
                                // relation text.
                                if (postBody.EN_RentedFor == 100)
                                {
                                    entityMain.StoreOtherFee = postBody.StoreOtherFee;
                                    entityMain.TenantName = postBody.TenantName;
                                    entityMain.TenantPhone = postBody.TenantPhone;
                                    entityMain.TenantMobile = postBody.TenantMobile;
                                    entityMain.TenantRelation = postBody.TenantRelation;
                                }
                                else if (postBody.EN_RentedFor == 200)
                                {
                                    entityMain.TenantName = userObj.Name;
                                    entityMain.TenantPhone = userObj.Phone;
                                    entityMain.TenantMobile = userObj.Mobile;
                                    entityMain.TenantRelation = "門市展示";
                                }
                            }
                        }

                        // The returned entity's Id becomes the OrderId of every address, detail
                        // and transfer row written after this.
                        orderMainObj = await _orderMainRepo.AddAsync(entityMain, (-1 * userObj.Id));

                        Velvevio.Debug.AppendLog(">>ADD NEW ORDER MAIN<< " + Core.Helpers.JsonHelper.ToJson(entityMain));
                        #endregion


                        #region 新增訂單 → 運送地址 → DB
                        // Receiver, mobile and phone always come from the posted delivery data.
                        // The remaining fields depend on the shipping method.
                        Core.Models.Order.DeliveryObj? orderDeliveryObj = new Core.Models.Order.DeliveryObj
                        {
                            OrderId = orderMainObj.Id,
                            Receiver = postBody.Delivery.Receiver,
                            Mobile = postBody.Delivery.Mobile,
                            Phone = postBody.Delivery.Phone
                        };
                        // Store-bound methods, as OrderHelper.IsShipToStore decides, keep the
                        // posted store id. Home delivery (200) clears it and stores the full
                        // address and the freight area.
                        if (OrderHelper.IsShipToStore(orderShippingMethod))
                        {
                            orderDeliveryObj.StoreId = postBody.Delivery.StoreId;
                        }
                        else if (orderShippingMethod == 200)
                        {
                            orderDeliveryObj.StoreId = -1;
                            orderDeliveryObj.ZipCode = postBody.Delivery.ZipCode;
                            orderDeliveryObj.County = postBody.Delivery.County;
                            orderDeliveryObj.City = postBody.Delivery.City;
                            orderDeliveryObj.Address = postBody.Delivery.Address;
                            orderDeliveryObj.FreightAreaId = freightAreaId;
                            // Elevator and floor are stored only when the cart holds a bed item.
                            // The floor is kept only when EN_Elevator is 200, and is -1 otherwise.
                            if (!isAllowShipToStore)
                            {
                                orderDeliveryObj.EN_Elevator = postBody.Delivery.EN_Elevator;
                                orderDeliveryObj.Floor = postBody.Delivery.EN_Elevator == 200 ? postBody.Delivery.Floor : -1;
                            }
                        }
                        else if (orderShippingMethod == 300)
                        {
                            orderDeliveryObj.StoreId = -1;
                        }
                        else if (orderShippingMethod == 400)
                        {
                            orderDeliveryObj.StoreId = -1;
                        }
                        // CreateDeliveryAddress turns the delivery object into address rows. The
                        // list is then extended and written in one AddRangeAsync call.
                        List<OrderAddress> ltAddress = _orderService.CreateDeliveryAddress(orderDeliveryObj);

                        // Non-通路 callers also get an address row of type 300 holding the posted
                        // invoice mailing data.
                        if (userObj.enType != Core.Enums.User.Type.通路)
                        {
                            //訂單運送地址(發票寄送地址)
                            ltAddress.Add(new OrderAddress
                            {
                                OrderId = orderMainObj.Id,
                                EN_Type = 300,
                                StoreId = -1,
                                Receiver = postBody.Invoice.Receiver,
                                Mobile = postBody.Invoice.Mobile,
                                ZipCode = postBody.Invoice.ZipCode,
                                County = postBody.Invoice.County,
                                City = postBody.Invoice.City,
                                Address = postBody.Invoice.Address
                            });
                        }

                        await _orderAddressRepo.AddRangeAsync(ltAddress, (-1 * userObj.Id));

                        Velvevio.Debug.AppendLog(">>ADD NEW ORDER ADDRESS<< " + Core.Helpers.JsonHelper.ToJson(ltAddress));
                        #endregion


                        #region 新增訂單 → 處理TransferMain、OrderDetail、OrderDetailStock → 變更OrderMain的出貨狀態
                        TransferMain? transferMainObj = null;

                        // Store shipping creates one transfer main for the order, dated at the
                        // current local time. Every transfer detail below hangs off it.
                        if (isStoreShipPlace)
                        {
                            transferMainObj = await _transferMainRepo.AddAsync(new TransferMain
                            {
                                OrderMainId = orderMainObj.Id,
                                TransferNum = transferNum,
                                TransferDate = DateTime.Now,
                                Memo = "門市庫存出貨"
                            }, (-1 * userObj.Id));

                            Velvevio.Debug.AppendLog(">>ADD NEW TRANSFER Main<< " + Core.Helpers.JsonHelper.ToJson(transferMainObj));
                        }

                        // Both lists gather entries across all cart items and relation types. They
                        // are written only after the loop, once every detail exists.
                        List<Core.Entities.OrderDetailStock> ltCreateOrderDetailStocks = new List<Core.Entities.OrderDetailStock>();
                        List<Core.Models.StockService.Input.Create> ltCreateStockLogs = new List<Core.Models.StockService.Input.Create>();

                        // 門市展示訂單：暫存關聯明細，待全部處理完後合併建立
                        List<Core.Entities.OrderDetail> ltReservedDetailAll = new List<Core.Entities.OrderDetail>();
                        // Display orders collect the relation details of combined mains here and
                        // insert them merged after all cart items are handled.
                        bool isStoreDisplayOrder = postBody.EN_RentedFor == 200;

                        foreach (Models.Cart.Output.CartItem cartItem in postBody.ltCartItems)
                        {
                            Velvevio.Debug.AppendLog("===== " + cartItem.ProductId + ", " + cartItem.ProductCode + " x " + cartItem.Qty);

                            #region 主商品
                            // A combined main (type 200) on a display order is flattened: its own
                            // detail is not inserted, and only its relation details are kept.
                            ProductMain? mainProductObj = ltProductAll.FirstOrDefault(o => o.Id == cartItem.ProductId);

                            // 門市展示訂單：組合型主商品本身不建立明細，只建立其關聯明細
                            bool flattenForStoreDisplay = isStoreDisplayOrder
                                && mainProductObj is not null
                                && mainProductObj.EN_ProductType == 200;

                            OrderDetail orderDetailObj = new OrderDetail
                            {
                                OrderId = orderMainObj.Id,
                                OriginalId = -1,
                                ParentProductId = -1,
                                ParentOrderDetailId = -1,
                                ProductId = cartItem.ProductId,
                                ProductCode = cartItem.ProductCode,
                                ProductName = cartItem.ProductName,
                                CoverImage = cartItem.CoverImage,
                                FreightTypeId = cartItem.FreightTypeId,
                                EN_PeriodType = cartItem.EN_PeriodType,
                                // 門市展示訂單不計價 → OD 金額欄位清零 + 永久訂單 EndDate
                                UnitPrice = isStoreDisplayOrder ? 0 : cartItem.UnitPrice,
                                Qty = cartItem.Qty,
                                StartDate = cartItem.StartDate,
                                EndDate = isStoreDisplayOrder ? Core.Enums.OrderDetail.PermanentEndDate : cartItem.EndDate,
                                ConsumableFee = cartItem.ConsumableFee,
                                Deposit = isStoreDisplayOrder ? 0 : cartItem.Deposit,
                                DepositRefund = 0,      // 初始退款
                                DeliveryFreightage = cartItem.DeliveryFreightage,
                                TakebackFreightage = cartItem.TakebackFreightage,
                                DeliveryFloorFee = cartItem.DeliveryFloorFee,
                                TakebackFloorFee = cartItem.TakebackFloorFee,
                                EN_RenewStatus = 0,
                                EN_BuyType = cartItem.EN_BuyType,
                                SeatWidthAttrId = cartItem.SeatWidthAttrId,
                                IsAddedAirMattress = cartItem.IsAddedAirMattress
                            };

                            // 設定訂單明細檔狀態
                            if (userObj.enType == Core.Enums.User.Type.直客)
                            {
                                // 直客 details start at status 100 with no cost set here.
                                orderDetailObj.EN_Status = 100;
                            }
                            else if (userObj.enType == Core.Enums.User.Type.通路轉介)
                            {
                                // For 通路轉介, cost is 10 percent of the unit price, rounded half
                                // away from zero. For example, a unit price of 1235 gives 123.5,
                                // which becomes 124.
                                orderDetailObj.EN_Status = 100;
                                // 租借商品：經銷商的成本變成商品的10%
                                orderDetailObj.Cost = (int)Math.Round(cartItem.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                            }
                            else if (userObj.enType == Core.Enums.User.Type.通路)
                            {
                                // 通路 details start at status 200. Cost is copied from the cart
                                // only for rentals (purpose 100), not for display orders.
                                orderDetailObj.EN_Status = 200;
                                // 門市代客租借：帶入成本
                                if (postBody.EN_RentedFor == 100)
                                {
                                    orderDetailObj.Cost = cartItem.Cost;
                                }
                            }

                            // Only non-flattened details are saved. The unsaved object is still
                            // passed to HandleShipTransferMain and to the relation builder as the
                            // main detail.
                            if (!flattenForStoreDisplay)
                            {
                                orderDetailObj = await _orderDetailRepo.AddAsync(orderDetailObj, (-1 * userObj.Id));
                                Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL<< " + Core.Helpers.JsonHelper.ToJson(orderDetailObj));
                            }
                            else
                            {
                                Velvevio.Debug.AppendLog(">>SKIP combined-main OD (store display flatten) for product: " + cartItem.ProductCode);
                            }

                            // 門市出貨處理
                            if (isStoreShipPlace)
                            {
                                // For store shipping, the main item's transfer work appends to the
                                // shared detail-stock and stock-log lists.
                                await HandleShipTransferMain(cartItem, userObj, ltStoreStockAll, orderMainObj, orderDetailObj, transferMainObj, ltCreateOrderDetailStocks, ltCreateStockLogs);
                                Velvevio.Debug.AppendLog("ltCreateOrderDetailStocks: " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetailStocks));
                                Velvevio.Debug.AppendLog("ltCreateStockLogs: " + Core.Helpers.JsonHelper.ToJson(ltCreateStockLogs));
                            }
                            #endregion


                            #region 關聯商品
                            // Every BuyType value except 租借_主產品 is visited. Each of the four known
                            // types maps to its cart list, and any other value leaves the list
                            // null.
                            foreach (Core.Enums.OrderDetail.BuyType enBuyType in Enum.GetValues(typeof(Core.Enums.OrderDetail.BuyType)))
                            {
                                // 不檢查主商品
                                if (enBuyType == Core.Enums.OrderDetail.BuyType.租借_主產品)
                                {
                                    continue;
                                }

                                List<ListItem>? ltCartRelations = null;

                                if (enBuyType == Core.Enums.OrderDetail.BuyType.贈送_耗材)
                                {
                                    ltCartRelations = cartItem.ltGifts;
                                }
                                if (enBuyType == Core.Enums.OrderDetail.BuyType.租借_組合品)
                                {
                                    ltCartRelations = cartItem.ltBundles;
                                }
                                if (enBuyType == Core.Enums.OrderDetail.BuyType.加租_配件耗材)
                                {
                                    ltCartRelations = cartItem.ltSupplies;
                                }
                                if (enBuyType == Core.Enums.OrderDetail.BuyType.加購)
                                {
                                    ltCartRelations = cartItem.ltAdditions;
                                }

                                Velvevio.Debug.AppendLog("關聯商品 " + enBuyType.ToString());
                                // RelationCreate receives all state needed to build details for
                                // this buy type. FlattenParentProductId is set for flattened
                                // combined mains.
                                Helpers.Order.TransformTo.RelationCreate? relationObj = new Helpers.Order.TransformTo.RelationCreate
                                {
                                    enBuyType = enBuyType,
                                    orderMainObj = orderMainObj!,
                                    mainOrderDetailObj = orderDetailObj,
                                    WheelchairCateId = wheelchairCateId,
                                    ltRelationsAll = ltRelationsAll,
                                    ltCartRelations = ltCartRelations,
                                    ltStoreStockAll = ltStoreStockAll,
                                    transferMainObj = transferMainObj,
                                    ltCreateOrderDetailStocks = ltCreateOrderDetailStocks,
                                    ltCreateStockLogs = ltCreateStockLogs,
                                    FlattenParentProductId = flattenForStoreDisplay
                                };

                                // Nothing is written when the builder returns null or an empty
                                // list.
                                List<OrderDetail>? ltCreateOrderDetails = relationObj.GetCreateOrderDetails();

                                if (ltCreateOrderDetails is not null && ltCreateOrderDetails.Count > 0)
                                {
                                    if (flattenForStoreDisplay)
                                    {
                                        // 門市展示訂單：暫存關聯明細，待所有主商品處理完再合併建立
                                        ltReservedDetailAll.AddRange(ltCreateOrderDetails);
                                        Velvevio.Debug.AppendLog(">>PENDING ORDER DETAIL (STORE DISPLAY FLATTEN)<< " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetails));
                                    }
                                    else
                                    {
                                        // 新增訂單明細檔
                                        await _orderDetailRepo.AddRangeAsync(ltCreateOrderDetails, -1 * userObj.Id);
                                        Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL (RELATION)<< " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetails));

                                        // 門市出貨處理
                                        if (isStoreShipPlace)
                                        {
                                            // With store shipping, transfer details are built from
                                            // the newly inserted details, and the details are
                                            // saved again after that.
                                            List<TransferDetail>? ltCreateTransferDetails = relationObj.GetCreateTransferDetails(ltCreateOrderDetails);

                                            if (ltCreateTransferDetails is not null)
                                            {
                                                // 新增移轉明細檔
                                                await _transferDetailRepo.AddRangeAsync(ltCreateTransferDetails, -1 * userObj.Id);
                                                Velvevio.Debug.AppendLog(">>ADD NEW TRANSFER DETAIL (RELATION)<< " + Core.Helpers.JsonHelper.ToJson(ltCreateTransferDetails));

                                                // 更新訂單明細檔
                                                await _orderDetailRepo.UpdateRangeAsync(ltCreateOrderDetails, -1 * userObj.Id);
                                                Velvevio.Debug.AppendLog(">>UPDATE ORDER DETAIL (RELATION)<< " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetails));
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion
                        }

                        // 門市展示訂單：依複合鍵合併暫存的關聯明細，數量加總後建立
                        if (ltReservedDetailAll.Count > 0)
                        {
                            List<Core.Entities.OrderDetail> ltCreateOrderDetails = new List<Core.Entities.OrderDetail>();
                            // Pending display details are merged when product, buy type, seat
                            // width, start and end dates, period type and air mattress flag all
                            // match. The first row of each group keeps its other fields and takes
                            // the summed Qty. For example, two combined mains each giving one unit
                            // of gift product 9 become one row with Qty 2.
                            foreach (var grp in ltReservedDetailAll.GroupBy(o => new { o.ProductId, o.EN_BuyType, o.SeatWidthAttrId, o.StartDate, o.EndDate, o.EN_PeriodType, o.IsAddedAirMattress }))
                            {
                                var merged = grp.First();
                                merged.Qty = grp.Sum(o => o.Qty);
                                ltCreateOrderDetails.Add(merged);
                                if (grp.Count() > 1)
                                {
                                    Velvevio.Debug.AppendLog(">>MERGE Store Display sub OD (before insert): " + merged.ProductCode + " x" + grp.Count() + " => Qty=" + merged.Qty);
                                }
                            }
                            await _orderDetailRepo.AddRangeAsync(ltCreateOrderDetails, -1 * userObj.Id);
                            Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL (STORE DISPLAY FLATTEN, MERGED)<< " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetails));
                        }

                        // 建立庫存記錄
                        if (ltCreateStockLogs.Count > 0)
                        {
                            Velvevio.Debug.AppendLog("建立庫存記錄, ltCreateStockLogs: " + ltCreateStockLogs.Count);
                            // All stock logs gathered from the main and relation steps are written
                            // in one call.
                            await _stockService.CreateLog(ltCreateStockLogs, -1 * userObj.Id);
                        }

                        if (ltCreateOrderDetailStocks.Count > 0)
                        {
                            Velvevio.Debug.AppendLog("記錄訂單品項對應產編, ltCreateOrderDetailStocks: " + ltCreateOrderDetailStocks.Count);
                            // Detail-stock links are written only after every order detail is
                            // inserted.
                            await _orderDetailStockRepo.AddRangeAsync(ltCreateOrderDetailStocks, -1 * userObj.Id);
                            Velvevio.Debug.AppendLog(">>ADD NEW ORDER DETAIL STOCK<< " + Core.Helpers.JsonHelper.ToJson(ltCreateOrderDetailStocks));
                        }

                        // 檢查，變更訂單主檔的出貨狀態
                        await _orderService.CheckAndChangeMainToDelivered(orderMainObj, -1 * userObj.Id);
                        #endregion


                        #region 刪除購物車
                        // Soft-deletes this user's live cart rows whose product matches any posted
                        // product, or whose parent cart matches any posted cart id. This also
                        // removes relation rows tied to a posted parent cart.
                        List<Core.Entities.Cart> ltCarts = await _cartRepo.Where(x => x.DeleteDatetime == null && x.UserId == userObj.Id && (postBody.ltCartItems.Select(o => o.ProductId).Contains(x.ProductId) || postBody.ltCartItems.Select(o => o.CartId).Contains(x.ParentCartId))).ToListAsync();
                        await _cartRepo.MarkDeleteRangeAsync(ltCarts, -1 * userObj.Id);

                        Velvevio.Debug.AppendLog(">>DELETE CART<< ");
                        #endregion


                        #region 展示訂單額外修正 - 不管什麼情境都得處理
                        // Store shipping always ends by adjusting the store's display orders,
                        // using the detail-stock links just created.
                        if (isStoreShipPlace)
                        {
                            Velvevio.Debug.AppendLog(".................修正展示訂單品項...............");
                            // 修正展示訂單的租借狀態與品項
                            await AdjustmentStoreOrders(storeUserId, userObj, ltCreateOrderDetailStocks);
                        }
                        #endregion


                        Velvevio.Debug.AppendLog("=====================================================================================");
                        // Commits everything written inside the scope. Leaving the using block
                        // without reaching this line rolls all of it back.
                        tran.Complete();
                    }

                    // The saved OrderMain, with its generated Id, is returned to the client.
                    return orderMainObj!;
                }
                catch (Exception ex)
                {
                    // Any exception raised during numbering or persistence is logged in full and
                    // replaced by CreateFailure. The validation errors above are thrown outside
                    // this try, so they keep their specific codes.
                    messages = ex.Message;
                    Velvevio.Debug.AppendLog(ex.ToString(), true);
                    await CreateExceptionLog(userObj.Id, "OrderController.Create", "ASE.CreateFailure \r\n" + ex.ToString());
                    throw new CustomException<ApiStatus>(ApiStatusEnum.CreateFailure);
                }
                #endregion
            }

            // Reached only when CheckAndGetUser returned no user.
            return null!;
        }
        #endregion
    }
}
