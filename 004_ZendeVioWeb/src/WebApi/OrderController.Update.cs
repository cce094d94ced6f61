/*
 * Handles a PATCH that edits an order still in status 210 for the store that owns it, checking the
 * whole request before writing anything and then writing every change inside one transaction. Each
 * check stops at the first failure by throwing CustomException<ApiStatus>, usually after recording
 * the reason through CreateExceptionLog; stock is the one check that gathers every short product
 * and reports them together in a single message. The write phase updates the order header and
 * replaces the delivery addresses. It keeps existing main detail rows whose id and product still
 * match, soft deletes the other main rows together with all existing relation rows, and rebuilds
 * relation rows for each buy type through RelationCreate. For new combined products on
 * store-display orders the main row is not saved, and its relation rows are merged at the end
 * through MergeOrAddDisplayDetail.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Web.Helpers;
using static ZendeVio.Web.Helpers.Order;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using static ZendeVio.Web.Models.Order.Input;
using ZendeVio.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Linq;
using Su = ZendeVio.Core.Su;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using Stock = ZendeVio.Core.Entities.Stock;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using Store = ZendeVio.Core.Entities.Store;
using User = ZendeVio.Core.Models.User;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    #region update
    /// <summary>
    /// Receives the whole edited cart in UpdateOrder. Main lines carry their existing OrderDetail
    /// Id, and Id &lt;= 0 marks a new line; relation items arrive in per-line lists such as
    /// ltRelationsSupplies and ltRelationsAdditions.
    /// </summary>
    [HttpPatch]
    public async Task<IActionResult> UpdateOrder([FromBody] UpdateOrder patchBody)
    {
        // When no user comes back, every check and write below is skipped and the method falls
        // straight through to Ok().
        User? userObj = await CheckAndGetUser();

        //Exception CheckAndGetUser();
        if (userObj != null)
        {
            // The store id serves three purposes below: the ownership check, the store-scoped
            // product and relation lookups, and the freight calculation. The market id is used
            // only for freight.
            long storeId = userObj.StoreId;
            long marketId = userObj.MarketId;

            // Only orders that are not soft deleted are considered, so an order that was removed
            // earlier answers NotFound, the same as an unknown id.
            OrderMain? orderMainObj = await _orderMainRepo
                .FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);

            if (orderMainObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            //已送單
            if (orderMainObj.EN_Status != 210)
            {
                // Any status other than 210 is refused with NotAuth before anything else about the
                // request is looked at.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }

            //非訂單擁有者
            if (orderMainObj.OwnerStoreId != storeId)
            {
                // An order belonging to another store is refused with the same NotAuth status as a
                // wrong order state, so the caller cannot tell the two cases apart.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }


            //品項為空，移除訂單
            if (patchBody.Details.List == null || patchBody.Details.List.Count == 0)
            {
                // An empty or null detail list is refused here rather than being treated as a way
                // to clear the order; the list is read without a null check on Details itself.
                await CreateExceptionLog(
                    userObj.Id,
                    "OrderController.UpdateOrder",
                    "ASE.EmptyCart, 品項不可為空"
                );
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
            }

            //驗證承租人資料(必填)
            if (orderMainObj.EN_RentedFor == 100)
            {
                // For orders with EN_RentedFor 100 the tenant fields are required, and a value
                // made only of whitespace counts as empty because it is trimmed before the length
                // test.
                if (patchBody.TenantName == null || patchBody.TenantName.Trim().Length == 0)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.EmptyTenant, 無承租人資料-TenantName"
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyTenant);
                }

                // Each missing tenant field writes its own log text but returns the same
                // EmptyTenant status, so the log is the only place that shows which field was
                // missing.
                if (patchBody.TenantMobile == null || patchBody.TenantMobile.Trim().Length == 0)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.EmptyTenant, 無承租人資料-TenantMobile"
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyTenant);
                }

                // These three checks are what make the null-forgiving assignments of the tenant
                // fields inside the transaction hold.
                if (patchBody.TenantRelation == null || patchBody.TenantRelation.Trim().Length == 0)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.EmptyTenant, 無承租人資料-TenantRelation"
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyTenant);
                }
            }

            //檢查主項是否可出租(狀態、座寬)，是否可賣斷
            List<Models.Cart.ProductQtyItem> ltRequiredQtys = new List<Models.Cart.ProductQtyItem>();
            // Product ids are taken as they stand, so two lines for the same product put that id
            // in the list twice.
            List<long> productMainIds = patchBody.Details.List.Select(x => x.ProductId).ToList();

            // This lookup is not scoped to the store, unlike the one further down. Its result is
            // reused later for the freight types passed to CheckFloor and for the bed flag, so
            // only main products count there, never relation items.
            List<ZendeVio.Core.Entities.ProductMain> ltProductForRent = await _productService.GetList(productMainIds);

            // If not one requested product is found, the whole cart is refused as EmptyCart. A
            // partial miss is caught per line in the loop below instead.
            if (ltProductForRent == null || ltProductForRent.Count == 0)
            {
                await CreateExceptionLog(
                    userObj.Id,
                    "OrderController.UpdateOrder",
                    "ASE.EmptyCart, 檢查是否上架，產品資料錯誤"
                );
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
            }

            // 門市出租/展示 CREATE 同款：配送方式 / 品項 FreightTypeId 組合驗證（居家照顧床決策）
            {
                // If any main product has the bed freight type configured in system settings, the
                // order is refused for EN_RentedFor 200 and for EN_ShipPlace 200, each case with
                // its own status.
                long bedFreightTypeIdForCheck = await _sysConfigService.GetBedFreightTypeId();
                if (ltProductForRent.Any(o => o.FreightTypeId == bedFreightTypeIdForCheck))
                {
                    if (orderMainObj.EN_RentedFor == 200)
                    {
                        await CreateExceptionLog(
                            userObj.Id,
                            "OrderController.UpdateOrder",
                            "ASE.StoreDisplayNotAllowShippingToStore, 門市展示訂單含無法配送到門市的品項(居家照顧床)"
                        );
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.StoreDisplayNotAllowShippingToStore);
                    }
                    if (orderMainObj.EN_ShipPlace == 200)
                    {
                        await CreateExceptionLog(
                            userObj.Id,
                            "OrderController.UpdateOrder",
                            "ASE.ShipFromStoreNotAllowShippingToStore, 門市出貨訂單含無法配送到門市的品項(居家照顧床)"
                        );
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ShipFromStoreNotAllowShippingToStore);
                    }
                }
            }

            foreach (var detailItem in patchBody.Details.List)
            {
                // Each line is matched to its product by id. A line whose product was not returned
                // fails with NotExistProduct, and the product id and code are written to the log.
                var productObj = ltProductForRent.FirstOrDefault(o => o.Id == detailItem.ProductId);

                if (productObj == null)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.NotExistProduct, NotExistProduct: " + detailItem.ProductId + ", " + detailItem.ProductCode
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                }

                //Exception IsWheelchair()，是否輪椅
                bool isWheelchair = await _productService.IsWheelchair(productObj.CategoryId);
                // Wheelchair lines must name a positive seat width attribute. All other lines are
                // forced to -1, so the stock filters and allocation keys further down treat them
                // as matching any seat width.
                if (isWheelchair)
                {
                    if (detailItem.SeatWidthAttrId == null || detailItem.SeatWidthAttrId <= 0)
                    {
                        await CreateExceptionLog(
                            userObj.Id,
                            "OrderController.UpdateOrder",
                            "ASE.CartError_SeatWidth, 座寬錯誤: " + detailItem.ProductCode
                        );
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.CartError_SeatWidth);
                    }
                }
                else
                {
                    detailItem.SeatWidthAttrId = -1;
                }

                // Each main line adds its own required quantity here. Relation quantities are
                // appended below, and the list is then grouped by product.
                ltRequiredQtys.Add(new Models.Cart.ProductQtyItem
                {
                    ProductId = detailItem.ProductId,
                    SeatWidthAttrId = detailItem.SeatWidthAttrId,
                    Qty = detailItem.Qty,
                    ProductCode = detailItem.ProductCode,
                    ProductType = detailItem.EN_ProductType,
                });
            }


            //檢查關連商品的組合是否正確，租、購、贈，座寬
            long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();

            // Collects the ids of the relation products named by the cart, so their stock and
            // product data are loaded together with the main products.
            List<long> relationProductIds = new List<long>();

            //搜尋所有需要的關連(含贈品)
            //Exception GetProductRelationList()
            List<Core.Models.ProductRelation.ListItem> ltRelationAll = await _productService.GetProductRelationList(productMainIds, storeId);

            //關連商品為空，若有一筆關連出現，表示驗證失敗
            if (ltRelationAll == null)
            {
                // When no relation definitions exist for these products, any positive BuyQty among
                // a line's supplies or additions means the cart asks for relations it cannot have.
                // Gift and bundle lists are not part of this sum.
                if (patchBody.Details.List.Sum(o => o.ltRelationsSupplies.Sum(a => a.BuyQty) + o.ltRelationsAdditions.Sum(c => c.BuyQty)) > 0)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.RelationErrorCart, 關聯商品錯誤（無關連商品）"
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                }
            }
            else
            {
                // After this branch the required list is grouped by ProductId. Quantities are
                // summed, while seat width, code and type come from the first entry, so entries
                // for product 42 with Qty 1 and Qty 2 become a single entry with Qty 3.
                foreach (var detailItem in patchBody.Details.List)
                {
                    //依主項整理所有關聯商品id
                    relationProductIds.AddRange(detailItem.GetRelationProductIds(ltRelationAll));
                    //依關聯整理所需數量
                    ltRequiredQtys.AddRange(detailItem.GetltRequiredQtys(ltRelationAll, wheelchairCateId));
                }
                //所有關連商品清單(不重複)
                relationProductIds = relationProductIds.Distinct().ToList();
            }

            //以產品id 為一組條件整理出所需要的產品數量
            ltRequiredQtys = ltRequiredQtys
                .GroupBy(o => o.ProductId)
                .Select(g => new Models.Cart.ProductQtyItem
                {
                    ProductId = g.Key,
                    SeatWidthAttrId = g.First().SeatWidthAttrId,
                    Qty = g.Sum(o => o.Qty),
                    ProductCode = g.First().ProductCode,
                    ProductType = g.First().ProductType
                })
                .ToList();


            //檢查庫存
            List<long> productIdsAll = new List<long>();
            // The union of main and relation ids is made distinct before it is used for the
            // store-scoped product lookup and the stock query.
            productIdsAll.AddRange(productMainIds);
            productIdsAll.AddRange(relationProductIds);
            productIdsAll = productIdsAll.Distinct().ToList();

            // Unlike the earlier lookup, this one passes the store id. Its result is used for
            // pricing and for the product type that decides which lines are stock checked.
            List<ProductMain> ltProductAll = await _productService.GetList(productIdsAll, storeId);
            if (ltProductAll == null || ltProductAll.Count == 0)
            {
                await CreateExceptionLog(
                    userObj.Id,
                    "OrderController.UpdateOrder",
                    "ASE.EmptyCart, 產品資料錯誤"
                );
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyCart);
            }

            //可用庫存（中央倉on hand）
            List<Stock>? ltCentralAvailableStockAll = await _stockService.GetStocks(productIdsAll, Core.Enums.Stock.Status.可租用);
            // A null stock result becomes an empty list, so every Count below gives 0 and any
            // single-item line with Qty > 0 comes out short.
            ltCentralAvailableStockAll = ltCentralAvailableStockAll ?? new List<Stock>();
            //已占用庫存（reserved）- 排除本訂單欲編輯者
            List<OrderDetail> ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productIdsAll, orderMainObj.Id);

            //設定價格
            foreach (var detailItem in patchBody.Details.List)
            {
                // Every line must also exist in the store-scoped list. This is what lets the stock
                // loop below use First without a missing-product check.
                var productObj = ltProductAll.FirstOrDefault(o => o.Id == detailItem.ProductId);

                if (productObj == null)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.NotExistProduct, NotExistProduct: " + detailItem.ProductId + ", " + detailItem.ProductCode
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                }

                // Calls SetttingPrice with the product loaded for this store. It changes the
                // request line in place before its prices are copied into OrderDetail rows.
                detailItem.SetttingPrice(productObj);
            }

            //一次回報所有缺貨品項
            Dictionary<string, (string ProductName, int TotalRequired, int TotalAvailable)> dcShortage =
                new Dictionary<string, (string ProductName, int TotalRequired, int TotalAvailable)>();

            // 庫存不足訊息需區分座寬；座寬名稱一次查好
            List<Core.Models.ProductAttributes.ListItem>? ltSeatWidthAttrForMsg =
                await _productService.GetltAttributes(Core.Enums.ProductAttributes.Type.座寬);

            //本次編輯已分配給各商品的數量，同商品多行需扣除先前分配
            //key：productId_seatWidthAttrId
            Dictionary<string, int> dcCentralAllocated = new Dictionary<string, int>();

            foreach (var detailItem in patchBody.Details.List)
            {
                // First cannot throw here, because the pricing loop above has already refused any
                // line whose product is missing from ltProductAll.
                var productObj = ltProductAll.First(o => o.Id == detailItem.ProductId);

                // Only single-item products with a positive quantity are checked against central
                // stock; combined products and zero-quantity lines are skipped.
                if (productObj.EN_ProductType == (int)Core.Enums.Product.ProductType.單品
                    && detailItem.Qty > 0)
                {
                    //中央倉on hand
                    int centralCount = ltCentralAvailableStockAll.Count(s =>
                s.ProductId == detailItem.ProductId && (detailItem.SeatWidthAttrId == null || detailItem.SeatWidthAttrId <= 0 || s.SeatWidthAttrId == detailItem.SeatWidthAttrId));
                    //其他訂單已占用
                    int reservedQty = ltReservedDetailAll?.Where(o => o.ProductId == detailItem.ProductId
                    && (detailItem.SeatWidthAttrId == null || detailItem.SeatWidthAttrId <= 0 || o.SeatWidthAttrId == detailItem.SeatWidthAttrId)).Sum(o => o.Qty) ?? 0;

                    // The key combines the product id with the seat width, or -1, so "42_7" and
                    // "42_-1" are counted apart. Both the allocation and the shortage entries use
                    // this same key.
                    string key = detailItem.ProductId + "_" + (detailItem.SeatWidthAttrId ?? -1);
                    // Worked example: with 5 units on hand, 2 reserved by other orders and two
                    // lines of Qty 2 on the same key, the first line gets 5-2-0=3 and passes, and
                    // the second gets 5-2-2=1 and is short.
                    int alreadyAllocated = dcCentralAllocated.ContainsKey(key) ? dcCentralAllocated[key] : 0;
                    //可用庫存 = 中央倉on hand - 已占用 - 本次已分配
                    int availableCentral = centralCount - reservedQty - alreadyAllocated;

                    // This entry is written for every checked line, short or not, so the stock
                    // arithmetic can be followed afterwards in the exception log.
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        " " + detailItem.ProductId + "/" + (detailItem.SeatWidthAttrId ?? -1) + ", " +
                        detailItem.ProductCode + ", required: " + detailItem.Qty + ", Central: " + centralCount +
                        " - Reserved: " + reservedQty +
                        " - Allocated: " + alreadyAllocated + " = " + availableCentral
                    );

                    // A shortage does not throw at once. It is recorded so that the loop goes on
                    // and every short product can be reported together.
                    if (availableCentral < detailItem.Qty)
                    {
                        await CreateExceptionLog(
                            userObj.Id,
                            "OrderController.UpdateOrder",
                            "ASE.EmptyStock, EmptyStock(Central): " + detailItem.ProductId + "/" + (detailItem.SeatWidthAttrId ?? -1) +
                            ", required: " + detailItem.Qty + ", availableCentral: " + availableCentral
                        );

                        // When a later line hits a key that is already short, its quantity is
                        // added to the required total, while the available figure from the first
                        // short line is kept.
                        if (dcShortage.ContainsKey(key))
                        {
                            var (accPName, accRequired, accAvailable) = dcShortage[key];
                            dcShortage[key] = (accPName, accRequired + detailItem.Qty, accAvailable);
                        }
                        else
                        {
                            // The message label is the product name, or the code if the name is
                            // null, followed by the seat width name in parentheses when a positive
                            // seat width matches a loaded attribute.
                            string seatWidthForMsg = productObj?.Name ?? detailItem.ProductCode;
                            if (detailItem.SeatWidthAttrId.HasValue && detailItem.SeatWidthAttrId > 0)
                            {
                                string? seatWidthAttrNameForMsg = ltSeatWidthAttrForMsg
                                    ?.FirstOrDefault(a => a.Id == detailItem.SeatWidthAttrId.Value)?.Name;
                                if (!string.IsNullOrEmpty(seatWidthAttrNameForMsg))
                                {
                                    seatWidthForMsg = seatWidthForMsg + " (" + seatWidthAttrNameForMsg + ")";
                                }
                            }
                            // A negative availability, which happens when reservations exceed
                            // stock on hand, is reported as 0.
                            dcShortage[key] = (seatWidthForMsg, detailItem.Qty,
                                availableCentral < 0 ? 0 : availableCentral);
                        }
                    }

                    // 累加本次分配量（不論是否缺貨都累加，明確反映本次訂單用量）
                    dcCentralAllocated[key] = alreadyAllocated + detailItem.Qty;
                }
            }

            // Each short key becomes one line in the form "name：需 N，可配 M", and all of them are
            // joined with newlines into the EmptyStock error.
            if (dcShortage.Count > 0)
            {
                //顯示時註明產品名稱和座寬
                List<string> ltShowList = dcShortage.Values.Select(o =>
                    $"{o.ProductName}：需 {o.TotalRequired}，可配 {o.TotalAvailable}").ToList();
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyStock,
                    "\n" + string.Join("\n", ltShowList));
            }


            //檢查樓層與郵遞區號
            if (patchBody.EN_ShippingMethod == (int)Core.Enums.OrderMain.ShippingMethod.到府收送)
            {
                // Only home delivery (到府收送) needs a zip code. The other shipping methods do not
                // look at it.
                if (patchBody.Delivery.ZipCode == null || patchBody.Delivery.ZipCode.Length == 0)
                {
                    await CreateExceptionLog(
                        userObj.Id,
                        "OrderController.UpdateOrder",
                        "ASE.ZipCodeError, 請選擇縣市"
                    );
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.ZipCodeError);
                }
            }

            try
            {
                // CheckFloor receives the freight types of the main products together with the
                // elevator and floor choice, and signals a problem by throwing
                // CustomException<ApiStatus>.
                await _freightService.CheckFloor(
                    patchBody.EN_ShippingMethod,
                    ltProductForRent.Select(o => o.FreightTypeId),
                    patchBody.Delivery.EN_Elevator,
                    patchBody.Delivery.Floor
                );
            }
            catch (Core.Middlewares.CustomException<Core.Enums.ApiStatus>)
            {
                // Records the elevator and floor values that were sent, and then throw; passes on
                // the original exception with its stack trace unchanged.
                await CreateExceptionLog(
                    userObj.Id,
                    "OrderController.UpdateOrder",
                    "ASE.EmptyFloor, 未選電梯或樓層, EN_Elevator: " + patchBody.Delivery.EN_Elevator + ", Floor: " + patchBody.Delivery.Floor
                );
                throw;
            }

            // 居家照顧床：先判斷旗標，後續儲存地址以此為準
            long bedFreightTypeIdForFloor = await _sysConfigService.GetBedFreightTypeId();
            // This is the same bed test that was run earlier. Its result decides further down
            // whether the elevator and floor are stored with the delivery address.
            bool hasBed = ltProductForRent.Any(o => o.FreightTypeId == bedFreightTypeIdForFloor);

            //計算運費
            Core.Models.Freight.Order freightageOrder = await patchBody.HandleFreightage(_freightService, storeId, marketId, orderMainObj.IsChargeDeliveryFreight, orderMainObj.IsChargeTakebackFreight); 

            // The freight area is the first DeliveryAreaId above zero among the freightage details
            // from HandleFreightage, or -1 when there is none or the list is null. It is stored
            // only on home-delivery addresses.
            long freightAreaId = freightageOrder.ltDetailItems?.FirstOrDefault(x => x.DeliveryAreaId > 0)?.DeliveryAreaId ?? -1;

            //--------以上(驗證)-----------

            //--------以下(修改)-----------
            using (TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // Every write below runs inside the enclosing TransactionScope with async flow
                // enabled, so the ambient transaction follows each await. If a step throws before
                // Complete, the scope is disposed without completing and the enlisted changes are
                // rolled back.
                orderMainObj.StoreOtherFee = patchBody.StoreOtherFee;
                if (orderMainObj.EN_RentedFor == 100)
                {
                    // The tenant fields are overwritten only for EN_RentedFor 100, which are the
                    // same orders whose tenant fields were checked earlier. Other orders keep
                    // their stored tenant values.
                    orderMainObj.TenantName = patchBody.TenantName!;
                    orderMainObj.TenantMobile = patchBody.TenantMobile!;
                    orderMainObj.TenantRelation = patchBody.TenantRelation!;
                }
                orderMainObj.EN_ShippingMethod = patchBody.EN_ShippingMethod;
                orderMainObj.Remark = patchBody.Remark;
                // The header is saved before the addresses and details are touched. Each write in
                // this method passes the negated user id as the actor argument.
                await _orderMainRepo.UpdateAsync(orderMainObj, -userObj.Id);

                //刪除變動
                Su.Debug.AppendLog("=== OrderAddress, 先刪再重新加入 ===");
                // 撈出訂單所有 OrderAddress 軟刪
                List<OrderAddress> deleteRecords = await _orderAddressRepo
                    .Where(r => r.OrderId == patchBody.Id && r.DeleteDatetime == null)
                    .ToListAsync();

                // Every current address of the order is soft deleted and then a single new set is
                // built from the request, so the stored addresses always follow the latest
                // shipping method.
                await _orderAddressRepo.MarkDeleteRangeAsync(deleteRecords, -userObj.Id);

                //create
                Core.Models.Order.DeliveryObj deliveryObj = new Core.Models.Order.DeliveryObj()
                {
                    OrderId = orderMainObj.Id,
                    Receiver = patchBody.Delivery.Receiver,
                    Mobile = patchBody.Delivery.Mobile
                };
                // Ship-to-store methods keep the store picked in the request. The other methods
                // set StoreId to -1, and home delivery also copies the address fields and the
                // freight area.
                if (OrderHelper.IsShipToStore(patchBody.EN_ShippingMethod))
                {
                    deliveryObj.StoreId = patchBody.Delivery.StoreId;
                }
                else if (patchBody.EN_ShippingMethod == (int)Core.Enums.OrderMain.ShippingMethod.到府收送)
                {
                    deliveryObj.StoreId = -1; //同TransformTo.Delivery
                    deliveryObj.ZipCode = patchBody.Delivery.ZipCode;
                    deliveryObj.County = patchBody.Delivery.County;
                    deliveryObj.City = patchBody.Delivery.City;
                    deliveryObj.Address = patchBody.Delivery.Address;
                    deliveryObj.FreightAreaId = freightAreaId;

                    // hasBed 已在更上層（運費計算前）決定

                    if (hasBed) //若有居家照顧床，用前端切換的才更新
                    {
                        deliveryObj.EN_Elevator = patchBody.Delivery.EN_Elevator;
                        // Floor is stored only when there is no elevator (無電梯), otherwise -1. The
                        // elevator and floor are written only for orders holding a bed.
                        deliveryObj.Floor = patchBody.Delivery.EN_Elevator == (int)Core.Enums.OrderAddress.Elevator.無電梯 ? patchBody.Delivery.Floor : -1;
                    }
                }
                else if (patchBody.EN_ShippingMethod == (int)Core.Enums.OrderMain.ShippingMethod.到店自取及歸還)
                {
                    deliveryObj.StoreId = -1;
                }
                else if (patchBody.EN_ShippingMethod == (int)Core.Enums.OrderMain.ShippingMethod.龜山工廠自取及歸還)
                {
                    deliveryObj.StoreId = -1;
                }

                // The address rows are produced by CreateDeliveryAddress from deliveryObj and then
                // added in one call.
                List<OrderAddress> ltOrderAddressObj = _orderService.CreateDeliveryAddress(deliveryObj);
                await _orderAddressRepo.AddRangeAsync(ltOrderAddressObj, -userObj.Id);

                //刪除主子層變動的訂單品項
                Su.Debug.AppendLog("=== OrderDetail, 主項 diff 更新 / 子項重建 ===");

                // 商品清單
                List<ProductMain> ltEditProductAll = await _productService.GetList(
                    patchBody.Details.List.Select(o => o.ProductId).Distinct().ToList(), storeId
                );

                // 既有訂單明細：主項（ParentOrderDetailId = -1）vs 關聯項（ParentOrderDetailId != -1）
                List<OrderDetail> ltAllExisting = await _orderDetailRepo
                    .Where(r => r.OrderId == patchBody.Id && r.DeleteDatetime == null)
                    .ToListAsync();
                // Main rows have ParentOrderDetailId -1. Every other row belongs to a main row and
                // is rebuilt from scratch, so the reserved-details variable is reused here to hold
                // those relation rows.
                List<OrderDetail> ltExistingTops = ltAllExisting.Where(o => o.ParentOrderDetailId == -1).ToList();
                ltReservedDetailAll = ltAllExisting.Where(o => o.ParentOrderDetailId != -1).ToList();
                // A kept main row must both appear in the request by its Id and still carry the
                // same ProductId. Changing the product on an existing line therefore counts as
                // removing the old row and adding a new one.
                Dictionary<long, OrderDetail> dcExistingTopById = ltExistingTops.ToDictionary(o => o.Id);

                // 找出被刪除的主項（top-level，ParentOrderDetailId=-1）
                HashSet<long> setKeepIds = patchBody.Details.List
                    .Where(o => o.Id > 0 && dcExistingTopById.TryGetValue(o.Id, out OrderDetail? keepTop)
                        && keepTop.ProductId == o.ProductId)
                    .Select(o => o.Id)
                    .ToHashSet();
                // Request lines with Id <= 0 are new, so only existing main rows whose id is
                // absent from the request, or whose product changed, are removed.
                List<OrderDetail> ltRemovedTopLevel = ltExistingTops.Where(o => !setKeepIds.Contains(o.Id)).ToList();

                //被刪除的主項與所有既有關聯項一起軟刪，關聯項於下方重建
                List<OrderDetail> ltDeleteDetailRecords = new();
                // Removed main rows and every existing relation row are soft deleted together.
                // Kept main rows are not deleted and are updated in place below.
                ltDeleteDetailRecords.AddRange(ltRemovedTopLevel);
                ltDeleteDetailRecords.AddRange(ltReservedDetailAll);

                // When nothing is removed and no relation rows existed, the delete call is skipped
                // entirely.
                if (ltDeleteDetailRecords.Count > 0)
                {
                    await _orderDetailRepo.MarkDeleteRangeAsync(ltDeleteDetailRecords, -userObj.Id);
                    Su.Debug.AppendLog(">>MARK DELETE<< removedTopLevel=" + ltRemovedTopLevel.Count + ", subs=" + ltReservedDetailAll.Count, true);
                }

                // Relation rows of flattened store-display combos are held here and written only
                // after every main line has been processed.
                List<OrderDetail> ltPendingFlattenSubs = new List<OrderDetail>();

                foreach (var item in patchBody.Details.List)
                {
                    Su.Debug.AppendLog("===== " + item.ProductId + ", " + item.ProductCode + " x " + item.Qty);

                    bool isRentedForStore = orderMainObj.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.門市展示;

                    // 主項 diff 更新：拿 detail.Id 在既有 dict 找舊 row，相同產品就沿用同行（保 Id 不變）；
                    // 不存在才新建
                    OrderDetail? orderDetailObj = null;
                    // A kept line reuses the stored row, so its Id stays the same. Any other line,
                    // whether it has Id <= 0 or an unmatched Id, gets a new row with
                    // ParentOrderDetailId -1.
                    if (setKeepIds.Contains(item.Id))
                    {
                        orderDetailObj = dcExistingTopById[item.Id];
                    }

                    bool isAddNew = orderDetailObj == null;
                    if (isAddNew)
                    {
                        orderDetailObj = new OrderDetail()
                        {
                            OrderId = orderMainObj.Id,
                            OriginalId = -1,
                            ParentProductId = -1,
                            ParentOrderDetailId = -1,
                            ProductId = item.ProductId,
                        };
                    }

                    var productObj = ltEditProductAll?.FirstOrDefault(o => o.Id == item.ProductId);
                    // Flattening applies only to a newly added line of a combined product on a
                    // store-display order. An existing combo line that is kept is updated as a
                    // normal main row.
                    bool flattenForStoreDisplay = isAddNew && orderMainObj.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.門市展示 &&
                        productObj?.EN_ProductType == (int)Core.Enums.Product.ProductType.組合;

                    orderDetailObj.ProductCode = item.ProductCode;
                    orderDetailObj.ProductName = item.ProductName;
                    orderDetailObj.CoverImage = item.CoverImage;
                    orderDetailObj.FreightTypeId = item.FreightTypeId;
                    orderDetailObj.EN_PeriodType = item.EN_PeriodType;
                    // Store-display orders store zero for the unit price, the consumable fee and
                    // the deposit, whatever the request sends. DepositRefund is reset to 0 for
                    // every row.
                    orderDetailObj.UnitPrice = isRentedForStore ? 0 : item.UnitPrice;
                    orderDetailObj.Qty = item.Qty;
                    orderDetailObj.StartDate = item.StartDate;
                    // The permanent end date is given only to new store-display rows. Kept rows
                    // take the EndDate from the request.
                    orderDetailObj.EndDate = isRentedForStore && isAddNew ? Core.Enums.OrderDetail.PermanentEndDate : item.EndDate;
                    orderDetailObj.ConsumableFee = isRentedForStore ? 0 : item.ConsumableFee;
                    orderDetailObj.Deposit = isRentedForStore ? 0 : item.Deposit;
                    orderDetailObj.DepositRefund = 0;
                    orderDetailObj.DeliveryFreightage = item.DeliveryFreightage;
                    orderDetailObj.TakebackFreightage = item.TakebackFreightage;
                    orderDetailObj.DeliveryFloorFee = item.DeliveryFloorFee;
                    orderDetailObj.TakebackFloorFee = item.TakebackFloorFee;
                    // The status is 200 for users of type 通路 and 100 for every other user type,
                    // and it is rewritten on kept rows as well.
                    orderDetailObj.EN_Status = userObj.Type == (int)Core.Enums.User.Type.通路 ? 200 : 100;
                    orderDetailObj.EN_RenewStatus = 0;
                    orderDetailObj.EN_BuyType = item.EN_BuyType;
                    orderDetailObj.SeatWidthAttrId = item.SeatWidthAttrId;

                    //partner報單-成本看售價，預設「四捨五入」
                    if (userObj.Type == (int)Core.Enums.User.Type.通路轉介)
                    {
                        // Worked example: a UnitPrice of 1,005 gives 100.5, which rounds away from
                        // zero to a cost of 101. Users of type 通路 on 客人租用 orders take the Cost
                        // sent in the request, and for any other case Cost is left as it is.
                        orderDetailObj.Cost = (int)Math.Round(item.UnitPrice * 0.1, MidpointRounding.AwayFromZero);
                    }
                    else if (userObj.Type == (int)Core.Enums.User.Type.通路 && orderMainObj.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.客人租用)
                    {
                        orderDetailObj.Cost = item.Cost;
                    }

                    // For a flattened combo the main row is never written. Its relation rows are
                    // still built below from this unsaved object.
                    if (flattenForStoreDisplay)
                    {
                        Su.Debug.AppendLog(">>SKIP combined-main OD (store display flatten) for product: " + item.ProductCode);
                    }
                    else if (isAddNew)
                    {
                        // The row returned by AddAsync replaces the local object, so the relation
                        // rows built below are created from the saved main row.
                        orderDetailObj = await _orderDetailRepo.AddAsync(orderDetailObj, -userObj.Id);
                        Su.Debug.AppendLog(">>ADD ORDER DETAIL<< " + orderDetailObj.Id);
                    }
                    else
                    {
                        orderDetailObj = await _orderDetailRepo.UpdateAsync(orderDetailObj, -userObj.Id);
                        Su.Debug.AppendLog(">>UPDATE ORDER DETAIL<< " + orderDetailObj.Id);
                    }

                    //新增主項的關聯項（贈品、搭售、耗材、加購）
                    foreach (Core.Enums.OrderDetail.BuyType enBuyType in (Core.Enums.OrderDetail.BuyType[])Enum.GetValues(typeof(Core.Enums.OrderDetail.BuyType)))
                    {
                        // The main rental type is skipped. Every other buy type takes its own relation
                        // list from the request line, and a type with no matching list passes
                        // null.
                        if (enBuyType != Core.Enums.OrderDetail.BuyType.租借_主產品)
                        {
                            List<Core.Models.ProductRelation.ListItem>? ltCartRelations = null;
                            if ((int)enBuyType == (int)Core.Enums.OrderDetail.BuyType.贈送_耗材)
                            {
                                ltCartRelations = item.ltRelationsGifts;
                            }
                            if ((int)enBuyType == (int)Core.Enums.OrderDetail.BuyType.租借_組合品)
                            {
                                ltCartRelations = item.ltRelationsBundles;
                            }
                            if ((int)enBuyType == (int)Core.Enums.OrderDetail.BuyType.加租_配件耗材)
                            {
                                ltCartRelations = item.ltRelationsSupplies;
                            }
                            if ((int)enBuyType == (int)Core.Enums.OrderDetail.BuyType.加購)
                            {
                                ltCartRelations = item.ltRelationsAdditions;
                            }

                            // A new RelationCreate is built for each buy type, each with its own
                            // empty stock log list. FlattenParentProductId carries the flattening
                            // flag into the building of the relation rows.
                            Helpers.Order.TransformTo.RelationCreate relationCreate = new Helpers.Order.TransformTo.RelationCreate
                            {
                                enBuyType = enBuyType
                                ,
                                orderMainObj = orderMainObj
                                ,
                                mainOrderDetailObj = orderDetailObj
                                ,
                                WheelchairCateId = wheelchairCateId
                                ,
                                ltRelationsAll = ltRelationAll
                                ,
                                ltCartRelations = ltCartRelations
                                ,
                                ltCreateStockLogs = new List<ZendeVio.Core.Models.StockService.Input.Create>()
                                ,
                                FlattenParentProductId = flattenForStoreDisplay,
                            };

                            List<OrderDetail> ltOrderDetailObj = relationCreate.GetCreateOrderDetails();
                            if (ltOrderDetailObj != null && ltOrderDetailObj.Count > 0)
                            {
                                // Flattened relation rows are held back for merging. All others
                                // are added straight away for this buy type.
                                if (flattenForStoreDisplay)
                                {
                                    ltPendingFlattenSubs.AddRange(ltOrderDetailObj);
                                }
                                else
                                {
                                    await _orderDetailRepo.AddRangeAsync(ltOrderDetailObj, -userObj.Id);
                                }
                            }
                        }
                    }

                    orderDetailObj = null;
                }

                foreach (OrderDetail subObj in ltPendingFlattenSubs)
                {
                    // Each held-back relation row is passed on its own to MergeOrAddDisplayDetail.
                    // This runs after every main line and its relation rows have been written, and
                    // still inside the transaction.
                    await _orderService.MergeOrAddDisplayDetail(subObj, -userObj.Id);
                }

                // Complete is reached only when no write above has thrown. It commits the header,
                // the addresses and the detail changes together.
                tran.Complete();
            }
        }

        // The answer carries no body. It is also returned when CheckAndGetUser gave back no user.
        return Ok();
    }
    #endregion
}
