/*
 * Serves the order screens that list rental orders by stage, build and price a renewal draft, look
 * up one product's availability, and recompute freight for an edited order. Each list endpoint
 * produces CoreOrderMain.FullItem objects and hands them to OrderItemsForListType, which loads the
 * products for the logged-in user's store and shapes the rows. GetUnpaidList gathers its data with
 * its own queries; the other list endpoints and GetRenewOrder get theirs from
 * GetOrderListWithType. The draft built by GetRenewOrder has the same shape that CalculateRenew
 * accepts for pricing and freight. Without a logged-in user the list endpoints return an empty
 * list, and the others return null.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Web.Models.Order.Input;
using ApiStatus = ZendeVio.Core.Enums.ApiStatus;
using Order = ZendeVio.Core.Enums.Order;
using OrderDetailEnums = ZendeVio.Core.Enums.OrderDetail;
using StockEnums = ZendeVio.Core.Enums.Stock;
using ProductRelationEnums = ZendeVio.Core.Enums.ProductRelation;
using ProductAttributesEnums = ZendeVio.Core.Enums.ProductAttributes;
using User = ZendeVio.Core.Models.User;
using CoreOrderMain = ZendeVio.Core.Models.OrderMain;
using ProductRelation = ZendeVio.Core.Models.ProductRelation;
using ProductAttributes = ZendeVio.Core.Models.ProductAttributes;
using Freightage = ZendeVio.Core.Models.Freight;
using StockUtil = ZendeVio.Core.Helpers.ProductHelper.StockUtil;
using WebOrderHelper = ZendeVio.Web.Helpers.Order;
using WebOrderMain = ZendeVio.Web.Models.OrderMain;
using RenewOrder = ZendeVio.Web.Models.RenewOrder;
using OrderModels = ZendeVio.Web.Models.Order;
using OrdeItemrDetailModels = ZendeVio.Web.Models.OrderDetail.Item;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Su = ZendeVio.Core.Su;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>
        /// Selects main orders whose status is past 詢問中 and whose payment status is 待付款, by integer
        /// comparison of the enum values. Only details at or beyond 已出貨 are kept for them.
        /// </summary>
        [HttpGet]
        public async Task<object> GetUnpaidList()
        {
            IQueryable<OrderMain> query = (await QueryOrderMainQueryWithUser())
                .Where(r => r.EN_Status > (int)Core.Enums.OrderMain.Status.詢問中 && r.EN_PaymentStatus == (int)Core.Enums.OrderMain.PaymentStatus.待付款);

            Su.Debug.AppendLog("\r\n=========================================================================== \r\n待付款: \r\n===========================================================================");

            // The main orders are loaded first so their ids can be passed into the later detail
            // and address queries as a local collection. When no order matches, those queries
            // return nothing.
            List<OrderMain> ltMainAll = await query.ToListAsync();

            IQueryable<OrderDetail> detailQuery = _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltMainAll.Select(o => o.Id).Contains(r.OrderId) && r.EN_Status >= (int)OrderDetailEnums.Status.已出貨);
            List<OrderDetail> ltDetailAll = await detailQuery.ToListAsync();
            // Stays null when there are no detail rows, and FullOrderMain then receives null
            // rather than an empty list.
            List<VOrderDetailWithStock>? ltDetailStockAll = null;
            if (ltDetailAll != null && ltDetailAll.Count > 0)
            {
                List<long> detailIds = ltDetailAll.Select(x => x.Id).ToList();
                // Details with a positive OriginalId also pull in the stock view rows of the
                // detail they came from. For example, detail 12 with OriginalId 7 loads rows for
                // both 12 and 7.
                detailIds.AddRange(ltDetailAll.Where(x => x.OriginalId > 0).Select(x => x.OriginalId).ToList());
                IQueryable<VOrderDetailWithStock> detailStockQuery = _orderDetailWithStockRepo.ReadOnly().Where(r => detailIds.Contains((long)r.OrderDetailId));
                ltDetailStockAll = await detailStockQuery.ToListAsync();
            }

            List<OrderAddress> ltAddressAll = await _orderAddressRepo.ReadOnly().Where(r => ltMainAll.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null).ToListAsync();

            // Both lookup maps are built before the transform, which needs them alongside the raw
            // rows to assemble each FullItem.
            Dictionary<long, string> dcParentProductCode = await OrderHelper.GetParentProductCodes(_productService, ltDetailAll);

            Dictionary<long, int> dcSeatWidthCm = await OrderHelper.GetSeatWidthCmMap(_productService);

            List<CoreOrderMain.FullItem> ltMainFullItems = WebOrderHelper.TransformTo.FullOrderMain(ltMainAll, ltDetailAll, ltDetailStockAll, ltAddressAll, dcParentProductCode, dcSeatWidthCm);
            // Adds the store-scoped product data and turns the full items into list rows.
            List<WebOrderMain.ListTypeItem> list = await OrderItemsForListType(ltMainFullItems);
            return list;
        }
        [HttpGet]
        public async Task<object> GetRentedList()
        {
            Su.Debug.AppendLog("\r\n=========================================================================== \r\n租用中: \r\n===========================================================================");
            // The filtering for this stage is done by GetOrderListWithType, so this endpoint and
            // the two below differ only in the list type they pass.
            var ltMainFullItems = await GetOrderListWithType(Order.ListType.租用中);
            List<WebOrderMain.ListTypeItem> list = await OrderItemsForListType(ltMainFullItems);
            return list;
        }
        [HttpGet]
        public async Task<object> GetExpiringList()
        {
            Su.Debug.AppendLog("\r\n=========================================================================== \r\n即將結束租用: \r\n===========================================================================");
            var ltMainFullItems = await GetOrderListWithType(Order.ListType.即將結束租用);
            // Logs the order count before and the row count after OrderItemsForListType, so the
            // two numbers can be compared in the debug log.
            Su.Debug.AppendLog("ltMainAll: " + ltMainFullItems.Count);
            List<WebOrderMain.ListTypeItem> list = await OrderItemsForListType(ltMainFullItems);
            Su.Debug.AppendLog("Result: " + list.Count);
            return list;
        }
        [HttpGet]
        public async Task<object> GetReturnableList()
        {
            Su.Debug.AppendLog("\r\n=========================================================================== \r\n轉退租: \r\n===========================================================================");
            List<CoreOrderMain.FullItem> ltMainAll = await GetOrderListWithType(Order.ListType.轉退租);
            List<WebOrderMain.ListTypeItem> list = await OrderItemsForListType(ltMainAll);
            return list;
        }
        #region 續租單

        /// <summary>
        /// listType is parsed from its numeric string. Enum.Parse also accepts a number that no
        /// ListType member defines and returns it as is. An empty result for orderId raises
        /// NotFound.
        /// </summary>
        [HttpGet]
        public async Task<object> GetRenewOrder([FromQuery] long orderId, [FromQuery] int listType)
        {
          Velvevio.Debug.AppendLog("========================== GetRenewOrder Start ==========================");

          var userObj = await CheckAndGetUser();

          if (userObj != null)
          {
            var listTypeEnum = (Core.Enums.Order.ListType)System.Enum.Parse(
              typeof(Core.Enums.Order.ListType), listType.ToString());
            var ltOrder = await GetOrderListWithType(listTypeEnum, orderId);
            if (ltOrder == null || ltOrder.Count() == 0)
              throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(
                Core.Enums.ApiStatus.ApiStatusEnum.NotFound);

            #region Buisness Logic

            // Only the first matching order is used to build the draft.
            var orderObj = ltOrder.First();
            var ltProductIds = new List<long>();

            // 撈出非耗材商品有用到的所有 Ids
            if (orderObj.Details.List != null)
            {
              // Collects the ids of the main products and of every gift, bundle, supply and
              // addition. The list can hold duplicates; it is only used to fetch products in one
              // call.
              ltProductIds = orderObj.Details.List.Select(o => o.ProductId).ToList();
              foreach (var item in orderObj.Details.List)
              {
                if (item.ltGifts != null)
                  ltProductIds.AddRange(item.ltGifts.Select(o => o.ProductId));

                if (item.ltBundles != null)
                  ltProductIds.AddRange(item.ltBundles.Select(o => o.ProductId));

                if (item.ltSupplies != null)
                  ltProductIds.AddRange(item.ltSupplies.Select(o => o.ProductId));

                if (item.ltAdditions != null)
                  ltProductIds.AddRange(item.ltAdditions.Select(o => o.ProductId));
              }
            }

            // 撈出所有可能會用到的商品清單 (訂單關聯商品可能已下架)
            var ltProductAll = await _productService.GetList(ltProductIds, userObj.StoreId);

            // 撈出可能會有用到的 Attributes
            var ltAttributesAll = await _productService.GetProductAttributes();

            // 建立續租單
            var renewOrder = new Models.RenewOrder.Main();
            // Fills the draft from the source order before the delivery, invoice and detail parts
            // are set separately below.
            Core.Helpers.ConvertHelper.Reflection<Models.RenewOrder.Main, Core.Models.OrderMain.FullItem>(renewOrder, orderObj);

            // 撈出「配送資訊」、「發票資訊」
            renewOrder.Delivery = await _orderService.GetDeliveryObj(orderObj.Id, Core.Enums.OrderAddress.Type.出貨);
            renewOrder.Invoice = await _orderService.GetInvoiceObj(orderObj.Id);

            // 建立續租明細
            renewOrder.Details = new List<Models.RenewOrder.Detail>();
            if (ltProductAll != null && orderObj.Details.List != null)
            {
              // EndDate is nullable, so Max over no 租借_主產品 rows gives null instead of throwing,
              // and LastlyEndDate is then null.
              var lastlyEndDate = orderObj.Details.List
                .Where(o => o.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品)
                .Max(o => o.EndDate);
              renewOrder.LastlyEndDate = lastlyEndDate;
              // The renewal apply date is tomorrow by the server's local calendar.
              renewOrder.ApplyDate = System.DateTime.Today.AddDays(1);

              // 抓出「有效的」主商品
              var ltMainItems = orderObj.Details.List
                .Where(o => o.EN_Status < (int)Core.Enums.OrderDetail.Status.轉續租 && o.ParentProductId == -1)
                .OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName)
                .ToList();
              foreach (var item in ltMainItems)
              {
                var detail = new Models.RenewOrder.Detail();
                Core.Helpers.ConvertHelper.Reflection<Models.RenewOrder.Detail, Core.Models.OrderDetail.DetailItem>(detail, item);

                #region 更新一些資料
                // 更新「座寬」名稱
                if (detail.SeatWidthAttrId > 0)
                {
                  var attrObj = ltAttributesAll.FirstOrDefault(o =>
                    o.EN_Type == (int)Core.Enums.ProductAttributes.Type.座寬 && o.Id == detail.SeatWidthAttrId);
                  if (attrObj != null)
                    detail.SeatWidthAttrName = attrObj.Name;
                }

                detail.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.未確認;
                // The renewal starts the day after the current period ends: an item ending on day
                // D renews from D+1. EndDate.Value throws if a valid main item has no end date.
                detail.RenewStartDate = item.EndDate.Value.AddDays(1);
                // The renewal end date comes from the start date and the item's original period
                // type.
                detail.RenewEndDate = Core.Helpers.OrderHelper.GetEndDate(detail.RenewStartDate.Value, item.EN_PeriodType);
                #endregion

                // 只有回收的主商品會產續租單
                var productObj = ltProductAll.Where(o => o.Id == item.ProductId).FirstOrDefault();
                // An item is added only if its product is found and has EN_Recovery == 1. Other
                // items are dropped even though their detail was already prepared. Additions are
                // not carried over; only gifts, bundles and supplies are.
                if (productObj != null && productObj.EN_Recovery == 1)
                {
                  detail.ltGifts = Helpers.Order.GetRenewRelationItems(item.ltGifts, ltProductAll);
                  detail.ltBundles = Helpers.Order.GetRenewRelationItems(item.ltBundles, ltProductAll);
                  detail.ltSupplies = Helpers.Order.GetRenewRelationItems(item.ltSupplies, ltProductAll);
                  renewOrder.Details.Add(detail);
                }
              }
            }

            #endregion

            Velvevio.Debug.AppendLog("========================== GetRenewOrder End ==========================");

            return renewOrder;
          }

          return null;
        }
        #endregion

        /// <summary>
        /// Gathers the product ids of every detail across all the orders and loads them in one call
        /// scoped to the user's store. Orders with a null detail list add no ids. Without a
        /// logged-in user the result is an empty list and no products are loaded.
        /// </summary>
        private async Task<List<WebOrderMain.ListTypeItem>> OrderItemsForListType(List<CoreOrderMain.FullItem> ltMainAll)
        {
            List<WebOrderMain.ListTypeItem> ltRes = new();
            User? loginedUser = await CheckAndGetUser();
            if (loginedUser != null)
            {
                long storeId = loginedUser.StoreId;

                List<long> ltProductIds = new();
                foreach (CoreOrderMain.FullItem item in ltMainAll)
                {
                    if (item.Details.List != null)
                    {
                        ltProductIds.AddRange(item.Details.List.Select(o => o.ProductId).ToList());
                    }
                }
                List<ProductMain> ltProductsObj = await _productService.GetList(ltProductIds, storeId);
                ltRes = WebOrderHelper.GetOrderItemsForListType(ltMainAll, ltProductsObj);
            }
            return ltRes;
        }

        /// <summary>
        /// Reprices a renewal draft posted by the client. The body is copied into a new object, and
        /// the COD flags are then overwritten with the logged-in user's settings, whatever the body
        /// carried.
        /// </summary>
        [HttpPost]
        public async Task<object> CalculateRenew([FromBody] RenewOrder.Main patchBody)
        {
            Su.Debug.AppendLog("========================== CalculateRenew Start ==========================");

            // 登入者
            User? loginedUser = await CheckAndGetUser();
            if (loginedUser != null)
            {
                RenewOrder.Main orderObj = new();
                ConvertHelper.Reflection(orderObj, patchBody);
                orderObj.IsCodConsumableFee = loginedUser.isCodConsumableFee;
                orderObj.IsCodFreight = loginedUser.isCodFreight;

                // 價格試算
                if (orderObj.Details != null && orderObj.Details.Count > 0)
                {
                    Su.Debug.AppendLog("--------------------------- 價格檢查 ---------------------------");
                    // Main product ids and supply ids are fetched together so that one product
                    // lookup covers both price loops.
                    List<long> ltAllProductIds = orderObj.Details.Select(x => x.ProductId).ToList();
                    foreach (RenewOrder.Detail item in orderObj.Details)
                    {
                        if (item.ltSupplies != null && item.ltSupplies.Count > 0)
                        {
                            ltAllProductIds.AddRange(item.ltSupplies.Select(o => o.ProductId).ToList());
                        }
                    }
                    List<ProductMain> ltProductsObj = await _productService.GetList(ltAllProductIds, loginedUser.StoreId);
                    // If none of the requested products are found, the call fails with NotFound.
                    // If only some are missing, it fails later with NotExistProduct on the first
                    // missing one.
                    if (ltProductsObj == null || ltProductsObj.Count == 0)
                    {
                        // 找不到商品資料
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                    }
                    foreach (RenewOrder.Detail item in orderObj.Details)
                    {
                        ProductMain? productObj = ltProductsObj.FirstOrDefault(o => o.Id == item.ProductId);
                        if (productObj == null)
                        {
                            // 找不到租賃商品訂單
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                        }
                        // Any unit price sent by the client is replaced by the rental price for
                        // the item's period type.
                        item.UnitPrice = WebOrderHelper.GetRentalUnitPrice(productObj, (int)item.PeriodType);
                        if (item.ltSupplies != null && item.ltSupplies.Count > 0)
                        {
                            foreach (OrderModels.RelationItem obj in item.ltSupplies)
                            {
                                productObj = ltProductsObj.FirstOrDefault(o => o.Id == obj.ProductId);
                                if (productObj == null)
                                {
                                    // 找不到租賃商品訂單
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotExistProduct);
                                }
                                // A supply with EN_RenewCharged == 0 is free on renewal. Otherwise
                                // it is priced with the main item's period type, not a period of
                                // its own.
                                if (productObj.EN_RenewCharged == 0)
                                {
                                    obj.UnitPrice = 0;
                                }
                                else
                                {
                                    obj.UnitPrice = WebOrderHelper.GetRentalUnitPrice(productObj, (int)item.PeriodType);
                                }
                            }
                        }
                    }

                    // Freight is computed only when there are details. A draft with no details
                    // comes back as the copied body with only the COD flags set.
                    orderObj = await HandleRenewFreightage(orderObj, loginedUser);
                }

                Su.Debug.AppendLog("========================== CalculateRenew End ==========================");

                return orderObj;
            }
            return null;
        }

        /// <summary>
        /// Returns one product prepared as a new rental detail line with quantity 1, together with
        /// its related items and availability. oid is passed only to the lookup of reserved order
        /// details.
        /// </summary>
        [HttpGet]
        public async Task<object> GetProduct([FromQuery] long pid, [FromQuery] long oid)
        {
            User? loginedUser = await CheckAndGetUser();
            if (loginedUser != null)
            {
                long storeId = loginedUser.StoreId;
                ProductMain productObj = await _productService.GetOne(pid, storeId, true);
                if (productObj == null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }
                OrdeItemrDetailModels res = new OrdeItemrDetailModels();
                // This check always passes, because a null product already threw NotFound above.
                if (productObj != null)
                {
                    // reflection
                    ConvertHelper.Reflection(res, productObj);
                    res.ProductId = productObj.Id;
                    res.ProductName = productObj.Name;
                    res.Qty = 1;
                    res.EN_BuyType = (int)OrderDetailEnums.BuyType.租借_主產品;

                    List<long> productMainIds = new List<long> { productObj.Id };
                    List<ProductRelation.ListItem> ltRelationAll = await _productService.GetProductRelationList(pid, storeId);
                    if (ltRelationAll != null && ltRelationAll.Count > 0)
                    {
                        productMainIds.AddRange(ltRelationAll.Select(o => o.ProductId).ToList());
                        // Distinct removes repeats, including the main product's own id if a
                        // relation lists it again.
                        productMainIds = productMainIds.Distinct().ToList();
                    }
                    List<Stock> ltStockAll = await _stockService.GetStocks(productMainIds, StockEnums.Status.可租用);
                    List<OrderDetail> ltReservedDetailAll = await _orderService.GetReservedOrderDetails(productMainIds, oid);

                    long wheelchairCateId = await _sysConfigService.GetCateId_Wheelchair();

                    List<ProductAttributes.ListItem> ltSeatWidthAttrAll = await _productService.GetltAttributes(ProductAttributesEnums.Type.座寬);
                    // StockUtil.Item combines rentable stock, reserved details, relations and
                    // seat-width attributes. The availability and relation lists below are all
                    // read from it.
                    StockUtil.Item stockUtilItem = new StockUtil.Item()
                    {
                        MainProductId = productObj.Id,
                        ProductType = productObj.EN_ProductType,
                        ltRelationAll = ltRelationAll,
                        ltStockAll = ltStockAll,
                        ltReservedDetailAll = ltReservedDetailAll,
                        CategoryId = productObj.CategoryId,
                        WheelchairCateId = wheelchairCateId,
                        ltSeatWidthAttrAll = ltSeatWidthAttrAll
                    };

                    res.AvailableQty = stockUtilItem.AvailableQty;

                    res.ltRelationsGifts = stockUtilItem.GetltRelationItems(ProductRelationEnums.RelationType.贈品);
                    res.ltRelationsSupplies = stockUtilItem.GetltRelationItems(ProductRelationEnums.RelationType.耗材);
                    res.ltRelationsAdditions = stockUtilItem.GetltRelationItems(ProductRelationEnums.RelationType.加購);
                    res.ltRelationsBundles = stockUtilItem.GetltRelationItems(ProductRelationEnums.RelationType.組合品);
                    res.ltSeatWidthAttrs = stockUtilItem.GetltSeatWidthAttrs();
                    // When seat widths exist and at least one has stock, AvailableQty becomes the
                    // smallest positive per-width quantity. Widths with 3, 0 and 5 give 3. If
                    // every width is zero, the product-level figure is kept.
                    if (res.ltSeatWidthAttrs != null && res.ltSeatWidthAttrs.Count > 0)
                    {
                        if (res.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Count() > 0)
                        {
                            res.AvailableQty = res.ltSeatWidthAttrs.Where(o => o.AvailableQty > 0).Min(o => o.AvailableQty);
                        }
                    }
                }
                return res;
            }
            return null;
        }

        /// <summary>
        /// Recomputes freight and floor fees for an edited order. Whether freight is charged for
        /// delivery and takeback comes from the stored order loaded by patchBody.Id, not from the
        /// request body.
        /// </summary>
        [HttpPost]
        public async Task<object> CalculateOrder([FromBody] CalculateOrder patchBody)
        {
            // 登入者
            User? loginedUser = await CheckAndGetUser();
            if (loginedUser != null)
            {
                // 訂單ID需提供(因為需要限制只有同一張訂單可以相互轉換的正確性)
                OrderMain mainObj = await _orderService.CheckAndGetOrderMain(patchBody.Id);

                WebOrderMain.Item orderObj = new();
                ConvertHelper.Reflection(orderObj, patchBody);
                Freightage.Order freightOrder = new()
                {
                    EN_ShippingMethod = orderObj.EN_ShippingMethod,
                    ZipCode = orderObj.Delivery.ZipCode,
                    IsChargeDeliveryFreight = mainObj.IsChargeDeliveryFreight,
                    IsChargeTakebackFreight = mainObj.IsChargeTakebackFreight,
                };
                // Floor details are taken from the delivery address so that floor fees can be
                // computed along with freight.
                freightOrder.SetFloor(orderObj.Delivery);

                // 將 orderObj.Details.List 轉成一個方便後續操作的 ValueTuple 型別清單
                var ltFreightPairs = (orderObj.Details.List ?? new())
                    .Select(o => (orderObj: o, freightItem: new Freightage.Order.DetailItem
                    {
                        ProductId = o.ProductId,
                        SeatWidthAttrId = o.SeatWidthAttrId,
                        ProductName = o.ProductName,
                        FreightTypeId = o.FreightTypeId,
                        DeliveryFreightage = o.DeliveryFreightage,
                        TakebackFreightage = o.TakebackFreightage,
                        StartDate = o.StartDate,
                        EndDate = o.EndDate
                    }))
                    .ToList();

                // ltDetailItems is left unset when the order has no detail list.
                if (orderObj.Details.List != null)
                {
                    freightOrder.ltDetailItems = ltFreightPairs.Select(p => p.freightItem).ToList();
                }

                // 計算訂單的運費等
                freightOrder = await _freightService.HandleOrderFreightage(freightOrder, loginedUser.StoreId, loginedUser.MarketId);

                if (orderObj.Details.List != null)
                {
                    // COD flags come from the logged-in user on both the detail container and each
                    // detail line.
                    orderObj.Details.IsCodConsumableFee = loginedUser.isCodConsumableFee;
                    orderObj.Details.IsCodFreight = loginedUser.isCodFreight;

                    // 回寫計算結果（使用 ValueTuple 解構）
                    foreach (var (o, item) in ltFreightPairs)
                    {
                        o.IsCodConsumableFee = loginedUser.isCodConsumableFee;
                        o.DeliveryFreightage = item.DeliveryFreightage;
                        o.TakebackFreightage = item.TakebackFreightage;
                        o.DeliveryFloorFee = item.DeliveryFloorFee;
                        o.TakebackFloorFee = item.TakebackFloorFee;
                    }
                }
                return orderObj;
            }
            return null;
        }
    }
}
