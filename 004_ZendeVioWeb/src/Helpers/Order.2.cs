/*
 * Builds and reshapes order data for the web layer. FullOrderMain assembles each order with its
 * top-level detail lines, their child lines grouped by buy type, and stock property numbers.
 * GetOrderItemsForListType turns those full items into list rows, keeping only lines whose product
 * is recoverable and attaching their recoverable children through TransformTo.ListTypeItem.
 * RelationCreate, Renew and Recycle are filled through properties by the caller, and their methods
 * then append new or changed rows to caller-supplied lists rather than saving anything.
 * RelationCreate needs GetCreateOrderDetails to run first, and GetCreateTransferDetails to run
 * afterwards on those rows, since it copies each row's Id into the records it builds.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using ZendeVio.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using entDetail = ZendeVio.Core.Entities.OrderDetail;
using entMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Web.Helpers
{
    /// <summary>
    /// Outer container: the static methods and the nested TransformTo classes share no static
    /// state, and every input comes in as arguments or properties.
    /// </summary>
    public class Order
    {
        /// <summary>
        /// Groups the conversion method with three builder classes; each builder instance carries
        /// its own inputs and output lists, so a new instance is needed per main line or per
        /// return.
        /// </summary>
        public class TransformTo
        {
            /// <summary>
            /// The four lists are full sets spanning many orders, and this method filters them by
            /// OrderId itself, so each order scans every detail list once. Matching properties are
            /// copied by reflection first, and the explicit assignments that follow take
            /// precedence. When ltDetailStockAll is null the Stocks property keeps whatever the
            /// reflection copy and the constructor left.
            /// </summary>
            public static List<Core.Models.OrderMain.FullItem> FullOrderMain(List<OrderMain> ltMainAll, List<OrderDetail> ltDetailAll, List<VOrderDetailWithStock> ltDetailStockAll, List<OrderAddress> ltOrderAddressAll)
            {
                List<Core.Models.OrderMain.FullItem> fullItems = new List<Core.Models.OrderMain.FullItem>();
                foreach (OrderMain entity in ltMainAll)
                {
                    Core.Models.OrderMain.FullItem fullItem = new Core.Models.OrderMain.FullItem();
                    ConvertHelper.Reflection<Core.Models.OrderMain.FullItem, entMain>(fullItem, entity);

                    // Only the first address of type 100 for the order is considered. The receiver
                    // is copied only when the order's EN_RentedFor is also 100; otherwise
                    // DeliveryReceiver keeps the value left by the reflection copy.
                    OrderAddress addObj = ltOrderAddressAll.FirstOrDefault(o => o.EN_Type == 100 && o.OrderId == entity.Id);
                    if (addObj != null && entity.EN_RentedFor == 100)
                    {
                        fullItem.DeliveryReceiver = addObj.Receiver;
                    }

                    // The detail list is created for every order, so an order with no top-level
                    // lines still ends up with an empty list, never a null one.
                    fullItem.Details = new Core.Models.OrderMain.DetailCharge
                    {
                        List = new List<Core.Models.OrderDetail.DetailItem>()
                    };

                    // Top-level lines are those with ParentProductId -1. They are ordered by start
                    // date, then end date, then name, which fixes the order of Details.List.
                    foreach (var item in ltDetailAll.Where(o => o.OrderId == entity.Id && o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                    {
                        var detail = new Core.Models.OrderDetail.DetailItem();
                        ConvertHelper.Reflection<Core.Models.OrderDetail.DetailItem, entDetail>(detail, item);
                        // Children are matched by the parent's ProductId within the same order,
                        // not by the parent line's Id. Two top-level lines for the same product in
                        // one order would therefore both receive the same set of children.
                        List<entDetail> ltRs = ltDetailAll.Where(o => o.OrderId == entity.Id && o.ParentProductId == item.ProductId).ToList();
                        OrderHelper.TransformTo.SubDetail objSubo = new OrderHelper.TransformTo.SubDetail
                        {
                            mainDetailItem = item,
                            ltDetailAll = ltRs
                        };
                        // The same child list is split four ways by buy type: Purchase goes to
                        // gifts, Rent to bundles, Supply to supplies and Accessories to additions.
                        // The bundle list produced here is reused by the stock filter below.
                        detail.ltGifts = objSubo.ltSubDetails(Core.Enums.OrderDetail.BuyType.Purchase);
                        detail.ltBundles = objSubo.ltSubDetails(Core.Enums.OrderDetail.BuyType.Rent);
                        detail.ltSupplies = objSubo.ltSubDetails(Core.Enums.OrderDetail.BuyType.Supply);
                        detail.ltAdditions = objSubo.ltSubDetails(Core.Enums.OrderDetail.BuyType.Accessories);
                        if (ltDetailStockAll != null)
                        {
                            // A stock row counts when its PropertyNo is not null and it points at
                            // this line, this line's original, any bundle line or any bundle's
                            // original. Example: a line with Id 10 and OriginalId 4, plus a bundle
                            // with Id 11, collects stock rows whose OrderDetailId is 10, 4, 11 or
                            // that bundle's OriginalId.
                            detail.Stocks = ltDetailStockAll.Where(o => o.PropertyNo != null && (o.OrderDetailId == item.Id || o.OrderDetailId == item.OriginalId || detail.ltBundles.Select(x => x.Id).Contains(o.OrderDetailId) || detail.ltBundles.Select(x => x.OriginalId).Contains(o.OrderDetailId))).Select(o => new Core.Models.OrderDetail.DetailStock
                            {
                                PropertyNo = o.PropertyNo
                            }).ToList();
                        }
                        fullItem.Details.List.Add(detail);
                    }
                    fullItems.Add(fullItem);
                }
                return fullItems;
            }

            /// <summary>
            /// The caller sets the inputs, plus ltCreateOrderDetailStocks and ltCreateStockLogs,
            /// which GetCreateTransferDetails appends to. Those two lists must already exist before
            /// that call whenever a rent-type cart item carries stock units.
            /// </summary>
            public class RelationCreate
            {
                public ZendeVio.Core.Enums.OrderDetail.BuyType enBuyType { get; set; }
                public Core.Models.User userObj { get; set; }
                public OrderMain orderMainObj { get; set; }
                public OrderDetail mainOrderDetailObj { get; set; }
                /// <summary>
                /// Compared with each relation's CategoryId; on a match the main line's
                /// SeatWidthAttrId is copied onto the new child line.
                /// </summary>
                public long WheelchairCateId { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsAll { get; set; }
                /// <summary>
                /// The cart's choices for this main line. Each entry's ProductId selects a catalog
                /// relation, and its BuyQty sets the quantity for Supply and Accessories lines and
                /// for transfer details.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltCartRelations;
                public TransferMain transferMainObj { get; set; }
                public List<ZendeVio.Core.Entities.OrderDetailStock> ltCreateOrderDetailStocks { get; set; }
                public List<ZendeVio.Core.Models.StockService.Input.Create> ltCreateStockLogs { get; set; }
                /// <summary>
                /// Returns null, not an empty list, when the catalog or the cart relations are
                /// missing or the cart is empty. Otherwise the result may be empty. The catalog is
                /// narrowed to the main product and to the relation type paired with the buy type:
                /// Purchase with 100, Rent with 400, Supply with 200, Accessories with 300.
                /// </summary>
                public List<OrderDetail> GetCreateOrderDetails()
                {
                    if (ltRelationsAll != null && ltCartRelations != null && ltCartRelations.Count > 0)
                    {
                        List<OrderDetail> ltCreateOrderDetails = new List<OrderDetail>();
                        //3. 加贈品&配件&耗材(1)
                        var ltObjRelations = ltRelationsAll.Where(o =>
                          (o.MainProductId == mainOrderDetailObj.ProductId) &&
                          (
                            (enBuyType == Core.Enums.OrderDetail.BuyType.Purchase && o.EN_RelationType == 100) ||
                            (enBuyType == Core.Enums.OrderDetail.BuyType.Rent && o.EN_RelationType == 400) ||
                            (enBuyType == Core.Enums.OrderDetail.BuyType.Supply && o.EN_RelationType == 200) ||
                            (enBuyType == Core.Enums.OrderDetail.BuyType.Accessories && o.EN_RelationType == 300)
                          )
                        ).ToList();
                        // The loop walks the cart rather than the catalog, so only chosen products
                        // produce lines. A cart item with no relation of this type is skipped
                        // without notice, and a product listed twice in the cart yields two lines.
                        foreach (var cartRelationItem in ltCartRelations)
                        {
                            var relationItem = ltObjRelations.FirstOrDefault(o => o.ProductId == cartRelationItem.ProductId);
                            if (relationItem != null)
                            {
                                // These two writes change the relation object held in
                                // ltRelationsAll itself, so later readers of that list see the buy
                                // type and period type from the most recent call.
                                relationItem.EN_BuyType = (int)enBuyType;
                                relationItem.EN_PeriodType = mainOrderDetailObj.EN_PeriodType;
                                // The new line takes its order id, status, ship place and dates
                                // from the main line, and every fee and deposit is zero. An
                                // OriginalId of -1 is what Renew and Recycle read as "this row is
                                // its own original".
                                var createObj = new OrderDetail
                                {
                                    OrderId = orderMainObj.Id,
                                    OriginalId = -1,
                                    ParentProductId = mainOrderDetailObj.ProductId,
                                    ProductId = relationItem.ProductId,
                                    ProductCode = relationItem.ProductCode,
                                    ProductName = relationItem.ProductName,
                                    CoverImage = relationItem.CoverImage,
                                    FreightTypeId = -1,
                                    UnitPrice = relationItem.UnitPrice,
                                    ConsumableFee = 0,
                                    Deposit = 0,
                                    DepositRefund = 0,
                                    DeliveryFreightage = 0,
                                    TakebackFreightage = 0,
                                    EN_Status = mainOrderDetailObj.EN_Status,
                                    EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.Unknown,
                                    EN_ShipPlace = mainOrderDetailObj.EN_ShipPlace,
                                    EN_BuyType = (int)enBuyType,
                                    StartDate = mainOrderDetailObj.StartDate,
                                    EndDate = mainOrderDetailObj.EndDate
                                };
                                // Cost is copied only when a Partner user orders for an Assistant;
                                // in every other case Cost keeps its default.
                                if (userObj.enType == Core.Enums.User.Type.Partner && orderMainObj.EN_RentedFor == (int)Core.Enums.OrderMain.RentedFor.Assistant)
                                {
                                    createObj.Cost = relationItem.Cost;
                                }
                                if (relationItem.CategoryId == WheelchairCateId)
                                {
                                    createObj.SeatWidthAttrId = mainOrderDetailObj.SeatWidthAttrId;
                                }
                                // Purchase and Accessories lines get PeriodType Unknown. Rent and
                                // Supply lines follow the main line's period.
                                if (createObj.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Purchase &&
                                    createObj.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Accessories
                                    )
                                {
                                    createObj.EN_PeriodType = mainOrderDetailObj.EN_PeriodType;
                                }
                                else
                                {
                                    createObj.EN_PeriodType = (int)Core.Enums.OrderDetail.PeriodType.Unknown;
                                }
                                // Purchase and Rent quantities scale with the main line and ignore
                                // the cart's BuyQty. For example, main Qty 2 and BundleQty 3 gives
                                // 6. Supply and Accessories take BuyQty unchanged.
                                if (createObj.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.Purchase ||
                                    createObj.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.Rent
                                    )
                                {
                                    createObj.Qty = mainOrderDetailObj.Qty * relationItem.BundleQty;
                                }
                                else
                                {
                                    createObj.Qty = cartRelationItem.BuyQty;
                                }
                                ZendeVio.Core.Helpers.Su.Debug.AppendLog($"{enBuyType}, {createObj.ProductId}, {createObj.ProductCode}, {createObj.UnitPrice}");
                                // Lines with a quantity of zero or less, such as BundleQty 0 or
                                // BuyQty 0, are logged above but never returned.
                                if (createObj.Qty > 0)
                                {
                                    ZendeVio.Core.Helpers.Su.Debug.AppendLog($" *** BuyType: {enBuyType}:::{createObj.ProductName} x {createObj.Qty}");
                                    ltCreateOrderDetails.Add(createObj);
                                }
                            }
                        }
                        return ltCreateOrderDetails;
                    }
                    return null;
                }
                /// <summary>
                /// The store's stock units. A cart stock unit is linked only if its Id is found
                /// here; if this list is null, no stock links or logs are made at all.
                /// </summary>
                public List<ZendeVio.Core.Entities.Stock> ltStoreStockAll { get; set; }
                /// <summary>
                /// Takes the rows from GetCreateOrderDetails, and they need their Ids already
                /// assigned, since those Ids go into transfer, stock-link and log records. Returns
                /// null when the cart relations are missing or empty.
                /// </summary>
                public List<ZendeVio.Core.Entities.TransferDetail> GetCreateTransferDetails(List<OrderDetail> ltCreateOrderDetails)
                {
                    if (ltCartRelations != null && ltCartRelations.Count > 0)
                    {
                        List<TransferDetail> ltTransferDetails = new List<TransferDetail>();
                        foreach (var cartRelationItem in ltCartRelations)
                        {
                            // The first created line with the same ProductId is used, so duplicate
                            // cart entries for one product all map to a single line.
                            var orderDetailObj = ltCreateOrderDetails.FirstOrDefault(o => o.ProductId == cartRelationItem.ProductId);
                            if (orderDetailObj != null)
                            {
                                // Transfer details are produced only when a transfer header was
                                // supplied. Stock linking and the status change below happen
                                // either way.
                                if (transferMainObj != null)
                                {
                                    TransferDetail transferDetailObj = new TransferDetail
                                    {
                                        TransferId = transferMainObj.Id,
                                        OrderDetailId = orderDetailObj.Id,
                                        ProductId = cartRelationItem.ProductId,
                                        Qty = cartRelationItem.BuyQty
                                    };
                                    ltTransferDetails.Add(transferDetailObj);
                                }
                                // Only rent-type products that carry chosen stock units get stock
                                // links and stock logs.
                                if (cartRelationItem.EN_ProductType == (int)Core.Enums.Product.Type.Rent && cartRelationItem.Stocks != null)
                                {
                                    foreach (var stockObj in cartRelationItem.Stocks)
                                    {
                                        if (ltStoreStockAll != null)
                                        {
                                            // Stock units that are not in the store list are
                                            // skipped silently, with no link and no log.
                                            var staffStockObj = ltStoreStockAll.Where(o => o.Id == stockObj.Id).FirstOrDefault();
                                            if (staffStockObj != null)
                                            {
                                                ltCreateOrderDetailStocks.Add(new ZendeVio.Core.Entities.OrderDetailStock
                                                {
                                                    OrderDetailId = orderDetailObj.Id,
                                                    StockId = staffStockObj.Id
                                                });
                                                // Stock status defaults to Rented. The Accessories
                                                // buy type is checked first and sets Offline;
                                                // otherwise a NoRecovery product also sets Offline.
                                                short shStatus = (short)Core.Enums.Stock.Status.Rented;
                                                if (cartRelationItem.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.Accessories)
                                                {
                                                    shStatus = (short)Core.Enums.Stock.Status.Offline;
                                                }
                                                else if (cartRelationItem.EN_Recovery == (int)Core.Enums.Product.Recovery.NoRecovery)
                                                {//商品屬性為消耗品時，For撤回
                                                    shStatus = (short)Core.Enums.Stock.Status.Offline;
                                                }
                                                // Each log ties the stock unit to the order, the
                                                // line and the order's owner store, with a fixed
                                                // memo text.
                                                ltCreateStockLogs.Add(new ZendeVio.Core.Models.StockService.Input.Create
                                                {
                                                    StockId = staffStockObj.Id,
                                                    Status = shStatus,
                                                    Memo = "調撥-門市庫存轉客人租用",
                                                    OrderMainId = orderMainObj.Id,
                                                    OrderDetailId = orderDetailObj.Id,
                                                    StoreId = orderMainObj.OwnerStoreId
                                                });
                                            }
                                        }
                                    }
                                }
                                // This sets the status on the row object inside the caller's list,
                                // so the caller has to save those rows after this call. It applies
                                // to every matched line, even when no transfer header exists and
                                // for non-rent products.
                                orderDetailObj.EN_Status = (int)Core.Enums.OrderDetail.Status.Transferring;
                            }
                        }
                        return ltTransferDetails;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Wraps one list-view line and a pool of detail items; GetRelationItems picks the pool
            /// items that belong to that line's product.
            /// </summary>
            public class ListTypeItem
            {
                public Models.OrderDetail.ListTypeItem mainItem { get; set; }
                public List<Core.Models.OrderDetail.DetailItem> ltDetailItemAll { get; set; }
                public List<ProductMain> ltProductAll { get; set; }
                /// <summary>
                /// Filters the pool by parent ProductId and buy type, using the same three-key sort
                /// as elsewhere. Returns null rather than an empty list when nothing qualifies.
                /// </summary>
                public List<Models.Order.RelationItem> GetRelationItems(Core.Enums.OrderDetail.BuyType enBuyType)
                {
                    if (ltDetailItemAll != null && ltDetailItemAll.Count > 0)
                    {
                        var ltProductRelations = ltDetailItemAll.Where(o => o.ParentProductId == mainItem.ProductId && o.EN_BuyType == (int)enBuyType).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                        if (ltProductRelations != null && ltProductRelations.Count > 0)
                        {
                            List<Models.Order.RelationItem> ltRelations = new List<Models.Order.RelationItem>();
                            foreach (var item in ltProductRelations)
                            {
                                var objRelation = new Models.Order.RelationItem();
                                ConvertHelper.Reflection<Models.Order.RelationItem, Core.Models.OrderDetail.DetailItem>(objRelation, item);
                                // Without a product list, every matching item is kept. With one,
                                // an item is kept only if its product exists and is marked
                                // Recovery.
                                if (ltProductAll != null)
                                {
                                    var productObj = ltProductAll.Where(o => o.Id == objRelation.ProductId).FirstOrDefault();
                                    if (productObj != null)
                                    {
                                        if (productObj.EN_Recovery == (int)Core.Enums.Product.Recovery.Recovery)
                                        {
                                            ltRelations.Add(objRelation);
                                        }
                                        // This log runs for every product that was found,
                                        // including those dropped by the Recovery test.
                                        ZendeVio.Core.Helpers.Su.Debug.AppendLog($"{mainItem.ProductName}, {objRelation.ProductId}, {objRelation.ProductName}, {productObj.EN_Recovery}");
                                    }
                                }
                                else
                                {
                                    ltRelations.Add(objRelation);
                                }
                            }
                            if (ltRelations.Count > 0)
                            {
                                return ltRelations;
                            }
                        }
                    }
                    return null;
                }
            }
            /// <summary>
            /// Renew: the caller supplies the main line, all order lines, the products and two
            /// output lists, then calls GetProductRelationOrderDetails once per buy type.
            /// </summary>
            public class Renew
            {
                public OrderDetail mainOrderDetailObj { get; set; }
                public List<OrderDetail> ltDetailAll { get; set; }
                public List<ProductMain> ltProductAll { get; set; }
                public List<OrderDetail> ltCreateOrderDetails { get; set; }
                public List<OrderDetail> ltUpdateOrderDetails { get; set; }
                /// <summary>
                /// For each child of the main product with the given buy type, whose product is
                /// recoverable and whose Qty is above zero, this adds a new line for the renewed
                /// term and closes the old one. If the product list is null or empty, nothing
                /// happens.
                /// </summary>
                public void GetProductRelationOrderDetails(Core.Enums.OrderDetail.BuyType enBuyType)
                {
                    var ltProductRelations = ltDetailAll.Where(o => o.ParentProductId == mainOrderDetailObj.ProductId && o.EN_BuyType == (int)enBuyType).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                    if (ltProductRelations != null && ltProductAll != null && ltProductAll.Count > 0)
                    {
                        foreach (var originalDetailObj in ltProductRelations)
                        {
                            var productObj = ltProductAll.FirstOrDefault(o => o.Id == originalDetailObj.ProductId);
                            if (productObj != null && productObj.EN_Recovery == (int)Core.Enums.Product.Recovery.Recovery)
                            {
                                if (originalDetailObj.Qty > 0)
                                {
                                    int intUnitPrice = 0;
                                    int intCost = 0;
                                    // Price and cost are charged only for Supply children of
                                    // products with RenewCharged Yes, and they follow the main
                                    // line's period. Example: a Monthly main line with
                                    // MonthlyCharge 300 gives UnitPrice 300. The same product
                                    // under Rent, or any other period, gives 0.
                                    if (productObj.EN_RenewCharged == (int)Core.Enums.Product.RenewCharged.Yes && enBuyType == Core.Enums.OrderDetail.BuyType.Supply)
                                    {
                                        if (mainOrderDetailObj.EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.Weekly)
                                        {
                                            intUnitPrice = productObj.WeeklyCharge;
                                            intCost = productObj.WeeklyCost;
                                        }
                                        else if (mainOrderDetailObj.EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.Monthly)
                                        {
                                            intUnitPrice = productObj.MonthlyCharge;
                                            intCost = productObj.MonthlyCost;
                                        }
                                    }
                                    // OriginalId always points to the first row in a renewal
                                    // chain. Example: renewing row 5, whose OriginalId is -1,
                                    // gives OriginalId 5, and renewing that new row again still
                                    // gives 5. Status, ship place and dates come from the main
                                    // line, not from the old child.
                                    var createObj = new OrderDetail
                                    {
                                        OrderId = mainOrderDetailObj.OrderId,
                                        OriginalId = originalDetailObj.OriginalId == -1 ? originalDetailObj.Id : originalDetailObj.OriginalId,
                                        ProductId = originalDetailObj.ProductId,
                                        ParentProductId = mainOrderDetailObj.ProductId,
                                        ProductCode = originalDetailObj.ProductCode,
                                        ProductName = originalDetailObj.ProductName,
                                        CoverImage = originalDetailObj.CoverImage,
                                        FreightTypeId = -1,
                                        UnitPrice = intUnitPrice,
                                        Qty = originalDetailObj.Qty,
                                        Cost = intCost,
                                        ConsumableFee = 0,
                                        Deposit = 0,
                                        DepositRefund = 0,
                                        DeliveryFreightage = 0,
                                        TakebackFreightage = 0,
                                        EN_Status = mainOrderDetailObj.EN_Status,
                                        EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.Unknown,
                                        EN_ShipPlace = mainOrderDetailObj.EN_ShipPlace,
                                        EN_BuyType = (int)enBuyType,
                                        StartDate = mainOrderDetailObj.StartDate,
                                        EndDate = mainOrderDetailObj.EndDate
                                    };
                                    // Same period rule as in RelationCreate: only Rent and Supply
                                    // children carry the main line's period.
                                    if (createObj.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Purchase &&
                                        createObj.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Accessories
                                        )
                                    {
                                        createObj.EN_PeriodType = mainOrderDetailObj.EN_PeriodType;
                                    }
                                    else
                                    {
                                        createObj.EN_PeriodType = (int)Core.Enums.OrderDetail.PeriodType.Unknown;
                                    }
                                    ZendeVio.Core.Helpers.Su.Debug.AppendLog($" *** BuyType: {enBuyType}:::{createObj.ProductName} x {createObj.Qty}");
                                    ltCreateOrderDetails.Add(createObj);

                                    //更新原本的子項目狀態
                                    originalDetailObj.EN_Status = (int)Core.Enums.OrderDetail.Status.Closed;
                                    // The old child is changed in place inside ltDetailAll and
                                    // queued for update. Calling this twice for the same buy type
                                    // would queue it twice and create duplicate lines.
                                    originalDetailObj.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.Expired;
                                    ltUpdateOrderDetails.Add(originalDetailObj);
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Recycle: for a returned product, builds return rows for its child lines and marks
            /// those children as returned. The caller supplies the output lists.
            /// </summary>
            public class Recycle
            {
                public long productId { get; set; }
                public long recycleMainId { get; set; }
                public List<OrderDetail> ltDetailAll { get; set; }
                public List<ProductMain> ltProductAll { get; set; }
                public List<RecycleDetail> ltCreateRecycleDetails { get; set; }
                public List<OrderDetail> ltUpdateOrderDetails { get; set; }
                /// <summary>
                /// Recycle rows are made only for children whose product is recoverable, but every
                /// child with this buy type is marked Returned and queued, recoverable or not.
                /// ltProductAll must be non-null whenever a matching child exists.
                /// </summary>
                public void GetReturnRelationOrderDetails(Core.Enums.OrderDetail.BuyType enBuyType)
                {
                    var ltProductRelations = ltDetailAll.Where(o => o.ParentProductId == productId && o.EN_BuyType == (int)enBuyType).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                    if (ltProductRelations != null)
                    {
                        foreach (var originalDetailObj in ltProductRelations)
                        {
                            var productObj = ltProductAll.FirstOrDefault(o => o.Id == originalDetailObj.ProductId);
                            if (productObj != null && productObj.EN_Recovery == (int)Core.Enums.Product.Recovery.Recovery)
                            {
                                // OrderDetailId resolves to the first row of the chain: a row with
                                // OriginalId -1 gives its own Id, and any other row gives its
                                // OriginalId. Qty comes from the current row.
                                ltCreateRecycleDetails.Add(new RecycleDetail
                                {
                                    RecycleId = recycleMainId,
                                    OrderDetailId = originalDetailObj.OriginalId == -1 ? originalDetailObj.Id : originalDetailObj.OriginalId,
                                    ParentProductId = productId,
                                    ProductId = originalDetailObj.ProductId,
                                    Qty = originalDetailObj.Qty
                                });
                            }

                            //更新原本的子項目狀態
                            originalDetailObj.EN_Status = (int)Core.Enums.OrderDetail.Status.Returned;
                            originalDetailObj.EN_RenewStatus = (int)Core.Enums.OrderDetail.RenewStatus.Returned;
                            ltUpdateOrderDetails.Add(originalDetailObj);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Converts full orders into list rows. A line is shown only if its product exists and is
        /// marked Recovery, and an order with no shown line is dropped completely. IsShow is always
        /// set to true. The result is sorted by EN_RentedFor, then FirstStartDate, then Id.
        /// </summary>
        public static List<Models.OrderMain.ListTypeItem> GetOrderItemsForListType(List<Core.Models.OrderMain.FullItem> ltMainAll, List<ProductMain> ltProductAll)
        {
            List<Models.OrderMain.ListTypeItem> ltMains = new List<Models.OrderMain.ListTypeItem>();
            foreach (var item in ltMainAll)
            {
                var mainObj = new Models.OrderMain.ListTypeItem();
                ConvertHelper.Reflection<Models.OrderMain.ListTypeItem, Core.Models.OrderMain.FullItem>(mainObj, item);
                mainObj.IsShow = true;
                mainObj.DeliveryReceiver = item.DeliveryReceiver;
                mainObj.Details = new List<Models.OrderDetail.ListTypeItem>();
                // With a null or empty product list no lines are added, so every order is dropped
                // from the result.
                if (ltProductAll != null && ltProductAll.Count > 0 && item.Details.List != null)
                {
                    foreach (var itemDetail in item.Details.List.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                    {
                        Models.OrderDetail.ListTypeItem detailObj = new Models.OrderDetail.ListTypeItem();
                        ConvertHelper.Reflection<Models.OrderDetail.ListTypeItem, Core.Models.OrderDetail.DetailItem>(detailObj, itemDetail);
                        var productObj = ltProductAll.Where(o => o.Id == itemDetail.ProductId).FirstOrDefault();
                        if (productObj != null)
                        {
                            if (productObj.EN_Recovery == (int)Core.Enums.Product.Recovery.Recovery)
                            {
                                // The order's list holds top-level lines only, so the line's own
                                // children are passed in under its ProductId, by which
                                // GetRelationItems filters them.
                                TransformTo.ListTypeItem objTranform = new TransformTo.ListTypeItem
                                {
                                    mainItem = detailObj,
                                    ltDetailItemAll = new[] { itemDetail.ltGifts, itemDetail.ltBundles, itemDetail.ltSupplies }.Where(l => l != null).SelectMany(l => l)
                                        .Select(o => ConvertHelper.Reflection(new Core.Models.OrderDetail.DetailItem { ParentProductId = itemDetail.ProductId }, o)).ToList(),
                                    ltProductAll = ltProductAll
                                };
                                // Additions are neither put into the pool nor queried, so list
                                // rows never carry accessories.
                                detailObj.ltGifts = objTranform.GetRelationItems(Core.Enums.OrderDetail.BuyType.Purchase);
                                detailObj.ltBundles = objTranform.GetRelationItems(Core.Enums.OrderDetail.BuyType.Rent);
                                detailObj.ltSupplies = objTranform.GetRelationItems(Core.Enums.OrderDetail.BuyType.Supply);
                                mainObj.Details.Add(detailObj);
                            }
                        }
                    }
                }
                if (mainObj.Details.Count > 0)
                {
                    mainObj.Details = mainObj.Details.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();
                    // The renew button appears when any shown line still has RenewStatus Unknown,
                    // the status that RelationCreate and Renew give to new lines.
                    mainObj.ShowRenewBtn = false;
                    if (mainObj.Details.Any(o => o.EN_RenewStatus == (int)Core.Enums.OrderDetail.RenewStatus.Unknown))
                    {
                        mainObj.ShowRenewBtn = true;
                    }
                    ltMains.Add(mainObj);
                }
            }
            return ltMains.OrderBy(o => o.EN_RentedFor).ThenBy(o => o.FirstStartDate).ThenBy(o => o.Id).ToList();
        }
        /// <summary>
        /// Turns sub-details into relation items, keeping only products marked Recovery, and zeroes
        /// UnitPrice when RenewCharged is No. Returns null when the input is empty or nothing
        /// qualifies. ltProductAll must be non-null whenever the input has items.
        /// </summary>
        public static List<Models.Order.RelationItem> GetRenewRelationItems(List<Core.Models.OrderDetail.SubDetail> ltDetailAll, List<ProductMain> ltProductAll)
        {
            if (ltDetailAll != null && ltDetailAll.Count > 0)
            {
                List<Models.Order.RelationItem> ltRelations = new List<Models.Order.RelationItem>();
                foreach (var entity in ltDetailAll)
                {
                    var productObj = ltProductAll.Where(o => o.Id == entity.ProductId).FirstOrDefault();
                    if (productObj != null && productObj.EN_Recovery == (int)Core.Enums.Product.Recovery.Recovery)
                    {
                        var objRelation = new Models.Order.RelationItem();
                        ConvertHelper.Reflection<Models.Order.RelationItem, Core.Models.OrderDetail.SubDetail>(objRelation, entity);
                        if (entity.EN_RenewCharged == (int)Core.Enums.Product.RenewCharged.No)
                        {
                            objRelation.UnitPrice = 0;
                        }
                        ltRelations.Add(objRelation);
                    }
                }
                if (ltRelations.Count > 0)
                {
                    return ltRelations;
                }
            }
            return null;
        }
    }
}
