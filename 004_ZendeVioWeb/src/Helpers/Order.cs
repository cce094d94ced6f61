/*
 * Builds order data for web views and creates the detail, transfer, stock, renewal and return rows
 * that derive from an order's main lines. GetRentalUnitPrice picks a weekly or monthly charge and
 * rejects negative prices, and Renew calls it through GetRentalUnitPriceWithCost. FullOrderMain
 * turns order, detail, stock and address entities into FullItem trees. GetOrderItemsForListType
 * then narrows those trees into list rows, using ListTypeItem.GetRelationItems for each line's
 * children. RelationCreate, Renew and Recycle are set up through their properties and then called.
 * They fill lists supplied by the caller and change the original detail entities in place; nothing
 * is saved here.
 */
using ZendeVio.Core.Middlewares;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Web.Helpers
{
    /// <summary>
    /// Static helpers plus builder classes nested under TransformTo; the class itself keeps no
    /// state between calls.
    /// </summary>
    public class Order
    {

        /// <summary>
        /// 依週/月計價取單價；0 合法、負值代表品項未填週/月價
        /// → 丟 CustomException(803) 擋單，避免將負值寫進 DB。
        /// </summary>
        public static int GetRentalUnitPrice(
            ZendeVio.Core.Entities.ProductMain productObj,
            int enPeriodType)
        {
            // Any period type other than 週租 takes the monthly charge, including unexpected values;
            // for example, a value equal to 週租 reads WeeklyCharge and anything else reads
            // MonthlyCharge.
            var unitPrice = enPeriodType == (int)ZendeVio.Core.Enums.OrderDetail.PeriodType.週租
                ? productObj.WeeklyCharge
                : productObj.MonthlyCharge;

            // Only a negative price is rejected; zero is returned unchanged as a valid price.
            if (unitPrice < 0)
            {
                // The product Id, product code and period type are logged before throwing, so the
                // rejected item can be identified from the log.
                Velvevio.Debug.AppendLog(
                    "======Web.Helpers.Order.GetRentalUnitPrice======" +
                    "ASE.PriceError, 該品項不提供此計價方式: " +
                    productObj.Id.ToString() + ", " +
                    productObj.ProductCode + ", EN_PeriodType: " + enPeriodType.ToString());

                // The method never returns in this case; callers in a loop, such as Renew, stop
                // partway with whatever they had already added to their lists.
                throw new CustomException<ZendeVio.Core.Enums.ApiStatus>(
                    ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
            }
            return unitPrice;
        }

        /// <summary>
        /// 取單價與成本（進貨價）。
        /// </summary>
        public static (int UnitPrice, int Cost) GetRentalUnitPriceWithCost(
            ZendeVio.Core.Entities.ProductMain productObj,
            int enPeriodType)
        {
            // The price is looked up first, so a negative price throws before the cost is read;
            // the cost itself has no negative check.
            var unitPrice = GetRentalUnitPrice(productObj, enPeriodType);
            // Uses the same period rule as the price: 週租 selects WeeklyCost and every other value
            // selects MonthlyCost, so the price and the cost always come from the same period.
            var cost = enPeriodType == (int)ZendeVio.Core.Enums.OrderDetail.PeriodType.週租
                ? productObj.WeeklyCost
                : productObj.MonthlyCost;
            return (unitPrice, cost);
        }

        #region Mthods / Private

        /// <summary>
        /// Takes FullItems shaped like those from FullOrderMain and builds list rows from them. It
        /// keeps only top-level lines whose product has EN_Recovery == 1, drops orders that end up
        /// with no lines, and sorts what remains.
        /// </summary>
        public static List<ZendeVio.Web.Models.OrderMain.ListTypeItem> GetOrderItemsForListType(
            List<ZendeVio.Core.Models.OrderMain.FullItem> ltMainAll,
            List<ZendeVio.Core.Entities.ProductMain> ltProductAll)
        {
            var ltOutput = new List<ZendeVio.Web.Models.OrderMain.ListTypeItem>();
            foreach (var mainItem in ltMainAll)
            {
                var mainOutput = new ZendeVio.Web.Models.OrderMain.ListTypeItem();
                ZendeVio.Core.Helpers.ConvertHelper.Reflection(mainOutput, mainItem);
                mainOutput.IsShow = true;
                // Assigned explicitly after the reflection step, so the output always carries the
                // source receiver value.
                mainOutput.DeliveryReceiver = mainItem.DeliveryReceiver;

                // Starts as an empty list so the count check further down works even when no lines
                // are added.
                mainOutput.Details = new List<ZendeVio.Web.Models.OrderDetail.ListTypeItem>();
                // With a null or empty product list, or a null detail list, no lines are added and
                // the whole order is left out of the result.
                if (ltProductAll != null && ltProductAll.Count > 0 && mainItem.Details.List != null)
                {
                    // Lines are visited by start date, then end date, then product name.
                    foreach (var item in mainItem.Details.List
                                .OrderBy(o => o.StartDate)
                                .ThenBy(o => o.EndDate)
                                .ThenBy(o => o.ProductName)
                                .ToList())
                    {
                        var mainDetailOutput = new ZendeVio.Web.Models.OrderDetail.ListTypeItem();
                        ZendeVio.Core.Helpers.ConvertHelper.Reflection(mainDetailOutput, item);

                        // Looks up the product by ProductId; a line whose product is not in
                        // ltProductAll is skipped.
                        var productObj = ltProductAll.Where(o => o.Id == item.ProductId).FirstOrDefault();
                        // The same EN_Recovery == 1 rule is applied again to each child by
                        // GetRelationItems, so both a line and its children need a recovering
                        // product to be shown.
                        if (productObj != null && productObj.EN_Recovery == 1)
                        {
                            // The order's list holds top-level lines only, so the line's own gifts,
                            // bundles and supplies are passed in, under this line's Id, by which
                            // relation items are found.
                            var opt = new Order.TransformTo.ListTypeItem()
                            {
                                mainItem = mainDetailOutput,
                                ltDetailItemAll = new[] { item.ltGifts, item.ltBundles, item.ltSupplies }.Where(l => l != null).SelectMany(l => l)
                                    .Select(o => ZendeVio.Core.Helpers.ConvertHelper.Reflection(new ZendeVio.Core.Models.OrderDetail.DetailItem { ParentOrderDetailId = item.Id }, o)).ToList(),
                                ltProductAll = ltProductAll
                            };
                            // Each call filters the shared pool by one buy type. GetRelationItems
                            // returns null rather than an empty list when nothing matches, so
                            // these three properties may be null. ltAdditions from FullOrderMain
                            // is not carried into this view.
                            mainDetailOutput.ltGifts = opt.GetRelationItems(ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材);
                            mainDetailOutput.ltBundles = opt.GetRelationItems(ZendeVio.Core.Enums.OrderDetail.BuyType.租借_組合品);
                            mainDetailOutput.ltSupplies = opt.GetRelationItems(ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材);

                            // Sits inside the EN_Recovery check, so lines for non-recovering
                            // products never reach Details.
                            mainOutput.Details.Add(mainDetailOutput);
                        }


                    }

                }

                // An order whose lines were all filtered out is left out of the result rather than
                // shown empty.
                if (mainOutput.Details.Count > 0)
                {
                    mainOutput.Details = mainOutput.Details
                        .OrderBy(o => o.StartDate)
                        .ThenBy(o => o.EndDate)
                        .ThenBy(o => o.ProductName)
                        .ToList();

                    // The renew button is shown only when at least one kept top-level line has
                    // EN_RenewStatus 未確認. The status of child items is not considered.
                    mainOutput.ShowRenewBtn = false;
                    if (mainOutput.Details.Any(o => o.EN_RenewStatus == (int)ZendeVio.Core.Enums.OrderDetail.RenewStatus.未確認))
                    {
                        mainOutput.ShowRenewBtn = true;
                    }

                    ltOutput.Add(mainOutput);
                }

            }

            // The final order is EN_RentedFor, then FirstStartDate, with Id last so that ties
            // always come out in the same order.
            return ltOutput
                .OrderBy(o => o.EN_RentedFor)
                .ThenBy(o => o.FirstStartDate)
                .ThenBy(o => o.Id)
                .ToList();
        }

        /// <summary>
        /// Returns only items whose product has EN_Recovery == 1. For null or empty input, or when
        /// nothing is kept, it returns null rather than an empty list.
        /// </summary>
        public static List<ZendeVio.Web.Models.Order.RelationItem> GetRenewRelationItems(
            List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltDetailAll,
            List<ZendeVio.Core.Entities.ProductMain> ltProductAll)
        {
            if (ltDetailAll != null && ltDetailAll.Count > 0)
            {
                var ltOutput = new List<ZendeVio.Web.Models.Order.RelationItem>();
                foreach (var entity in ltDetailAll)
                {
                    // A detail whose ProductId has no matching product is skipped.
                    var productObj = ltProductAll.Where(o => o.Id == entity.ProductId).FirstOrDefault();
                    if (productObj != null && productObj.EN_Recovery == 1)
                    {
                        var item = new ZendeVio.Web.Models.Order.RelationItem();
                        ZendeVio.Core.Helpers.ConvertHelper.Reflection(item, entity);

                        // An item not charged on renewal is shown at price 0; for example, a
                        // copied UnitPrice of 150 with EN_RenewCharged 0 becomes 0, while any
                        // other EN_RenewCharged value keeps the 150.
                        if (entity.EN_RenewCharged == 0)
                        {
                            item.UnitPrice = 0;
                        }
                        ltOutput.Add(item);
                    }

                }

                // Callers must handle null, because an empty result is reported as null.
                if (ltOutput.Count > 0)
                {
                    return ltOutput;
                }
            }
            return null;

        }

        #endregion

        #region
        /// <summary>
        /// Holds the static FullOrderMain and the builder classes that produce related rows for
        /// creation, list display, renewal and return.
        /// </summary>
        public class TransformTo
        {
            #region  List
            #region FullInfo
            /// <summary>
            /// For each order entity, builds a FullItem from its top-level lines, grouping each
            /// line's direct children by buy type and attaching stock property numbers. Both
            /// dictionaries are optional and are passed only to the sort-key helpers.
            /// </summary>
            public static List<ZendeVio.Core.Models.OrderMain.FullItem> FullOrderMain(
                 List<ZendeVio.Core.Entities.OrderMain> ltMainAll,
                 List<ZendeVio.Core.Entities.OrderDetail> ltDetailAll,
                 List<ZendeVio.Core.Entities.VOrderDetailWithStock> ltDetailStockAll,
                 List<ZendeVio.Core.Entities.OrderAddress> ltOrderAddressAll,
                 Dictionary<long, string> dcParentProductCode = null,
                 Dictionary<long, int> dcSeatWidthCm = null) //母體商品代碼 + 排序用座寬
            {
                var ltOutput = new List<ZendeVio.Core.Models.OrderMain.FullItem>();
                foreach (var entity in ltMainAll)
                {
                    var mainItem = new ZendeVio.Core.Models.OrderMain.FullItem();
                    ZendeVio.Core.Helpers.ConvertHelper.Reflection(mainItem, entity);

                    // Takes the first 出貨 address of this order. The receiver is copied only for
                    // 客人租用 orders, so other orders never get it from this step.
                    var addressObj = ltOrderAddressAll.FirstOrDefault(o => o.EN_Type == (int)ZendeVio.Core.Enums.OrderAddress.Type.出貨 && o.OrderId == entity.Id);
                    if (addressObj != null)
                    {
                        if (entity.EN_RentedFor == (int)ZendeVio.Core.Enums.OrderMain.RentedFor.客人租用)
                        {
                            mainItem.DeliveryReceiver = addressObj.Receiver;
                        }
                    }

                    // The list starts empty, so an order with no top-level lines still gets a
                    // non-null Details.List.
                    var subDetail = new ZendeVio.Core.Models.OrderMain.DetailCharge() { List = new List<ZendeVio.Core.Models.OrderDetail.DetailItem>() };
                    var ltDetailItems = ltDetailAll.Where(o => o.OrderId == entity.Id && (o.ParentProductId == -1 || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1)))
                                                    .OrderBy(o => o.EN_Status)
                                                    .ThenBy(o => o.StartDate)
                                                    .ThenBy(o => o.EndDate)
                                                    .ThenBy(o =>
                                                        ZendeVio.Core.Helpers.OrderHelper.ProductFamilySortKey(o.ParentProductId, dcParentProductCode),
                                                        StringComparer.InvariantCulture)
                                                    .ThenBy(o => o.EN_BuyType)
                                                    .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                                                    .ThenBy(o => ZendeVio.Core.Helpers.OrderHelper.SeatWidthSortKey(o.SeatWidthAttrId, dcSeatWidthCm))
                                                    .ThenBy(o => o.Id)
                                                    .ToList();

                    foreach (var item in ltDetailItems)
                    {
                        var outputItem = new ZendeVio.Core.Models.OrderDetail.DetailItem();
                        ZendeVio.Core.Helpers.ConvertHelper.Reflection(outputItem, item);

                        // Only direct children (ParentOrderDetailId equal to this line's Id) are
                        // gathered; children of a child are not reached from here.
                        var ltSubDetailAll = ltDetailAll.Where(o => o.OrderId == entity.Id && o.ParentOrderDetailId == item.Id).ToList();

                        //將租賃商品單筆輸出的 subDetail
                        var opt = new ZendeVio.Core.Helpers.OrderHelper.TransformTo.SubDetail()
                        {
                            mainDetailItem = item,
                            ltDetailAll = ltSubDetailAll
                        };

                        //組合商品文案
                        outputItem.ltGifts = opt.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材);
                        outputItem.ltBundles = opt.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.租借_組合品);
                        outputItem.ltSupplies = opt.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材);
                        // 加購 children are grouped here as well, alongside the three groups that
                        // the list view also uses.
                        outputItem.ltAdditions = opt.ltSubDetails(ZendeVio.Core.Enums.OrderDetail.BuyType.加購);

                        //指定商品的庫存
                        if (ltDetailStockAll != null)
                        {
                            // Keeps stock rows with a PropertyNo whose OrderDetailId matches this
                            // line's Id, its OriginalId, or the Id or OriginalId of any bundle
                            // child. For example, a renewed line with OriginalId 30 still finds
                            // stock recorded against 30. Only PropertyNo is copied across.
                            outputItem.Stocks = ltDetailStockAll
                                                 .Where(o => o.PropertyNo != null &&
                                                             (o.OrderDetailId == item.Id || o.OrderDetailId == item.OriginalId
                                                                || (outputItem.ltBundles.Select(x => x.Id).Contains(o.OrderDetailId)
                                                                     || outputItem.ltBundles.Select(x => x.OriginalId).Contains(o.OrderDetailId))))
                                                 .Select(o => new ZendeVio.Core.Models.OrderDetail.DetailStock()
                                                 {
                                                     PropertyNo = o.PropertyNo
                                                 })
                                                 .ToList();
                        }

                        subDetail.List.Add(outputItem);
                    }

                    // Details is set even when the list is empty, so every FullItem has a non-null
                    // Details.
                    mainItem.Details = subDetail;
                    ltOutput.Add(mainItem);
                }
                return ltOutput;
            }
            #endregion
            #endregion

            #region RelationCreate 關聯商品（, 組合／贈品／耗材品項的新訂單單）

            /// <summary>
            /// The caller sets enBuyType, the order, the main line and the cart relations, then
            /// calls GetCreateOrderDetails. GetCreateTransferDetails takes the resulting rows and
            /// writes their current Ids into transfer and stock rows, so those Ids must already be
            /// the final ones when it is called.
            /// </summary>
            public class RelationCreate
            {
                public ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType { get; set; }
                public ZendeVio.Core.Entities.OrderMain orderMainObj { get; set; }
                public ZendeVio.Core.Entities.OrderDetail mainOrderDetailObj { get; set; }
                public long WheelchairCateId { get; set; }
                /// <summary>
                /// Declared as a field rather than a property; it holds the cart relations for the
                /// single buy type in enBuyType.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltCartRelations;

                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsAll { get; set; }
                public ZendeVio.Core.Entities.TransferMain transferMainObj { get; set; }
                public List<ZendeVio.Core.Entities.OrderDetailStock> ltCreateOrderDetailStocks { get; set; }
                public List<ZendeVio.Core.Models.StockService.Input.Create> ltCreateStockLogs { get; set; }
                public bool FlattenParentProductId { get; set; }

                public List<ZendeVio.Core.Entities.OrderDetail> GetCreateOrderDetails()
                {
                    // Returns null when the relation catalogue is missing or there are no cart
                    // relations.
                    if (ltRelationsAll != null && ltCartRelations != null && ltCartRelations.Count > 0)
                    {
                        //使用關聯商品的OrderDetail計價結果
                        var opt = new ZendeVio.Core.Models.OrderDetail.TransformTo.Create()
                        {
                            OrderMainObj = orderMainObj,
                            MainOrderDetailObj = mainOrderDetailObj,
                            WheelchairCateId = this.WheelchairCateId,
                            ltRelationsAll = ltRelationsAll,
                            ltRelationsGifts = (int)enBuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材 ? ltCartRelations : null,
                            ltRelationsBundles = (int)enBuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.租借_組合品 ? ltCartRelations : null,
                            ltRelationsSupplies = (int)enBuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材 ? ltCartRelations : null,
                            ltRelationsAdditions = (int)enBuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.加購 ? ltCartRelations : null,

                            FlattenParentProductId = this.FlattenParentProductId,
                            IsStoreDisplayMain = orderMainObj.EN_RentedFor == (int)ZendeVio.Core.Enums.OrderMain.RentedFor.門市展示
                        };
                        var ltRelationOrderDetails = opt.GetRelationOrderDetails(enBuyType);

                        // Logs each generated row with its product, quantity and unit price; the
                        // rows are returned unchanged.
                        foreach (var item in ltRelationOrderDetails)
                        {
                            Velvevio.Debug.AppendLog(
                                " *** BuyType: " + enBuyType.ToString() + ":::" +
                                item.ProductId.ToString() + ", " + item.ProductName +
                                " x " + item.Qty.ToString() +
                                ", UnitPrice: " + item.UnitPrice.ToString());
                        }
                        return ltRelationOrderDetails;
                    }
                    return null;
                }

                #region 門市 (Stock)
                /// <summary>
                /// Store stock pool. When it is null, no stock links or stock logs are produced,
                /// but transfer rows and status updates still are.
                /// </summary>
                public List<ZendeVio.Core.Entities.Stock> ltStoreStockAll { get; set; }

                /// <summary>
                /// 建立 門市到客的 調撥資料
                /// </summary>
                public List<ZendeVio.Core.Entities.TransferDetail> GetCreateTransferDetails(List<ZendeVio.Core.Entities.OrderDetail> ltCreateOrderDetails)
                {
                    // Returns null when there are no cart relations, and an empty list when
                    // nothing matches.
                    if (ltCartRelations != null && ltCartRelations.Count > 0)
                    {
                        var ltCreateTransferDetails = new List<ZendeVio.Core.Entities.TransferDetail>();

                        foreach (var cartRelationItem in ltCartRelations)
                        {
                            // Matches on ProductId and takes the first hit, so two cart relations
                            // with the same product both resolve to the same detail row. A
                            // relation with no matching row is skipped entirely, including its
                            // status update.
                            var orderDetailObj = ltCreateOrderDetails.FirstOrDefault(o => o.ProductId == cartRelationItem.ProductId);
                            if (orderDetailObj != null)
                            {
                                // Without a transfer header no transfer row is made, but stock
                                // handling and the status update below still run.
                                if (transferMainObj != null)
                                {
                                    //建立 門市到客 調撥明細檔
                                    var transferDetailObj = new ZendeVio.Core.Entities.TransferDetail()
                                    {
                                        TransferId = transferMainObj.Id,
                                        OrderDetailId = orderDetailObj.Id,
                                        ProductId = cartRelationItem.ProductId,
                                        Qty = cartRelationItem.BuyQty,
                                        ParentProductId = orderDetailObj.ParentProductId,
                                        ParentOrderDetailId = orderDetailObj.ParentOrderDetailId
                                    };
                                    ltCreateTransferDetails.Add(transferDetailObj);
                                }

                                // True for 加購 rows, or for products whose EN_Recovery is 否; it
                                // decides both the stock status and the line status below.
                                var isRecycle = orderDetailObj.EN_BuyType == (short)ZendeVio.Core.Enums.OrderDetail.BuyType.加購 ||
                                                cartRelationItem.EN_Recovery == (short)ZendeVio.Core.Enums.Product.Recovery.否;

                                //指定出庫商品的 出倉單 (Stock)
                                if (cartRelationItem.EN_ProductType == (short)ZendeVio.Core.Enums.Product.ProductType.單品
                                     && cartRelationItem.Stocks != null)
                                {
                                    foreach (var stockObj in cartRelationItem.Stocks)
                                    {
                                        if (ltStoreStockAll != null)
                                        {
                                            //門市在庫
                                            var storeStockObj = ltStoreStockAll.Where(o => o.Id == stockObj.Id).FirstOrDefault();
                                            if (storeStockObj != null)
                                            {
                                                // Appends to the caller-owned list; RefOrderMainId
                                                // records the order the stock row was tied to before
                                                // this transfer.
                                                ltCreateOrderDetailStocks.Add(new ZendeVio.Core.Entities.OrderDetailStock()
                                                {
                                                    OrderDetailId = orderDetailObj.Id,
                                                    StockId = storeStockObj.Id,
                                                    RefOrderMainId = storeStockObj.OrderMainId
                                                });

                                                //儲存單件去化狀態
                                                var en_stock = isRecycle
                                                    ? (short)ZendeVio.Core.Enums.Stock.Status.零配件出售
                                                    : (short)ZendeVio.Core.Enums.Stock.Status.出租中;
                                                // One stock log is created per linked stock item,
                                                // stamped with this order, this line and the order's
                                                // owner store.
                                                ltCreateStockLogs.Add(new ZendeVio.Core.Models.StockService.Input.Create()
                                                {
                                                    StockId = storeStockObj.Id,
                                                    Status = en_stock,
                                                    Memo = "調撥-門市庫存轉客人租用",
                                                    OrderMainId = orderMainObj.Id,
                                                    OrderDetailId = orderDetailObj.Id,
                                                    StoreId = orderMainObj.OwnerStoreId
                                                });

                                            }
                                        }
                                    }
                                }

                                //去化狀態
                                orderDetailObj.EN_Status =
                                    orderDetailObj.EN_BuyType == (int)ZendeVio.Core.Enums.OrderDetail.BuyType.加購
                                    ? (short)ZendeVio.Core.Enums.OrderDetail.Status.已結案
                                    : isRecycle
                                        ? (short)ZendeVio.Core.Enums.OrderDetail.Status.已結案
                                        : (short)ZendeVio.Core.Enums.OrderDetail.Status.使用中;
                            }
                        }

                        // Before returning, each matched detail row has had its EN_Status set in
                        // place: 已結案 for 加購 or isRecycle rows, and 使用中 otherwise. The returned
                        // list holds transfer rows only, so it is empty when transferMainObj is
                        // null.
                        return ltCreateTransferDetails;
                    }
                    return null;
                }
                #endregion

            }
            #endregion

            #region ListTypeItem (使用者／門市訂單列表 的 關聯品項 列)
            /// <summary>
            /// Used by GetOrderItemsForListType: set mainItem, the pool of child items and the
            /// product list, then call GetRelationItems once per buy type.
            /// </summary>
            public class ListTypeItem
            {
                public ZendeVio.Web.Models.OrderDetail.ListTypeItem mainItem { get; set; }
                public List<ZendeVio.Core.Models.OrderDetail.DetailItem> ltDetailItemAll { get; set; }
                public List<ZendeVio.Core.Entities.ProductMain> ltProductAll { get; set; }
                /// <summary>
                /// mainItem must be set whenever the pool is non-empty, because its Id is the
                /// parent key for the filter. Returns null, never an empty list, when nothing is
                /// kept.
                /// </summary>
                public List<ZendeVio.Web.Models.Order.RelationItem> GetRelationItems(ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType)
                {
                    if (ltDetailItemAll != null && ltDetailItemAll.Count > 0)
                    {
                        // Selects the children of mainItem with the requested buy type, ordered by
                        // start date, end date, then product name.
                        var detailTempAll = ltDetailItemAll
                                            .Where(o => o.ParentOrderDetailId == mainItem.Id && o.EN_BuyType == (int)enBuyType)
                                            .OrderBy(o => o.StartDate)
                                            .ThenBy(o => o.EndDate)
                                            .ThenBy(o => o.ProductName)
                                            .ToList();

                        if (detailTempAll != null && detailTempAll.Count > 0)
                        {
                            var ltOutput = new List<ZendeVio.Web.Models.Order.RelationItem>();
                            foreach (var item in detailTempAll)
                            {
                                var itemOutput = new ZendeVio.Web.Models.Order.RelationItem();
                                ZendeVio.Core.Helpers.ConvertHelper.Reflection(itemOutput, item);
                                // With no product list, every matching child is kept. With a list,
                                // only children whose product exists and has EN_Recovery == 1 are
                                // kept.
                                if (ltProductAll != null)
                                {
                                    var productObj = ltProductAll.Where(o => o.Id == itemOutput.ProductId).FirstOrDefault();
                                    if (productObj != null)
                                    {
                                        //使用中才為顯示
                                        if (productObj.EN_Recovery == 1)
                                        {
                                            ltOutput.Add(itemOutput);
                                        }
                                        // Logs every child whose product was found, whether or not
                                        // it was kept.
                                        Velvevio.Debug.AppendLog(mainItem.ProductName + ", " + itemOutput.ProductId.ToString() + ", " + itemOutput.ProductName + ", " + productObj.EN_Recovery.ToString());
                                    }
                                }
                                else
                                {
                                    ltOutput.Add(itemOutput);
                                }

                            }
                            if (ltOutput.Count > 0)
                            {
                                return ltOutput;
                            }
                        }

                    }
                    return null;
                }

            }
            #endregion
            #region Renew
            /// <summary>
            /// Copies the children of a renewed line onto a new main line. It fills
            /// ltCreateOrderDetails and ltUpdateOrderDetails, which must be non-null; nothing is
            /// saved here.
            /// </summary>
            public class Renew
            {
                public ZendeVio.Core.Entities.OrderDetail mainOrderDetailObj { get; set; }
                /// <summary>
                /// -1 is the value FullOrderMain treats as having no parent line, so leaving this
                /// unset makes the filter pick top-level rows.
                /// </summary>
                public long renewedMainOrderDetailId { get; set; } = -1;
                public List<ZendeVio.Core.Entities.OrderDetail> ltDetailAll { get; set; }
                public List<ZendeVio.Core.Entities.ProductMain> ltProductAll { get; set; }
                public List<ZendeVio.Core.Entities.OrderDetail> ltCreateOrderDetails { get; set; }
                public List<ZendeVio.Core.Entities.OrderDetail> ltUpdateOrderDetails { get; set; }

                /// <summary>
                /// 取得續租商品
                /// </summary>
                public void GetProductRelationOrderDetails(ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType)
                {

                    // Only direct children of the renewed line with the requested buy type are
                    // copied.
                    var ltOrderDetails = ltDetailAll
                                        .Where(o => o.ParentOrderDetailId == renewedMainOrderDetailId && o.EN_BuyType == (int)enBuyType)
                                        .OrderBy(o => o.StartDate)
                                        .ThenBy(o => o.EndDate)
                                        .ThenBy(o => o.ProductName)
                                        .ToList();
                    // Nothing is done when the product list is null or empty.
                    if (ltOrderDetails != null && ltProductAll != null && ltProductAll.Count > 0)
                    {
                        foreach (var originalDetailObj in ltOrderDetails)
                        {
                            //檢查商品
                            var productObj = ltProductAll.FirstOrDefault(o => o.Id == originalDetailObj.ProductId);
                            if (productObj != null && productObj.EN_Recovery == 1)
                            {
                                // Rows with a quantity of zero or less are neither copied nor
                                // marked as renewed.
                                if (originalDetailObj.Qty > 0)
                                {
                                    // 續租時須收費的耗材，沿用主租品的週/月計價
                                    int unitPriceAccessory = 0, costAccessory = 0;
                                    // Only 加租_配件耗材 children whose product has EN_RenewCharged == 1
                                    // are priced. For example, a 週租 main line with WeeklyCharge
                                    // 200 and WeeklyCost 120 gives 200 and 120; all other children
                                    // get 0 and 0. A negative price throws here.
                                    if (productObj.EN_RenewCharged == 1
                                        && enBuyType == ZendeVio.Core.Enums.OrderDetail.BuyType.加租_配件耗材)
                                    {
                                        var priceAcc = Order.GetRentalUnitPriceWithCost(productObj, mainOrderDetailObj.EN_PeriodType);
                                        unitPriceAccessory = priceAcc.UnitPrice;
                                        costAccessory = priceAcc.Cost;
                                    }

                                    //create OrderDetail item
                                    var orderDetailObj = new ZendeVio.Core.Entities.OrderDetail()
                                    {
                                        OrderId = mainOrderDetailObj.OrderId,
                                        OriginalId = originalDetailObj.OriginalId == -1 ? originalDetailObj.Id : originalDetailObj.OriginalId,
                                        ProductId = originalDetailObj.ProductId,
                                        ParentProductId = mainOrderDetailObj.ProductId,
                                        ParentOrderDetailId = mainOrderDetailObj.Id,
                                        ProductCode = originalDetailObj.ProductCode,
                                        ProductName = originalDetailObj.ProductName,
                                        CoverImage = originalDetailObj.CoverImage,
                                        FreightTypeId = -1,
                                        UnitPrice = unitPriceAccessory,
                                        Qty = originalDetailObj.Qty,
                                        Cost = costAccessory,  // 配件的進貨價
                                        ConsumableFee = 0,
                                        Deposit = 0,
                                        DepositRefund = 0,
                                        DeliveryFreightage = 0,
                                        TakebackFreightage = 0,
                                        EN_Status = mainOrderDetailObj.EN_Status,
                                        EN_RenewStatus = (short)ZendeVio.Core.Enums.OrderDetail.RenewStatus.未確認,
                                        EN_BuyType = (int)enBuyType,
                                        StartDate = mainOrderDetailObj.StartDate,
                                        EndDate = mainOrderDetailObj.EndDate
                                    };
                                    // Gifts and 加購 rows get period type -1; other buy types follow
                                    // the new main line's period type.
                                    if (orderDetailObj.EN_BuyType != (short)ZendeVio.Core.Enums.OrderDetail.BuyType.贈送_耗材 &&
                                        orderDetailObj.EN_BuyType != (short)ZendeVio.Core.Enums.OrderDetail.BuyType.加購)
                                    {
                                        orderDetailObj.EN_PeriodType = mainOrderDetailObj.EN_PeriodType;
                                    }
                                    else
                                    {
                                        orderDetailObj.EN_PeriodType = -1;
                                    }

                                    // The new row copies the new main line's status and dates,
                                    // starts as 未確認 for renewal, and has its freight, deposit and
                                    // fees set to zero.
                                    Velvevio.Debug.AppendLog(" *** BuyType: " + enBuyType.ToString() + ":::" + orderDetailObj.ProductName + " x " + orderDetailObj.Qty.ToString());

                                    // OriginalId always points at the first row in a renewal
                                    // chain. Row 30 (OriginalId -1) renews into a row with
                                    // OriginalId 30, and renewing that row again still gives
                                    // OriginalId 30.
                                    ltCreateOrderDetails.Add(orderDetailObj);

                                    //更新原始的 OrderDetailObj
                                    originalDetailObj.EN_Status = (short)ZendeVio.Core.Enums.OrderDetail.Status.轉續租;
                                    // The old row is marked 轉續租 and 續租 and queued for update
                                    // together with the newly created row.
                                    originalDetailObj.EN_RenewStatus = (short)ZendeVio.Core.Enums.OrderDetail.RenewStatus.續租;
                                    ltUpdateOrderDetails.Add(originalDetailObj);
                                }

                            }
                        }

                    }
                }
            }
            #endregion
            #region Recycle
            /// <summary>
            /// Builds return rows for the children of one main line and updates those children. It
            /// fills ltCreateRecycleDetails and ltUpdateOrderDetails, which must be non-null.
            /// </summary>
            public class Recycle
            {
                public long productId { get; set; }
                public long recycleMainId { get; set; }
                /// <summary>
                /// Defaults to -1, the no-parent value, so an unset Id selects top-level rows.
                /// </summary>
                public long mainOrderDetailId { get; set; } = -1;
                public List<ZendeVio.Core.Entities.OrderDetail> ltDetailAll { get; set; }
                public List<ZendeVio.Core.Entities.ProductMain> ltProductAll { get; set; }
                public List<ZendeVio.Core.Entities.RecycleDetail> ltCreateRecycleDetails { get; set; }
                public List<ZendeVio.Core.Entities.OrderDetail> ltUpdateOrderDetails { get; set; }
                /// <summary>是否略過 ProductMain.EN_Recovery 過濾</summary>
                public bool IgnoreRecoveryFilter { get; set; }
                /// <summary>
                /// 取得/更新 訂單回收配件
                /// </summary>
                public void GetReturnRelationOrderDetails(ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType)
                {
                    // Selects only the direct children of mainOrderDetailId with the requested buy
                    // type.
                    var ltOrderDetails = ltDetailAll
                                            .Where(o => o.ParentOrderDetailId == this.mainOrderDetailId && o.EN_BuyType == (int)enBuyType)
                                            .OrderBy(o => o.StartDate)
                                            .ThenBy(o => o.EndDate)
                                            .ThenBy(o => o.ProductName)
                                            .ToList();
                    if (ltOrderDetails != null)
                    {
                        foreach (var originalDetailObj in ltOrderDetails)
                        {
                            // 已結束的子項略過；其餘一律列入回收。
                            if (ZendeVio.Core.Helpers.OrderHelper.IsOrderDetailTerminal(originalDetailObj.EN_Status))
                            {
                                // Rows already in a terminal status are skipped entirely and are
                                // not added to the update list.
                                continue;
                            }
                            //檢查商品
                            var productObj = ltProductAll.FirstOrDefault(o => o.Id == originalDetailObj.ProductId);
                            // When IgnoreRecoveryFilter is false, a missing product or any
                            // EN_Recovery other than 1 blocks the return and sends the row to the
                            // closing branch.
                            var allowReturn = IgnoreRecoveryFilter || (productObj != null && productObj.EN_Recovery == 1);
                            // The return row refers to the first row in the renewal chain
                            // (OriginalId, or the row's own Id when that is -1). ParentProductId
                            // comes from this object's productId, not from the row.
                            if (allowReturn)
                            {
                                //create RecycleDetail item
                                ltCreateRecycleDetails.Add(new ZendeVio.Core.Entities.RecycleDetail()
                                {
                                    RecycleId = recycleMainId,
                                    OrderDetailId = originalDetailObj.OriginalId == -1 ? originalDetailObj.Id : originalDetailObj.OriginalId, //使用原始的 OrderDetailId OR OriginalId
                                    ParentProductId = productId,
                                    ParentOrderDetailId = originalDetailObj.ParentOrderDetailId,
                                    ProductId = originalDetailObj.ProductId,
                                    Qty = originalDetailObj.Qty
                                });

                                //更新原始的 OrderDetailObj
                                originalDetailObj.EN_Status = (short)ZendeVio.Core.Enums.OrderDetail.Status.轉退租;
                                // A returned row is marked 轉退租 and 歸還.
                                originalDetailObj.EN_RenewStatus = (short)ZendeVio.Core.Enums.OrderDetail.RenewStatus.歸還;
                            }
                            else
                            {
                                //不允許回收時，將訂單改為訂單完結
                                originalDetailObj.EN_Status = (short)ZendeVio.Core.Enums.OrderDetail.Status.已結案;
                                // A row that cannot be returned is closed as 已結案 but is still
                                // marked 歸還.
                                originalDetailObj.EN_RenewStatus = (short)ZendeVio.Core.Enums.OrderDetail.RenewStatus.歸還;
                            }

                            // Every row that is not terminal is queued for update, whether it was
                            // returned or closed.
                            ltUpdateOrderDetails.Add(originalDetailObj);
                        }

                    }
                }

            }
            #endregion

        }
        #endregion
    }
}
