/*
 * Computes stock figures for products from in-memory lists of stock rows, order details and
 * product relations. GetExpectedStocks sums order-detail quantities for one product.
 * StockUtil.Item is filled through its properties and then read. Its private views narrow the
 * shared lists to the main product and its relations, StockQty and StoreStockQty count stock rows
 * capped by each relation's bundle size, and AvailableQty subtracts the reserved quantity.
 * GetltRelationItems builds a nested Item for each related product, and GetltSeatWidthAttrs builds
 * figures per seat width. RelationItem runs the same Item calculation over a list and keeps the
 * largest available quantity per product in a dictionary its caller shares.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Extensions;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.ProductRelation;
using ZendeVio.Core.Su;
using NPOI.OpenXmlFormats.Dml;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using ListItem = ZendeVio.Core.Models.ProductRelation.ListItem;
using AttrListItem = ZendeVio.Core.Models.ProductAttributes.ListItem;

namespace ZendeVio.Core.Helpers
{
    public class ProductHelper
    {        
        /// <summary>
        /// Returns the sum of Qty over rows whose ProductId is mainProductId, or 0 for a null list
        /// or no match. The width filter applies only when seatWidthAttrId is above zero, so null
        /// and 0 both count every width. Example: rows (qty 2, width 7) and (qty 3, width 8) give 5
        /// without a width and 2 with width 7.
        /// </summary>
        public static int GetExpectedStocks(long mainProductId, List<OrderDetail> ltExpectedDetailAll, long? seatWidthAttrId = default)
        {
            int iReturn = 0;
            if (ltExpectedDetailAll != null)
            {
                if (seatWidthAttrId != null && seatWidthAttrId > 0)
                    iReturn = ltExpectedDetailAll.Where(o => o.ProductId == mainProductId && o.SeatWidthAttrId == seatWidthAttrId).Sum(o => o.Qty);
                else
                    iReturn = ltExpectedDetailAll.Where(o => o.ProductId == mainProductId).Sum(o => o.Qty);
            }

            return iReturn;
        }

        /// <summary>
        /// Holds the Item and RelationItem types and keeps no state of its own.
        /// </summary>
        public class StockUtil
        {

            /// <summary>
            /// Inputs are set through properties, and every result property recomputes from them on
            /// each read, so changing an input list or MainProductId later changes later results.
            /// </summary>
            public class Item
            {
                public long MainProductId { get; set; }
                public long ProductType { get; set; }
                /// <summary>
                /// Converts the numeric ProductType to the enum through its string form.
                /// GetltSeatWidthAttrs compares this enum, while StockQty and StoreStockQty compare
                /// the raw number.
                /// </summary>
                public ProductType enProductType { get => (ProductType)Enum.Parse(typeof(ProductType), ProductType.ToString()); }
                public long? SeatWidthAttrId { get; set; }

                /// <summary>
                /// The All lists are shared, unfiltered inputs. GetltRelationItems passes these
                /// same references to nested Items, and the private views below filter them by
                /// MainProductId and SeatWidthAttrId.
                /// </summary>
                public List<ListItem>? ltRelationAll { get; set; }
                public List<Stock>? ltStockAll { get; set; }
                public List<Stock>? ltStoreStockAll { get; set; }
                public List<OrderDetail>? ltReservedDetailAll { get; set; }
                public OrderDetail? mainDetailItem { get; set; }
                public List<OrderDetail>? ltOrderDetailAll { get; set; }
                /// <summary>
                /// When set, reserved lines of this order id are left out of ReservedQty and the
                /// per-width reserved figures, so that order's own lines do not lower the
                /// quantities computed here.
                /// </summary>
                public long? ExcludeOrderId { get; set; }

                /// <summary>
                /// Holds this main product's relations minus the types in ltExcludeType, or null
                /// when ltRelationAll is null. It is rebuilt on every read, and the stock views
                /// below read it once per stock row inside their predicates.
                /// </summary>
                private List<ListItem>? ltRelations
                {
                    get
                    {
                        if (ltRelationAll != null)
                        {
                            //只計算需要銷售及有使用到庫存的產品
                            List<int> ltExcludeType = new List<int>
                            {
                                (int)RelationType.贈品,
                                (int)RelationType.加購,
                            };
                            return ltRelationAll.Where(o => o.MainProductId == MainProductId && !ltExcludeType.Contains(o.EN_RelationType)).ToList();
                        }
                        return null;
                    }
                    //單品: 以 商品編號 及 寬幅屬性 比數
                    //服務: 以 配備項目(商品編號 + 寬幅屬性) 比數
                }
                /// <summary>
                /// Keeps stock rows of the main product or of any product in ltRelations. With
                /// SeatWidthAttrId above zero, every kept row, related products included, must also
                /// carry that width. Null when ltStockAll is null.
                /// </summary>
                private List<Stock>? ltStocks
                {
                    get
                    {
                        if (ltStockAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                                return ltStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            else
                                return ltStockAll.Where(o => o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))).ToList();
                        }
                        return null;
                    }
                }
                /// <summary>
                /// Applies the same filter as ltStocks to ltStoreStockAll.
                /// </summary>
                private List<Stock>? ltStoreStocks
                {
                    get
                    {
                        if (ltStoreStockAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                                return ltStoreStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            else
                                return ltStoreStockAll.Where(o => o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))).ToList();
                        }
                        return null;
                    }
                }

                /// <summary>
                /// Keeps reserved lines for the main product or for lines whose ParentProductId is
                /// the main product. It leaves out ExcludeOrderId's order when that is set and,
                /// with SeatWidthAttrId above zero, keeps only that width.
                /// </summary>
                private List<OrderDetail>? ltReservedDetails
                {
                    get
                    {
                        if (ltReservedDetailAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                                return ltReservedDetailAll.Where(o => (o.ProductId == MainProductId || o.ParentProductId == MainProductId) &&
                                    (ExcludeOrderId != null ? o.OrderId != ExcludeOrderId : true) &&
                                    o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            else
                                return ltReservedDetailAll.Where(o => (o.ProductId == MainProductId || o.ParentProductId == MainProductId) &&
                                    (ExcludeOrderId != null ? o.OrderId != ExcludeOrderId : true)
                                    ).ToList();
                        }
                        return null;
                    }
                }

                /// <summary>
                /// Sums Qty only over rows whose own ProductId is the main product, so child lines
                /// picked up through ParentProductId are not in this total. Gives 0 when no
                /// reserved list is given.
                /// </summary>
                public int ReservedQty
                {
                    get
                    {
                        int iReturn = 0;

                        if (ltReservedDetails != null)
                            iReturn = ltReservedDetails.Where(o => o.ProductId == MainProductId).Sum(o => o.Qty);

                        return iReturn;
                    }
                }

                /// <summary>
                /// Counts stock rows as one unit each, then lowers the count to the number of
                /// complete bundles each relation allows. Example: a 單品 with 10 rows and one
                /// relation with BundleQty 3 and 7 rows gives min(10, floor(7/3)) = 2.
                /// </summary>
                public int StockQty
                {
                    get
                    {
                        int iReturn = 0;

                        if (ltStocks != null)
                        {
                            // Only 單品 starts from its own row count. Other types start at
                            // int.MaxValue so the relations alone set the limit, and with no
                            // remaining relations the result stays int.MaxValue.
                            if (ProductType == (int)Enums.Product.ProductType.單品)
                                iReturn = ltStocks.Where(o => o.ProductId == MainProductId).Count();
                            else
                                iReturn = int.MaxValue;

                            // A relation with BundleQty 0 makes the decimal division throw
                            // DivideByZeroException. A relation with no stock rows drives the
                            // result to 0.
                            if (ltRelations != null)
                                foreach (var obj in ltRelations)
                                    if ((int)Math.Floor((decimal)ltStocks.Where(o => o.ProductId == obj.ProductId).Count() / (decimal)obj.BundleQty) < iReturn)
                                        iReturn = (int)Math.Floor((decimal)ltStocks.Where(o => o.ProductId == obj.ProductId).Count() / (decimal)obj.BundleQty);
                        }
                        return iReturn;
                    }
                }

                /// <summary>
                /// Returns stock minus reserved, floored at 0: stock 2 with 5 reserved gives 0, and
                /// stock 8 with 3 reserved gives 5. When StockQty is int.MaxValue the result is
                /// int.MaxValue minus the reserved quantity.
                /// </summary>
                public int AvailableQty
                {
                    get
                    {
                        int iReservedQty = ReservedQty;
                        int iStockQty = StockQty;
                        int iReturn = 0;

                        if (iStockQty > iReservedQty)
                            iReturn = iStockQty - iReservedQty;

                        return iReturn;
                    }
                }

                /// <summary>
                /// Mirrors StockQty over ltStoreStocks, including the int.MaxValue start for non-單品
                /// products and the bundle cap per relation.
                /// </summary>
                public int StoreStockQty
                {
                    get
                    {
                        int iReturn = 0;

                        if (ltStoreStocks != null)
                        {
                            if (ProductType == (int)Enums.Product.ProductType.單品)
                                iReturn = ltStoreStocks.Where(o => o.ProductId == MainProductId).Count();
                            else
                                iReturn = int.MaxValue;

                            if (ltRelations != null)
                                foreach (var obj in ltRelations)
                                    if ((int)Math.Floor((decimal)ltStoreStocks.Where(o => o.ProductId == obj.ProductId).Count() / (decimal)obj.BundleQty) < iReturn)
                                        iReturn = (int)Math.Floor((decimal)ltStoreStocks.Where(o => o.ProductId == obj.ProductId).Count() / (decimal)obj.BundleQty);
                        }
                        return iReturn;
                    }
                }



                /// <summary>
                /// 取得特定類別商品關聯性
                /// </summary>
                /// <param name="enRelationType"></param>
                /// <returns></returns>
                public List<ListItem>? GetltRelationItems(RelationType enRelationType)
                {
                    // Returns null when ltRelationAll is null or empty. Otherwise returns this
                    // main product's relations of the given type, ordered by Sort then ProductId,
                    // with buy and stock figures filled in.
                    if (ltRelationAll != null && ltRelationAll.Count > 0)
                    {
                        List<ListItem> ltReturn = ltRelationAll
                            .Where(o => o.MainProductId == MainProductId && o.EN_RelationType == (int)enRelationType)
                            .OrderBy(o => o.Sort)
                            .ThenBy(o => o.ProductId)
                            .ToList();

                        List<OrderDetail>? ltDetails = null;

                        // Takes order lines under this main product whose buy type pairs with the
                        // requested relation type. Only the four pairs in this predicate can
                        // match, so any other type leaves ltDetails empty. The StartDate, EndDate,
                        // ProductName order decides which line FirstOrDefault picks when one
                        // product has several.
                        if (ltOrderDetailAll != null)
                            ltDetails = ltOrderDetailAll
                            .Where(o => o.ParentProductId == MainProductId && ((enRelationType == RelationType.贈品 && o.EN_BuyType == (int)BuyType.贈品) || (enRelationType == RelationType.組合品 && o.EN_BuyType == (int)BuyType.組合品) || (enRelationType == RelationType.耗材 && o.EN_BuyType == (int)BuyType.耗材) || (enRelationType == RelationType.加購 && o.EN_BuyType == (int)BuyType.加購)))
                            .OrderBy(o => o.StartDate)
                            .ThenBy(o => o.EndDate)
                            .ThenBy(o => o.ProductName)
                            .ToList();

                        // These items are the same objects held in ltRelationAll, so the values
                        // assigned here are seen by every other holder of that list.
                        foreach (var item in ltReturn)
                        {
                            //將 購買數量 餵給配備項目
                            if (ltDetails != null)
                            {
                                var obj = ltDetails.FirstOrDefault(o => o.ProductId == item.ProductId);
                                if (obj != null)
                                {
                                    item.BuyQty = obj.Qty;
                                    item.EN_BuyType = obj.EN_BuyType;
                                    // Period and dates come from mainDetailItem, not from the
                                    // matched line. They are assigned only when a line matched and
                                    // mainDetailItem is set.
                                    if (mainDetailItem != null)
                                    {
                                        item.EN_PeriodType = mainDetailItem.EN_PeriodType;
                                        item.StartDate = mainDetailItem.StartDate;
                                        item.EndDate = mainDetailItem.EndDate;
                                    }
                                }

                            }
                            //計算 庫存量
                            StockUtil.Item subItem = new StockUtil.Item
                            {
                                MainProductId = item.ProductId,
                                ProductType = item.EN_ProductType,
                                ltRelationAll = ltRelationAll,
                                ltStockAll = ltStockAll,
                                ltStoreStockAll = ltStoreStockAll,
                                ltReservedDetailAll = ltReservedDetailAll,
                                ExcludeOrderId = ExcludeOrderId
                            };
                            // The nested Item takes the related product as its main product with
                            // the same shared lists, so its relations are looked up one level
                            // down. It gets no SeatWidthAttrId, so all widths are counted.
                            item.AvailableQty = subItem.AvailableQty;
                            item.StoreStockQty = subItem.StoreStockQty;
                        }
                        return ltReturn;
                    }
                    return null;
                }

                /// <summary>
                /// GetltSeatWidthAttrs runs only when these two are equal. Both default to 0, so
                /// leaving both unset also passes that check.
                /// </summary>
                public long CategoryId { get; set; }
                public long WheelchairCateId { get; set; }

                public List<AttrListItem>? ltSeatWidthAttrAll { get; set; }

                /// <summary>
                /// Returns one entry per seat-width attribute, holding stock, store stock and
                /// reserved quantities for this product at that width. Returns null when the
                /// category check fails or ltSeatWidthAttrAll is null or empty.
                /// </summary>
                public List<AttrListItem>? GetltSeatWidthAttrs()
                {
                    if (CategoryId == WheelchairCateId)
                    {
                        Debug.AppendLog("===== ProductHelper.StockUtil.Item.GetltSeatWidthAttrs =====");

                        if (ltSeatWidthAttrAll != null && ltSeatWidthAttrAll.Count > 0)
                        {
                            List<AttrListItem>? ltReturn = new List<AttrListItem>();

                            foreach (var attr in ltSeatWidthAttrAll)
                            {
                                AttrListItem attrObj = attr.Copy();

                                // For 單品, each figure is a direct count or sum for the main
                                // product at this width, with ExcludeOrderId applied to reserved
                                // lines only.
                                if (enProductType == Enums.Product.ProductType.單品)
                                {
                                    if (ltReservedDetailAll != null)
                                        attrObj.ReservedQty = ltReservedDetailAll.Where(o => o.ProductId == MainProductId && o.SeatWidthAttrId == attrObj.Id && (ExcludeOrderId != null ? o.OrderId != ExcludeOrderId : true)).Sum(o => o.Qty);

                                    if (ltStockAll != null)
                                        attrObj.StockQty = ltStockAll.Where(o => o.ProductId == MainProductId && o.SeatWidthAttrId == attrObj.Id).Count();

                                    if (ltStoreStockAll != null)
                                        attrObj.StoreStockQty = ltStoreStockAll.Where(o => o.ProductId == MainProductId && o.SeatWidthAttrId == attrObj.Id).Count();
                                }
                                else
                                {
                                    if (ltReservedDetailAll != null)
                                        attrObj.ReservedQty = ltReservedDetailAll.Where(o => o.ProductId == MainProductId && o.SeatWidthAttrId == attrObj.Id && (ExcludeOrderId != null ? o.OrderId != ExcludeOrderId : true)).Sum(o => o.Qty);

                                    // For other types, stock at a width is the fewest complete
                                    // bundles over the relations, counting relation stock rows
                                    // only. When ltRelations is null StockQty is not assigned, and
                                    // when it is empty StockQty becomes int.MaxValue.
                                    if (ltRelations != null && ltStockAll != null)
                                    {
                                        var ltObj = ltStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && (o.SeatWidthAttrId == attrObj.Id || o.SeatWidthAttrId == null)).ToList();
                                        int _Stock = int.MaxValue;
                                        // Relations in the wheelchair category count rows at this
                                        // width, and other relations count rows with no width.
                                        // Example: at width 5, relation A (wheelchair, BundleQty
                                        // 1) with 4 rows at width 5 and relation B (other,
                                        // BundleQty 2) with 3 null-width rows give min(4, 1) = 1.
                                        foreach (var obj in ltRelations)
                                            if ((int)Math.Floor((decimal)ltObj.Where(o => o.ProductId == obj.ProductId && ((obj.CategoryId == WheelchairCateId && o.SeatWidthAttrId == attrObj.Id) || (obj.CategoryId != WheelchairCateId && o.SeatWidthAttrId == null))).Count() / (decimal)obj.BundleQty) < _Stock)
                                                _Stock = (int)Math.Floor((decimal)ltObj.Where(o => o.ProductId == obj.ProductId && ((obj.CategoryId == WheelchairCateId && o.SeatWidthAttrId == attrObj.Id) || (obj.CategoryId != WheelchairCateId && o.SeatWidthAttrId == null))).Count() / (decimal)obj.BundleQty);

                                        attrObj.StockQty = _Stock;
                                    }

                                    // Applies the same bundle rule to ltStoreStockAll.
                                    if (ltRelations != null && ltStoreStockAll != null)
                                    {
                                        var ltObj = ltStoreStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && (o.SeatWidthAttrId == attrObj.Id || o.SeatWidthAttrId == null)).ToList();
                                        int _StoreStock = int.MaxValue;
                                        foreach (var obj in ltRelations)
                                            if ((int)Math.Floor((decimal)ltObj.Where(o => o.ProductId == obj.ProductId && ((obj.CategoryId == WheelchairCateId && o.SeatWidthAttrId == attrObj.Id) || (obj.CategoryId != WheelchairCateId && o.SeatWidthAttrId == null))).Count() / (decimal)obj.BundleQty) < _StoreStock)
                                                _StoreStock = (int)Math.Floor((decimal)ltObj.Where(o => o.ProductId == obj.ProductId && ((obj.CategoryId == WheelchairCateId && o.SeatWidthAttrId == attrObj.Id) || (obj.CategoryId != WheelchairCateId && o.SeatWidthAttrId == null))).Count() / (decimal)obj.BundleQty);

                                        attrObj.StoreStockQty = _StoreStock;
                                    }
                                }

                                Debug.AppendLog(attrObj.Name + ", Stock: " + attrObj.StockQty + ", StoreStock: " + attrObj.StoreStockQty + ", Reserved: " + attrObj.ReservedQty + ", Availables: " + attrObj.AvailableQty);

                                ltReturn.Add(attrObj);
                            }

                            return ltReturn;
                        }
                    }
                    // Also reached when the category check passes but there are no seat-width
                    // attributes.
                    return null;
                }
            }

            /// <summary>
            /// Computes availability for loose relation items and merges it into dcAvailableQtys,
            /// which the caller supplies and which outlives each call.
            /// </summary>
            public class RelationItem
            {
                public Dictionary<long, int>? dcAvailableQtys { get; set; }
                public List<Stock>? ltStockAll { get; set; }
                public List<Stock>? ltStoreStockAll { get; set; }
                public List<OrderDetail>? ltReservedDetailAll { get; set; }

                /// <summary>
                /// dcAvailableQtys must be set before a non-empty list is passed, because it is
                /// read without a null check. Each entry is treated as a 單品 with no relations, so
                /// its stock is its own row count over all widths, and no order is left out of
                /// reservations.
                /// </summary>
                public void SetRelationStockQty(List<ListItem>? list)
                {
                    if (list != null && list.Count > 0)
                    {
                        foreach (var obj in list)
                        {
                            StockUtil.Item subItem = new StockUtil.Item
                            {
                                MainProductId = obj.ProductId,
                                ProductType = (int)ProductType.單品,
                                ltRelationAll = null,
                                ltStockAll = ltStockAll,
                                ltStoreStockAll = ltStoreStockAll,
                                ltReservedDetailAll = ltReservedDetailAll,
                            };
                            obj.AvailableQty = subItem.AvailableQty;
                            obj.StoreStockQty = subItem.StoreStockQty;

                            // Keeps the largest AvailableQty seen for a product across entries and
                            // calls: values 3 then 5 leave 5, and 5 then 3 also leave 5.
                            if (dcAvailableQtys.Keys.Contains(obj.ProductId))
                            {
                                if (dcAvailableQtys[obj.ProductId] < obj.AvailableQty)
                                    dcAvailableQtys[obj.ProductId] = obj.AvailableQty;
                            }
                            else
                            {
                                dcAvailableQtys.Add(obj.ProductId, obj.AvailableQty);
                            }
                        }
                    }
                }
            }
        }
    }
}
