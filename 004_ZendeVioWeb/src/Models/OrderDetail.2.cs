/*
 * View models for order line items: a listing row (ListItem), an editable cart or order line
 * (Item), and a status-oriented row (ListTypeItem). The rental period count is never stored; each
 * read of PeriodQty recomputes it through OrderHelper.PeriodQty from the period type and dates,
 * and SubTotal and SuppliesTotal build on it. On Item, SetttingPrice copies a product's fees and
 * picks its weekly or monthly charge into UnitPrice and Cost. Three further Item methods walk
 * every relation type for the main product. GetRelationProductIds and GetltRequiredQtys check the
 * buyer's chosen supplies and additions against the catalog relations, then collect related
 * product ids or quantities. SetdcAvailableQtys records available stock into a dictionary supplied
 * by the caller, and any mismatch throws a RelationErrorCart CustomException.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;

namespace ZendeVio.Web.Models
{
    // 訂單細項(明細)
    public class OrderDetail
    {
        public OrderDetail() { }

        /// <summary>
        /// Listing row whose money figures are all derived on read from UnitPrice, Qty, the period
        /// fields and the supplies and additions lists, so changing EN_PeriodType, StartDate or
        /// EndDate changes SubTotal and SuppliesTotal.
        /// </summary>
        public class ListItem
        {
            public long Id { get; set; }

            public long ProductId { get; set; }

            public string ProductName { get; set; }

            public string CoverImage { get; set; }

            /// <summary>
            /// Integer form of the period type, handed unchanged to OrderHelper.PeriodQty together
            /// with StartDate and EndDate.
            /// </summary>
            public int EN_PeriodType { get; set; }

            public int UnitPrice { get; set; }

            public int Qty { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public int PeriodQty
            {
                get
                {
                    return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                }
            }

            public int ConsumableFee { get; set; }

            public int Deposit { get; set; }

            // 運費(送)
            public decimal DeliveryFreightage { get; set; }
            // 運費(收)
            public decimal TakebackFreightage { get; set; }

            /// <summary>
            /// Delivery plus take-back freight, kept in decimal; this class has no total that
            /// includes it.
            /// </summary>
            public decimal Freightage
            {
                get { return DeliveryFreightage + TakebackFreightage; }
            }

            /// <summary>
            /// Of these four sub-detail lists, only ltSupplies and ltAdditions feed a total below;
            /// gifts and bundles carry no price here.
            /// </summary>
            public List<Core.Models.OrderDetail.SubDetail>? ltGifts { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltBundles { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltSupplies { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltAdditions { get; set; }

            /// <summary>
            /// Price per period times number of periods times quantity, in int; for example
            /// UnitPrice 500, PeriodQty 2, Qty 3 gives 3000.
            /// </summary>
            public int SubTotal
            {
                get
                {
                    return UnitPrice * PeriodQty * Qty;
                }
            }

            /// <summary>
            /// Supplies are charged per period of the main line: each entry's UnitPrice times this
            /// line's PeriodQty times the entry's own Qty. For example 50 × 3 × 2 = 300. A null or
            /// empty list gives 0.
            /// </summary>
            public int SuppliesTotal
            {
                get
                {
                    if (ltSupplies != null && ltSupplies.Count > 0)
                        return ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                    return 0;
                }
            }

            /// <summary>
            /// Additions are a one-time charge, UnitPrice times Qty with no period factor; a null
            /// or empty list gives 0.
            /// </summary>
            public int AdditionsTotal
            {
                get
                {
                    if (ltAdditions != null && ltAdditions.Count > 0)
                        return ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Editable order line used while building a cart or order, carrying prices, costs, stock
        /// figures, the buyer's relation selections, and the methods that validate them.
        /// </summary>
        public class Item
        {
            public long Id { get; set; }

            public long ProductId { get; set; }

            public string ProductName { get; set; }

            public string CoverImage { get; set; }

            public long FreightTypeId { get; set; }

            public int EN_PeriodType { get; set; }

            /// <summary>
            /// Enum.Parse on the numeric string returns the enum with that value even when no
            /// member is named for it, in which case PeriodTypeString yields the digits.
            /// </summary>
            public Core.Enums.OrderDetail.PeriodType PeriodType
            {
                get
                {
                    return (Core.Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), EN_PeriodType.ToString());
                }
            }

            public string PeriodTypeString
            {
                get
                {
                    return PeriodType.ToString();
                }
            }

            public int UnitPrice { get; set; }

            public int Cost { get; set; }

            public int Qty { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            /// <summary>
            /// Seat-width attribute of the main product, copied by GetltRequiredQtys onto related
            /// items that belong to the wheelchair category.
            /// </summary>
            public long? SeatWidthAttrId { get; set; }

            public string? SeatWidthAttrName { get; set; }

            /// <summary>
            /// Day count between the two dates as computed by OrderHelper.Days; not used by the
            /// totals in this class.
            /// </summary>
            public int Days
            {
                get
                {
                    return OrderHelper.Days(StartDate, EndDate);
                }
            }

            public int PeriodQty
            {
                get
                {
                    return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                }
            }

            public int ConsumableFee { get; set; }

            public int Deposit { get; set; }

            public long DeliveryAreaId { get; set; }
            // 運費(送)
            public decimal DeliveryFreightage { get; set; }

            public long TakebackAreaId { get; set; }
            // 運費(收)
            public decimal TakebackFreightage { get; set; }

            public decimal Freightage
            {
                get { return DeliveryFreightage + TakebackFreightage; }
            }

            public int EN_Status { get; set; }

            /// <summary>
            /// Parsed like PeriodType, so an undefined EN_Status value comes back as its number
            /// rather than throwing.
            /// </summary>
            public Core.Enums.OrderDetail.Status Status
            {
                get
                {
                    return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), EN_Status.ToString());
                }
            }

            public string StatusString
            {
                get
                {
                    return Status.ToString();
                }
            }

            /// <summary>
            /// Same formula as ListItem.SubTotal; PeriodQty is recomputed from the dates on every
            /// read.
            /// </summary>
            public int SubTotal
            {
                get
                {
                    return UnitPrice * PeriodQty * Qty;
                }
            }

            /// <summary>
            /// When true, the consumable fee is left out of Total.
            /// </summary>
            public bool IsCodConsumableFee { get; set; }

            /// <summary>
            /// Line total without freight. For example, SubTotal 3000 plus Deposit 1000 × Qty 3
            /// gives 6000. Adding SuppliesTotal 300 and AdditionsTotal 100 gives 6400. With
            /// IsCodConsumableFee false, ConsumableFee 200 × 3 is added for 7000.
            /// </summary>
            public int Total
            {
                get
                {
                    int total = SubTotal + (Deposit * Qty) + SuppliesTotal + AdditionsTotal;
                    if (!IsCodConsumableFee)
                    {
                        total += ConsumableFee * Qty;
                    }
                    return total;
                }
            }

            /// <summary>
            /// Order sub-details used for pricing; separate from the ltRelations lists below, which
            /// hold the buyer's relation selections and their BuyQty.
            /// </summary>
            public List<Core.Models.OrderDetail.SubDetail>? ltGifts { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltBundles { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltSupplies { get; set; }
            public List<Core.Models.OrderDetail.SubDetail>? ltAdditions { get; set; }

            /// <summary>
            /// Buyer-chosen relation rows. The methods in this class read only ltRelationsSupplies
            /// and ltRelationsAdditions and check each against the catalog relations of the same
            /// type. Gift and bundle quantities are derived from the catalog instead.
            /// </summary>
            public List<Core.Models.ProductRelation.ListItem> ltRelationsGifts { get; set; }
            public List<Core.Models.ProductRelation.ListItem> ltRelationsBundles { get; set; }
            public List<Core.Models.ProductRelation.ListItem> ltRelationsSupplies { get; set; }
            public List<Core.Models.ProductRelation.ListItem> ltRelationsAdditions { get; set; }

            public int SuppliesTotal
            {
                get
                {
                    if (ltSupplies != null && ltSupplies.Count > 0)
                        return ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                    return 0;
                }
            }

            public int AdditionsTotal
            {
                get
                {
                    if (ltAdditions != null && ltAdditions.Count > 0)
                        return ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                    return 0;
                }
            }

            public string ProductCode { get; set; }

            public int EN_ProductType { get; set; }

            /// <summary>
            /// Weekly and monthly charge and cost are filled by SetttingPrice from the product;
            /// cost fields are only overwritten for the Buy buy type.
            /// </summary>
            public int MonthlyCharge { get; set; }

            public int WeeklyCharge { get; set; }

            public int MonthlyCost { get; set; }

            public int WeeklyCost { get; set; }

            public int AvailableQty { get; set; }

            public int StoreStockQty { get; set; }

            public int EN_ShipPlace { get; set; }

            /// <summary>
            /// Compared with BuyType.Buy in SetttingPrice to decide whether product costs are
            /// copied.
            /// </summary>
            public int EN_BuyType { get; set; }

            public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }

            /// <summary>
            /// Collects the ids of products related to this line. For supplies and additions it
            /// collects the selected ids with BuyQty above zero, after checking each against the
            /// catalog. For every other relation type it collects all catalog-related ids. The list
            /// may contain duplicates and follows Enum.GetValues order.
            /// </summary>
            public List<long> GetRelationProductIds(List<Core.Models.ProductRelation.ListItem> ltRelationAll)
            {
                List<long> ltRelationProductId = new List<long>();
                // 關聯商品
                foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)))
                {
                    // Deferred LINQ query over ltRelationAll for this main product and relation
                    // type; it is re-run each time it is enumerated, including inside the Contains
                    // check below.
                    var data = ltRelationAll.Where(o => o.MainProductId == this.ProductId && o.EN_RelationType == (int)enType);
                    // Supplies and additions are taken from the buyer's selection rather than from
                    // the catalog, so a null selection list adds nothing for that type.
                    if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies ||
                        (int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                    {
                        List<Core.Models.ProductRelation.ListItem> ltAddSubDetails = null;
                        if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies)
                            ltAddSubDetails = ltRelationsSupplies;
                        if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                            ltAddSubDetails = ltRelationsAdditions;

                        if (ltAddSubDetails != null)
                        {
                            if (data == null)
                            {
                                Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(GetRelationProductIds)}======" +
                                    $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart)}, 關聯商品錯誤（無關連商品-{enType.ToString()}）");
                                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                            }
                            else
                            {
                                // Selections with BuyQty 0 or less are skipped entirely, neither
                                // checked nor returned.
                                foreach (var item in ltAddSubDetails.Where(o => o.BuyQty > 0))
                                {
                                    // A selected product that is not related to this main product
                                    // under the same type logs two entries and throws
                                    // RelationErrorCart, so no partial list is returned.
                                    if (!data.Select(o => o.ProductId).Contains(item.ProductId))
                                    {
                                        Velvevio.Debug.AppendLog($"....." + enType.ToString() + ": " + item.ProductCode + ", "
                                            + data.Select(o => o.ProductId).Contains(item.ProductId).ToString());
                                        Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(GetRelationProductIds)}======" +
                                            $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart)}, 關聯商品錯誤（商品不在{enType.ToString()}清單中）");
                                        throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    else
                                    {
                                        ltRelationProductId.Add(item.ProductId);
                                    }
                                }
                            }
                        }
                    }
                    else if (data != null)
                    {
                        // Every catalog-related product of this type is included, whether or not
                        // the buyer picked it.
                        ltRelationProductId.AddRange(data.Select(p => p.ProductId));
                    }
                }

                return ltRelationProductId;
            }

            /// <summary>
            /// Same walk and validation as GetRelationProductIds, but returns a quantity entry for
            /// each related product, carrying code, product type and, for wheelchair-category
            /// items, this line's seat width.
            /// </summary>
            public List<Cart.ProductQtyItem> GetltRequiredQtys(List<Core.Models.ProductRelation.ListItem> ltRelationAll, long wheelchairCateId)
            {
                List<Cart.ProductQtyItem> ltRequiredQtys = new List<Cart.ProductQtyItem>();
                // 關聯商品
                foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)))
                {
                    var data = ltRelationAll.Where(o => o.MainProductId == this.ProductId && o.EN_RelationType == (int)enType);
                    if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies ||
                        (int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                    {
                        List<Core.Models.ProductRelation.ListItem> ltAddSubDetails = null;
                        if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies)
                            ltAddSubDetails = ltRelationsSupplies;
                        if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                            ltAddSubDetails = ltRelationsAdditions;

                        if (ltAddSubDetails != null)
                        {
                            if (data == null)
                            {
                                Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(GetltRequiredQtys)}======" +
                                    $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart)}, 關聯商品錯誤（無關連商品-{enType.ToString()}）");
                                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                            }
                            else
                            {
                                foreach (var item in ltAddSubDetails.Where(o => o.BuyQty > 0))
                                {
                                    if (!data.Select(o => o.ProductId).Contains(item.ProductId))
                                    {
                                        Velvevio.Debug.AppendLog($"....." + enType.ToString() + ": " + item.ProductCode + ", "
                                            + data.Select(o => o.ProductId).Contains(item.ProductId).ToString());
                                        Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(GetltRequiredQtys)}======" +
                                            $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart)}, 關聯商品錯誤（商品不在{enType.ToString()}清單中）");
                                        throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    else
                                    {
                                        // A selected supply or addition keeps the buyer's BuyQty
                                        // as is, not multiplied by this line's Qty; for example
                                        // BuyQty 1 with Qty 3 yields Qty 1.
                                        ltRequiredQtys.Add(new Cart.ProductQtyItem()
                                        {
                                            ProductId = item.ProductId,
                                            SeatWidthAttrId = (item.CategoryId == wheelchairCateId) ? this.SeatWidthAttrId : null,
                                            Qty = item.BuyQty,
                                            ProductCode = item.ProductCode,
                                            ProductType = item.EN_ProductType
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else if (data != null)
                    {
                        // Catalog relations scale with the main line: Qty times BundleQty, so Qty
                        // 2 with BundleQty 3 requires 6 of the related product.
                        ltRequiredQtys.AddRange(data.Select(p => new Cart.ProductQtyItem()
                        {
                            ProductId = p.ProductId,
                            SeatWidthAttrId = (p.CategoryId == wheelchairCateId) ? this.SeatWidthAttrId : null,
                            Qty = Qty * p.BundleQty,
                            ProductCode = p.ProductCode,
                            ProductType = p.EN_ProductType
                        }).ToList());
                    }
                }

                return ltRequiredQtys;
            }

            /// <summary>
            /// Copies consumable fee and deposit from the product, then sets UnitPrice and Cost
            /// from its weekly or monthly figures. For any other period type, UnitPrice and Cost
            /// are left as they were.
            /// </summary>
            public void SetttingPrice(ProductMain productObj)
            {
                ConsumableFee = productObj.ConsumableFee;
                Deposit = productObj.Deposit;

                if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.Weekly)
                {
                    // A negative charge logs the product id and code and throws PriceError; a
                    // charge of zero is accepted.
                    if (productObj.WeeklyCharge < 0)
                    {
                        Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(SetttingPrice)}======" +
                                $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.PriceError)}, PriceError: "
                                + ProductId.ToString() + ", " + ProductCode);
                        throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                    }
                    WeeklyCharge = productObj.WeeklyCharge;
                    // For buy types other than Buy, WeeklyCost is not overwritten, so Cost takes
                    // whatever WeeklyCost already held.
                    if (EN_BuyType == (int)Core.Enums.Common.BuyType.Buy)
                        WeeklyCost = productObj.WeeklyCost;

                    UnitPrice = WeeklyCharge;
                    Cost = WeeklyCost;
                }
                else if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.Monthly)
                {
                    // Same negative-charge check as the weekly branch, using the monthly charge.
                    if (productObj.MonthlyCharge < 0)
                    {
                        Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(SetttingPrice)}======" +
                                $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.PriceError)}, PriceError: "
                                + ProductId.ToString() + ", " + ProductCode);
                        throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                    }
                    MonthlyCharge = productObj.MonthlyCharge;
                    // As in the weekly branch, MonthlyCost keeps its current value unless the buy
                    // type is Buy, and Cost follows it.
                    if (EN_BuyType == (int)Core.Enums.Common.BuyType.Buy)
                        MonthlyCost = productObj.MonthlyCost;

                    UnitPrice = MonthlyCharge;
                    Cost = MonthlyCost;
                }
            }

            /// <summary>
            /// Computes this product's available quantity and merges it into dcAvailableQtys, then
            /// lets the stock helper record quantities for each relation type. dcAvailableQtys must
            /// not be null, and it is changed in place.
            /// </summary>
            public void SetdcAvailableQtys(ProductMain productObj, Dictionary<long,int> dcAvailableQtys, List<Core.Models.ProductRelation.ListItem> ltRelationAll,
                List<Stock> ltAvailableStockAll, List<Core.Entities.OrderDetail> ltReservedDetailAll)
            {
                var ltOrderedRelationAll = new List<Core.Models.ProductRelation.ListItem>();
                // Only bundle relations are passed, across all main products, ordered by Sort then
                // ProductId; a null ltRelationAll leaves the list empty.
                if (ltRelationAll != null)
                    ltOrderedRelationAll = ltRelationAll.Where(o => o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.Bundle).OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList();
                Core.Helpers.ProductHelper.StockUtil.Item objStockItem = new Core.Helpers.ProductHelper.StockUtil.Item()
                {
                    MainProductId = this.ProductId,
                    ProductType = productObj.EN_ProductType,
                    ltRelationAll = ltOrderedRelationAll,
                    ltStockAll = ltAvailableStockAll,
                    ltReservedDetailAll = ltReservedDetailAll,
                };
                // Available quantity as computed by StockUtil.Item from the bundle relations,
                // available stock and reserved details given above.
                int availableQty = objStockItem.AvailableQty;

                // 記錄商品可租數(庫存數)，取較大值
                if (dcAvailableQtys.Keys.Contains(this.ProductId))
                {
                    // Keeps the larger of the existing and new value: an entry of 3 becomes 5 when
                    // 5 is computed, while an entry of 5 stays 5 when 3 is computed.
                    if (dcAvailableQtys[this.ProductId] < availableQty)
                        dcAvailableQtys[this.ProductId] = availableQty;
                }
                else
                    dcAvailableQtys.Add(this.ProductId, availableQty);

                // 關聯商品
                if (ltRelationAll != null)
                {
                    // The helper is given the same dictionary instance, so what
                    // SetRelationStockQty records ends up in the caller's dictionary.
                    Core.Helpers.ProductHelper.StockUtil.RelationItem objStockRelationItem = new Core.Helpers.ProductHelper.StockUtil.RelationItem()
                    {
                        dcAvailableQtys = dcAvailableQtys,
                        ltStockAll = ltAvailableStockAll,
                        ltReservedDetailAll = ltReservedDetailAll,
                    };

                    foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)).Cast<Core.Enums.ProductRelation.RelationType>().ToList())
                    {
                        var data = ltRelationAll.Where(o => o.MainProductId == this.ProductId && o.EN_RelationType == (int)enType).ToList();
                        // Rows are ordered by Sort then ProductId before being handed to the stock
                        // helper.
                        data = data.OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList();

                        if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies ||
                            (int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                        {
                            List<Core.Models.ProductRelation.ListItem> ltAddSubDetails = null;
                            if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Supplies)
                                ltAddSubDetails = ltRelationsSupplies;
                            if ((int)enType == (int)Core.Enums.ProductRelation.RelationType.Additions)
                                ltAddSubDetails = ltRelationsAdditions;

                            // Supplies and additions are processed only when the buyer's selection
                            // list exists; otherwise that type is skipped.
                            if (ltAddSubDetails != null && data != null)
                            {
                                // Stock quantities are recorded before the selection check below,
                                // so a later throw leaves these updates in the dictionary.
                                objStockRelationItem.SetRelationStockQty(data);

                                // Unlike the other two methods, every selected item is checked
                                // here, including those with BuyQty 0.
                                foreach (var item in ltAddSubDetails)
                                {
                                    var checkProductObj = data.FirstOrDefault(o => o.ProductId == item.ProductId);
                                    if (checkProductObj == null)
                                    {
                                        Velvevio.Debug.AppendLog($"======Web.Models.{nameof(OrderDetail)}.{nameof(Item)}.{nameof(SetdcAvailableQtys)}======" +
                                                $"ASE.{nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart)}, 關聯商品錯誤（無關連商品-{enType.ToString()}）, "
                                                + item.ProductId.ToString() + ", " + item.ProductCode);
                                        throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                }
                            }
                        }
                        else if (data != null)
                        {
                            // Other relation types are always passed to the helper, even when this
                            // product has no rows of that type.
                            objStockRelationItem.SetRelationStockQty(data);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Status-oriented row with per-relation lists of Order.RelationItem and the detail's stock
        /// entries.
        /// </summary>
        public class ListTypeItem
        {
            public long ProductId { get; set; }

            public string ProductName { get; set; }

            public string CoverImage { get; set; }

            public long FreightTypeId { get; set; }

            public int UnitPrice { get; set; }

            public int Qty { get; set; }

            public int EN_PeriodType { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public int EN_Status { get; set; }

            /// <summary>
            /// Parsed with Enum.Parse like Item.Status, so an undefined EN_Status yields its
            /// numeric value and StatusString shows the digits.
            /// </summary>
            public Core.Enums.OrderDetail.Status Status
            {
                get
                {
                    return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), EN_Status.ToString());
                }
            }

            public string StatusString
            {
                get
                {
                    return Status.ToString();
                }
            }

            public int EN_RenewStatus { get; set; }

            public List<Models.Order.RelationItem>? ltGifts { get; set; }
            public List<Models.Order.RelationItem>? ltBundles { get; set; }
            public List<Models.Order.RelationItem>? ltSupplies { get; set; }

            public List<Core.Models.OrderDetail.DetailStock>? Stocks { get; set; }
        }
    }
}
