/*
 * Computes product stock figures from in-memory lists of stock rows, reservation order details and
 * product relations that the caller supplies. StockUtil.Item is given those full lists plus a main
 * product id, and its properties filter them on every read to derive stock, reserved, available
 * and store counts, with a product that has components limited by its scarcest component.
 * GetltRelationItems and GetltSeatWidthAttrs use the same lists to annotate relation rows and seat
 * width options; the former builds a nested Item for each related product. RelationItem applies
 * the single-product count to a list of relation rows and keeps the highest available count seen
 * for each product. GetExpectedStocks sums quantities from a separate list of details.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using ZendeVio.Core.Entities;

namespace ZendeVio.Core.Helpers
{
    public class ProductHelper
    {
        public class StockUtil
        {
            /// <summary>
            /// Nothing is cached: every property read filters the full lists again, so changing a
            /// list, MainProductId, SeatWidthAttrId or ExcludeOrderId changes later results. A list
            /// left null makes the counts derived from it fall back to 0, and makes the private
            /// filters return null.
            /// </summary>
            public class Item
            {
                public long MainProductId { get; set; }
                public long ProductType { get; set; }
                /// <summary>
                /// Parses the numeric string of ProductType into the enum; only GetltSeatWidthAttrs
                /// uses it, while the count properties compare ProductType as a number.
                /// </summary>
                public Enums.Product.ProductType enProductType { get { return (Enums.Product.ProductType)Enum.Parse(typeof(Enums.Product.ProductType), ProductType.ToString()); } }
                /// <summary>
                /// Only a positive value narrows stock and reservation rows to one seat width;
                /// null, zero or a negative value means all widths.
                /// </summary>
                public long? SeatWidthAttrId { get; set; }
                /// <summary>
                /// Relations of this main product other than 贈品 and 耗材; these are the components
                /// whose stock limits StockQty and StoreStockQty. It is null when ltRelationAll is
                /// null, and it is evaluated again on each access, including once for each stock
                /// row inside the filters below.
                /// </summary>
                private List<Models.ProductRelation.ListItem> ltRelations
                {
                    get
                    {
                        if (ltRelationAll != null)
                        {
                            List<int> ltExcludeType = new List<int> { (int)Enums.ProductRelation.RelationType.贈品, (int)Enums.ProductRelation.RelationType.耗材 };

                            return ltRelationAll.Where(o => o.MainProductId == MainProductId && !ltExcludeType.Contains(o.EN_RelationType)).ToList();
                        }
                        return null;
                    }
                }
                public List<Models.ProductRelation.ListItem> ltRelationAll { get; set; }
                /// <summary>
                /// Rows of the main product and of every product in ltRelations; each row counts
                /// later as one unit. The seat width filter applies to component rows too, so a
                /// component stocked under another width id is left out.
                /// </summary>
                private List<Stock> ltStocks
                {
                    get
                    {
                        if (ltStockAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                            {
                                return ltStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            }
                            return ltStockAll.Where(o => o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))).ToList();
                        }
                        return null;
                    }
                }
                public List<Stock> ltStockAll { get; set; }
                private List<Stock> ltStoreStocks
                {
                    get
                    {
                        if (ltStoreStockAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                            {
                                return ltStoreStockAll.Where(o => (o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            }
                            return ltStoreStockAll.Where(o => o.ProductId == MainProductId || (ltRelations != null && ltRelations.Select(s => s.ProductId).Contains(o.ProductId))).ToList();
                        }
                        return null;
                    }
                }
                public List<Stock> ltStoreStockAll { get; set; }
                /// <summary>
                /// Matches details by ProductId or by ParentProductId, so child lines under this
                /// product are included here, minus any whose OrderId equals ExcludeOrderId.
                /// ReservedQty then keeps only the rows whose ProductId is the main product.
                /// </summary>
                private List<OrderDetail> ltReservedDetails
                {
                    get
                    {
                        if (ltReservedDetailAll != null)
                        {
                            if (SeatWidthAttrId != null && SeatWidthAttrId > 0)
                            {
                                return ltReservedDetailAll.Where(o => (o.ProductId == MainProductId || o.ParentProductId == MainProductId) && (ExcludeOrderId == null || (ExcludeOrderId != null && o.OrderId != ExcludeOrderId)) && o.SeatWidthAttrId == SeatWidthAttrId).ToList();
                            }
                            return ltReservedDetailAll.Where(o => (o.ProductId == MainProductId || o.ParentProductId == MainProductId) && (ExcludeOrderId == null || (ExcludeOrderId != null && o.OrderId != ExcludeOrderId))).ToList();
                        }
                        return null;
                    }
                }
                public List<OrderDetail> ltReservedDetailAll { get; set; }
                /// <summary>
                /// Optional order line of the main product. GetltRelationItems uses its Id to pick
                /// child lines and copies its period and dates onto the matched relations.
                /// </summary>
                public OrderDetail mainDetailItem { get; set; }
                public List<OrderDetail> ltOrderDetailAll { get; set; }
                public int ReservedQty
                {
                    get
                    {
                        int iResult = 0;
                        if (ltReservedDetails != null)
                        {
                            // Reservations sum Qty, while stock counts rows, so one detail of Qty
                            // 3 reserves three units.
                            iResult = ltReservedDetails.Where(o => o.ProductId == MainProductId).Sum(o => o.Qty);
                        }
                        return iResult;
                    }
                }
                /// <summary>
                /// Reservations on this order are left out of every reserved count, here, in
                /// GetltSeatWidthAttrs and in the nested Items built by GetltRelationItems.
                /// </summary>
                public long? ExcludeOrderId { get; set; }
                public int StockQty
                {
                    get
                    {
                        int iResult = 0;
                        if (ltStocks != null)
                        {
                            // A 單品 starts from the number of its own stock rows. Any other type
                            // starts at int.MaxValue so that only the component loop decides, and
                            // it stays int.MaxValue when it has no relations.
                            if (ProductType == (int)Enums.Product.ProductType.單品)
                            {
                                iResult = ltStocks.Where(o => o.ProductId == MainProductId).Count();
                            }
                            else
                            {
                                iResult = int.MaxValue;
                            }

                            if (ltRelations != null)
                            {
                                // Example: component A with BundleQty 2 and 5 rows, and B with
                                // BundleQty 1 and 3 rows, give floor(5/2)=2 and 3. The minimum, 2,
                                // becomes the result, even for a 單品 with 4 rows of its own. A
                                // BundleQty of zero makes the decimal division throw.
                                foreach (var relationObj in ltRelations)
                                {
                                    int iRelationSumQty = ltStocks.Where(o => o.ProductId == relationObj.ProductId).Count();
                                    int iMainEquaQty = (int)Math.Floor((decimal)iRelationSumQty / (decimal)relationObj.BundleQty);
                                    if (iMainEquaQty < iResult)
                                    {
                                        iResult = iMainEquaQty;
                                    }
                                }
                            }
                        }

                        return iResult;
                    }
                }
                public int AvailableQty
                {
                    get
                    {
                        int iResult = 0;
                        // Example: stock 5 and reserved 2 give 3, while stock 5 and reserved 7
                        // give 0; the result is never negative.
                        int iStockQty = StockQty;
                        int iReservedQty = ReservedQty;
                        if (iStockQty > iReservedQty)
                        {
                            iResult = iStockQty - iReservedQty;
                        }
                        return iResult;
                    }
                }
                /// <summary>
                /// Applies the same rule as StockQty to ltStoreStocks. No reservations are
                /// subtracted, so this is a raw count.
                /// </summary>
                public int StoreStockQty
                {
                    get
                    {
                        int iResult = 0;
                        if (ltStoreStocks != null)
                        {
                            if (ProductType == (int)Enums.Product.ProductType.單品)
                            {
                                iResult = ltStoreStocks.Where(o => o.ProductId == MainProductId).Count();
                            }
                            else
                            {
                                iResult = int.MaxValue;
                            }

                            if (ltRelations != null)
                            {
                                foreach (var relationObj in ltRelations)
                                {
                                    int iRelationSumQty = ltStoreStocks.Where(o => o.ProductId == relationObj.ProductId).Count();
                                    int iMainEquaQty = (int)Math.Floor((decimal)iRelationSumQty / (decimal)relationObj.BundleQty);
                                    if (iMainEquaQty < iResult)
                                    {
                                        iResult = iMainEquaQty;
                                    }
                                }
                            }
                        }

                        return iResult;
                    }
                }
                /// <summary>
                /// Returns null, not an empty list, when ltRelationAll is null or empty. Otherwise
                /// it returns this product's relations of the given type in Sort then ProductId
                /// order, each as a new ListItem filled by ConvertHelper.Reflection from the source
                /// row, and the values set below are written to those new objects.
                /// </summary>
                public List<Models.ProductRelation.ListItem> GetltRelationItems(Enums.ProductRelation.RelationType enRelationType)
                {
                    if (ltRelationAll != null && ltRelationAll.Count > 0)
                    {
                        var ltResult = ltRelationAll
                            .Where(o => o.MainProductId == MainProductId && o.EN_RelationType == (int)enRelationType)
                            .OrderBy(o => o.Sort)
                            .ThenBy(o => o.ProductId)
                            .Select(o => { var o1 = new Models.ProductRelation.ListItem(); ConvertHelper.Reflection(o1, o); return o1; })
                            .ToList();

                        List<OrderDetail> ltDetails = null;
                        if (ltOrderDetailAll != null)
                        {
                            // When there is no main detail, or its Id is null, details are matched
                            // by parent product only, across all parent lines.
                            var mainDetailId = mainDetailItem?.Id;

                            // Each relation type pairs with exactly one BuyType, and any other
                            // relation type matches no detail. The sort makes FirstOrDefault below
                            // take the earliest-starting line when a product appears more than
                            // once.
                            ltDetails = ltOrderDetailAll
                            .Where(o => o.ParentProductId == MainProductId &&
                                (mainDetailId == null || o.ParentOrderDetailId == mainDetailId) &&
                                (
                                    (enRelationType == Enums.ProductRelation.RelationType.贈品 && o.EN_BuyType == (int)Enums.OrderDetail.BuyType.贈送_耗材) ||
                                    (enRelationType == Enums.ProductRelation.RelationType.組合品 && o.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_組合品) ||
                                    (enRelationType == Enums.ProductRelation.RelationType.耗材 && o.EN_BuyType == (int)Enums.OrderDetail.BuyType.加租_配件耗材) ||
                                    (enRelationType == Enums.ProductRelation.RelationType.加購 && o.EN_BuyType == (int)Enums.OrderDetail.BuyType.加購)
                                )
                            )
                            .OrderBy(o => o.StartDate)
                            .ThenBy(o => o.EndDate)
                            .ThenBy(o => o.ProductName)
                            .ToList();
                        }

                        foreach (var item in ltResult)
                        {
                            if (ltDetails != null)
                            {
                                var iihDetailObj = ltDetails.FirstOrDefault(o => o.ProductId == item.ProductId);
                                if (iihDetailObj != null)
                                {
                                    item.BuyQty = iihDetailObj.Qty;
                                    item.EN_BuyType = iihDetailObj.EN_BuyType;
                                    // Period and dates come from the main detail, not from the
                                    // matched child line. Without a main detail they keep the
                                    // values copied from the relation row.
                                    if (mainDetailItem != null)
                                    {
                                        item.EN_PeriodType = mainDetailItem.EN_PeriodType;
                                        item.StartDate = mainDetailItem.StartDate;
                                        item.EndDate = mainDetailItem.EndDate;
                                    }
                                }
                            }

                            // Each related product is counted as its own Item. Seat width is
                            // passed on only for bundle relations; other types are counted across
                            // all widths. ExcludeOrderId is passed on, so that order's
                            // reservations do not count against these items.
                            ProductHelper.StockUtil.Item obj = new Item { MainProductId = item.ProductId, ProductType = item.EN_ProductType, ltRelationAll = this.ltRelationAll, ltStockAll = this.ltStockAll, ltStoreStockAll = this.ltStoreStockAll, ltReservedDetailAll = this.ltReservedDetailAll, SeatWidthAttrId = enRelationType == Enums.ProductRelation.RelationType.組合品 ? this.SeatWidthAttrId : null, ExcludeOrderId = this.ExcludeOrderId };
                            // Reading these runs the nested Item's filters over the shared lists,
                            // so each related product is counted with its own relations and type
                            // rule.
                            item.AvailableQty = obj.AvailableQty;
                            item.StoreStockQty = obj.StoreStockQty;

                        }
                        return ltResult;
                    }
                    return null;
                }
                public long CategoryId { get; set; }
                /// <summary>
                /// GetltSeatWidthAttrs returns a result only when CategoryId equals this id.
                /// </summary>
                public long WheelchairCateId { get; set; }
                public List<Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; }
                /// <summary>
                /// Returns null unless CategoryId equals WheelchairCateId and ltSeatWidthAttrAll
                /// has items. Otherwise it returns a new list with one copy per attribute, made by
                /// NPOI.Util.ObjectExtensions.Copy and filled with counts for that width.
                /// Quantities that are not set below keep whatever value the copy carried.
                /// </summary>
                public List<Models.ProductAttributes.ListItem> GetltSeatWidthAttrs()
                {
                    if (this.CategoryId == this.WheelchairCateId)
                    {
                        Velvevio.Debug.AppendLog("===== ProductHelper.StockUtil.Item.GetltSeatWidthAttrs =====");

                        var ltResult = this.ltSeatWidthAttrAll;

                        if (ltResult != null && ltResult.Count > 0)
                        {
                            List<Models.ProductAttributes.ListItem> ltNewResult = new List<Models.ProductAttributes.ListItem>();

                            foreach (var item in ltResult)
                            {
                                var attrObj = NPOI.Util.ObjectExtensions.Copy(item);

                                // A 單品 counts only its own rows with exactly this width id. Its
                                // reservations sum Qty over rows whose ProductId is the main
                                // product, leaving out ExcludeOrderId.
                                if (this.enProductType == Enums.Product.ProductType.單品)
                                {
                                    if (this.ltReservedDetailAll != null)
                                    {
                                        attrObj.ReservedQty = this.ltReservedDetailAll.Where(o => o.ProductId == this.MainProductId && (o.SeatWidthAttrId == attrObj.Id) && (this.ExcludeOrderId == null || (this.ExcludeOrderId != null && o.OrderId != this.ExcludeOrderId))).Sum(o => o.Qty);
                                    }
                                    if (this.ltStockAll != null)
                                    {
                                        attrObj.StockQty = this.ltStockAll.Where(o => o.ProductId == this.MainProductId && o.SeatWidthAttrId == attrObj.Id).Count();
                                    }
                                    if (this.ltStoreStockAll != null)
                                    {
                                        attrObj.StoreStockQty = this.ltStoreStockAll.Where(o => o.ProductId == this.MainProductId && o.SeatWidthAttrId == attrObj.Id).Count();
                                    }
                                }
                                else
                                {
                                    if (this.ltReservedDetailAll != null)
                                    {
                                        attrObj.ReservedQty = this.ltReservedDetailAll.Where(o => o.ProductId == this.MainProductId && (o.SeatWidthAttrId == attrObj.Id) && (this.ExcludeOrderId == null || (this.ExcludeOrderId != null && o.OrderId != this.ExcludeOrderId))).Sum(o => o.Qty);
                                    }

                                    // Skipped when ltRelations is null, which leaves StockQty as
                                    // it was copied.
                                    if (this.ltRelations != null && this.ltStockAll != null)
                                    {
                                        // Keeps rows with this width or with -1, which marks rows
                                        // not tied to a width. The main product's own rows are
                                        // included here, but the loop below counts only component
                                        // rows.
                                        var ltStocks = this.ltStockAll.Where(o => (o.ProductId == this.MainProductId || (this.ltRelations != null && this.ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && (o.SeatWidthAttrId == attrObj.Id || o.SeatWidthAttrId == -1)).ToList();
                                        int iMinAttrStockQty = int.MaxValue;
                                        foreach (var relationObj in this.ltRelations)
                                        {
                                            // Components in the wheelchair category count only
                                            // rows of this width, and all others count only rows
                                            // with -1. Example for width 42: a wheelchair-category
                                            // component with BundleQty 1 and 3 rows at 42 gives 3,
                                            // and another with BundleQty 2 and 5 rows at -1 gives
                                            // 2, so StockQty is 2. With no components it stays
                                            // int.MaxValue.
                                            int iRelationSumQty = ltStocks.Where(o => o.ProductId == relationObj.ProductId && ((relationObj.CategoryId == this.WheelchairCateId && (o.SeatWidthAttrId == attrObj.Id)) || (relationObj.CategoryId != this.WheelchairCateId && o.SeatWidthAttrId == -1))).Count();
                                            int iMainEquaQty = (int)Math.Floor((decimal)iRelationSumQty / (decimal)relationObj.BundleQty);
                                            if (iMainEquaQty < iMinAttrStockQty)
                                            {
                                                iMinAttrStockQty = iMainEquaQty;
                                            }
                                        }
                                        attrObj.StockQty = iMinAttrStockQty;
                                    }

                                    if (this.ltRelations != null && this.ltStoreStockAll != null)
                                    {
                                        // Same per-component minimum as above, applied to store
                                        // stock rows.
                                        var ltStoreStocks = this.ltStoreStockAll.Where(o => (o.ProductId == this.MainProductId || (this.ltRelations != null && this.ltRelations.Select(s => s.ProductId).Contains(o.ProductId))) && (o.SeatWidthAttrId == attrObj.Id || o.SeatWidthAttrId == -1)).ToList();
                                        int iMinAttrStockQty = int.MaxValue;
                                        foreach (var relationObj in this.ltRelations)
                                        {
                                            int iRelationSumQty = ltStoreStocks.Where(o => o.ProductId == relationObj.ProductId && ((relationObj.CategoryId == this.WheelchairCateId && (o.SeatWidthAttrId == attrObj.Id)) || (relationObj.CategoryId != this.WheelchairCateId && o.SeatWidthAttrId == -1))).Count();
                                            int iMainEquaQty = (int)Math.Floor((decimal)iRelationSumQty / (decimal)relationObj.BundleQty);
                                            if (iMainEquaQty < iMinAttrStockQty)
                                            {
                                                iMinAttrStockQty = iMainEquaQty;
                                            }
                                        }
                                        attrObj.StoreStockQty = iMinAttrStockQty;
                                    }
                                }

                                // The log line shows each width's figures as they are assigned.
                                Velvevio.Debug.AppendLog($"{attrObj.Name}, Stock: {attrObj.StockQty}, StoreStock: {attrObj.StoreStockQty}, Reserved: {attrObj.ReservedQty}, Availables: {attrObj.AvailableQty}");

                                ltNewResult.Add(attrObj);
                            }

                            return ltNewResult;
                        }
                    }
                    return null;
                }
            }
            /// <summary>
            /// dcAvailableQtys must be set before SetRelationStockQty is called with a non-empty
            /// list, because it is read without a null check.
            /// </summary>
            public class RelationItem
            {
                public Dictionary<long, int> dcAvailableQtys { get; set; }
                public List<Stock> ltStockAll { get; set; }
                public List<Stock> ltStoreStockAll { get; set; }
                public List<OrderDetail> ltReservedDetailAll { get; set; }
                public void SetRelationStockQty(List<Models.ProductRelation.ListItem> list)
                {
                    if (list != null && list.Count > 0)
                    {
                        foreach (var relationObj in list)
                        {
                            // Each relation product is treated as a 單品 with no relations, no seat
                            // width and no excluded order. It therefore reports its own rows minus
                            // all its reservations, whatever its real type is.
                            var tmpObj = new ProductHelper.StockUtil.Item { MainProductId = relationObj.ProductId, ProductType = (int)Enums.Product.ProductType.單品, ltRelationAll = null, ltStockAll = this.ltStockAll, ltStoreStockAll = this.ltStoreStockAll, ltReservedDetailAll = this.ltReservedDetailAll };
                            relationObj.AvailableQty = tmpObj.AvailableQty;
                            relationObj.StoreStockQty = tmpObj.StoreStockQty;

                            // Keeps the largest AvailableQty for each ProductId across this call
                            // and earlier calls on the same dictionary; a lower later value does
                            // not replace it.
                            if (this.dcAvailableQtys.Keys.Contains(relationObj.ProductId))
                            {
                                if (this.dcAvailableQtys[relationObj.ProductId] < relationObj.AvailableQty)
                                {
                                    this.dcAvailableQtys[relationObj.ProductId] = relationObj.AvailableQty;
                                }
                            }
                            else
                            {
                                this.dcAvailableQtys.Add(relationObj.ProductId, relationObj.AvailableQty);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums Qty of the product's details and narrows them to one width only when
        /// seatWidthAttrId is positive. It returns 0 for a null list or when nothing matches.
        /// Example: details with Qty 2 at width 40 and Qty 3 at width 42 give 5 without a width and
        /// 3 for width 42.
        /// </summary>
        public static int GetExpectedStocks(long mainProductId, List<OrderDetail> ltExpectedDetailAll, long? seatWidthAttrId = null)
        {
            int iResult = 0;

            if (ltExpectedDetailAll != null)
            {
                if (seatWidthAttrId != null && seatWidthAttrId > 0)
                {
                    iResult = ltExpectedDetailAll.Where(o => (o.ProductId == mainProductId && o.SeatWidthAttrId == seatWidthAttrId)).Sum(o => o.Qty);
                }
                else
                {
                    iResult = ltExpectedDetailAll.Where(o => (o.ProductId == mainProductId)).Sum(o => o.Qty);
                }
            }

            return iResult;
        }
    }
}
