/*
 * Defines three web-side views of an order line: a light ListItem for listings, a full Item that
 * prices itself and expands related products into cart quantities, and a ListTypeItem for showing
 * status, span and stock. Money figures are derived on each read from stored fields: the period
 * count comes from OrderHelper using the period type and dates, the subtotal is unit price times
 * periods times quantity, and freight is the sum of four fee parts. On Item, the totals reflect
 * the product only after SetttingPrice has filled UnitPrice, Cost, Deposit and ConsumableFee. Both
 * relation methods walk the relation types the same way and throw RelationErrorCart when a chosen
 * relation is not allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Web.Models
{
    /// <summary>
    /// Only a container for the nested classes. ListItem and Item repeat the same pricing formulas,
    /// so a change to one formula usually needs the matching change in the other.
    /// </summary>
    public class OrderDetail
    {
        /// <summary>
        /// Listing row that keeps the price inputs and sub-detail lists and derives subtotal,
        /// supplies, additions and freight. It has no Total, no status and no relation checks.
        /// </summary>
        public class ListItem
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public string CoverImage { get; set; }
            public int EN_PeriodType { get; set; }
            public int UnitPrice { get; set; }
            public int Qty { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// Billable period count, recomputed by OrderHelper from the period type and both dates
            /// on every read. Nothing is cached, so changing a date changes every total built on
            /// it.
            /// </summary>
            public int PeriodQty
            {
                get
                {
                    return Core.Helpers.OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                }
            }
            public int ConsumableFee { get; set; }
            public int Deposit { get; set; }
            public decimal DeliveryFreightage { get; set; }
            public decimal TakebackFreightage { get; set; }
            public decimal DeliveryFloorFee { get; set; }
            public decimal TakebackFloorFee { get; set; }
            /// <summary>
            /// Decimal sum of delivery and takeback freight plus both floor fees. It is kept apart
            /// from the int price totals and is not added into them.
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    return DeliveryFreightage + TakebackFreightage + DeliveryFloorFee + TakebackFloorFee;
                }
            }
            public List<Core.Models.OrderDetail.SubDetail> ltGifts { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltBundles { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltSupplies { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltAdditions { get; set; }
            /// <summary>
            /// Example: UnitPrice 1000, PeriodQty 3 and Qty 2 give 6000. All three factors are int,
            /// so the product is int arithmetic.
            /// </summary>
            public int SubTotal
            {
                get
                {
                    return this.UnitPrice * this.PeriodQty * this.Qty;
                }
            }
            /// <summary>
            /// Supplies are charged per period like the main item: each entry's UnitPrice times
            /// this line's PeriodQty times the entry's Qty, summed. A null or empty list gives 0.
            /// </summary>
            public int SuppliesTotal
            {
                get
                {
                    if (ltSupplies != null && ltSupplies.Count > 0)
                    {
                        return ltSupplies.Sum(o => o.UnitPrice * this.PeriodQty * o.Qty);
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Additions are a one-off charge: UnitPrice times Qty per entry, with no period
            /// factor. A null or empty list gives 0.
            /// </summary>
            public int AdditionsTotal
            {
                get
                {
                    if (ltAdditions != null && ltAdditions.Count > 0)
                    {
                        return ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Full order line used when building or pricing an order. It holds catalog prices, the
        /// client's chosen related products and stock figures, and it validates and expands
        /// relations.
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
            /// Parses the stored int through its string form. Enum.Parse accepts any numeric
            /// string, so a number with no named member yields an unnamed value instead of
            /// throwing.
            /// </summary>
            public Core.Enums.OrderDetail.PeriodType PeriodType { get { return (Core.Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), this.EN_PeriodType.ToString()); } }
            public string PeriodTypeString { get { return this.PeriodType.ToString(); } }
            public int UnitPrice { get; set; }
            public int Cost { get; set; }
            public int Qty { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string SeatWidthAttrName { get; set; }
            /// <summary>
            /// Day count from OrderHelper using the two dates. Prices use PeriodQty, not this
            /// value.
            /// </summary>
            public int Days
            {
                get
                {
                    return Core.Helpers.OrderHelper.Days(StartDate, EndDate);
                }
            }
            /// <summary>
            /// Dates are shown as yyyy-MM-dd, and an EndDate equal to PermanentEndDate shows the
            /// literal 未定. A null date renders as an empty part, because the null-conditional
            /// yields null and string concatenation treats null as empty.
            /// </summary>
            public string RentalPeriod
            {
                get
                {
                    if (EndDate == Core.Enums.OrderDetail.PermanentEndDate)
                    {
                        return this.StartDate?.ToString("yyyy-MM-dd") + " ~ " + "未定";
                    }
                    else
                    {
                        return this.StartDate?.ToString("yyyy-MM-dd") + " ~ " + this.EndDate?.ToString("yyyy-MM-dd");
                    }
                }
            }
            public int PeriodQty
            {
                get
                {
                    return Core.Helpers.OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                }
            }
            public int ConsumableFee { get; set; }
            public int Deposit { get; set; }
            public long DeliveryAreaId { get; set; }
            public decimal DeliveryFreightage { get; set; }
            public long TakebackAreaId { get; set; }
            public decimal TakebackFreightage { get; set; }
            public decimal DeliveryFloorFee { get; set; }
            public decimal TakebackFloorFee { get; set; }
            public decimal Freightage
            {
                get
                {
                    return DeliveryFreightage + TakebackFreightage + DeliveryFloorFee + TakebackFloorFee;
                }
            }
            /// <summary>
            /// Only the two floor fees, which are a part of Freightage.
            /// </summary>
            public decimal FloorFee
            {
                get
                {
                    return DeliveryFloorFee + TakebackFloorFee;
                }
            }
            public int EN_Status { get; set; }
            public Core.Enums.OrderDetail.Status Status { get { return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), this.EN_Status.ToString()); } }
            public string StatusString { get { return this.Status.ToString(); } }
            public int SubTotal
            {
                get
                {
                    return this.UnitPrice * this.PeriodQty * this.Qty;
                }
            }
            public bool IsCodConsumableFee { get; set; }
            /// <summary>
            /// Line amount excluding Freightage. Deposit and ConsumableFee are per unit, so both
            /// are multiplied by Qty, and the consumable fee is left out when IsCodConsumableFee is
            /// true. Example: SubTotal 2000, Deposit 500, Qty 1, SuppliesTotal 200, AdditionsTotal
            /// 300 and a non-COD ConsumableFee of 50 give 3050.
            /// </summary>
            public int Total
            {
                get
                {
                    int total = this.SubTotal + (this.Deposit * this.Qty) + this.SuppliesTotal + this.AdditionsTotal;
                    if (!this.IsCodConsumableFee)
                    {
                        total += this.ConsumableFee * this.Qty;
                    }
                    return total;
                }
            }
            /// <summary>
            /// Of these four lists, only ltSupplies and ltAdditions enter the totals on this class.
            /// </summary>
            public List<Core.Models.OrderDetail.SubDetail> ltGifts { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltBundles { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltSupplies { get; set; }
            public List<Core.Models.OrderDetail.SubDetail> ltAdditions { get; set; }
            /// <summary>
            /// Client-side relation picks. Only ltRelationsSupplies and ltRelationsAdditions are
            /// read, by the two relation methods, and only their entries with BuyQty above zero are
            /// acted on.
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
                    {
                        return ltSupplies.Sum(o => o.UnitPrice * this.PeriodQty * o.Qty);
                    }
                    return 0;
                }
            }
            public int AdditionsTotal
            {
                get
                {
                    if (ltAdditions != null && ltAdditions.Count > 0)
                    {
                        return ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                    }
                    return 0;
                }
            }

            public string ProductCode { get; set; }
            public int EN_ProductType { get; set; }
            public int MonthlyCharge { get; set; } // 月租金
            public int WeeklyCharge { get; set; } // 週租金
            public int MonthlyCost { get; set; } // 月購
            public int WeeklyCost { get; set; } // 週購
            public int AvailableQty { get; set; }
            public int StoreStockQty { get; set; }
            public int EN_BuyType { get; set; }

            public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }

            /// <summary>
            /// Collects product ids tied to this line. For every RelationType value it keeps the
            /// rows of ltRelationAll whose MainProductId is this ProductId and whose type matches.
            /// For 耗材 and 加購 it takes only client picks with BuyQty above zero and requires each to
            /// appear among those rows, otherwise it logs and throws RelationErrorCart. For all
            /// other types it adds every matching catalog row. An id can repeat if the same product
            /// appears under several types.
            /// </summary>
            public List<long> GetRelationProductIds(List<Core.Models.ProductRelation.ListItem> ltRelationAll)
            {
                List<long> productIds = new List<long>();

                foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)).Cast<Core.Enums.ProductRelation.RelationType>())
                {
                    // Deferred query that is re-run against ltRelationAll each time it is
                    // enumerated below, so that list must not change during the loop.
                    var ltRelation = ltRelationAll.Where(o => o.MainProductId == this.ProductId && o.EN_RelationType == (int)enType);
                    if (enType == Core.Enums.ProductRelation.RelationType.耗材 || enType == Core.Enums.ProductRelation.RelationType.加購)
                    {
                        List<Core.Models.ProductRelation.ListItem> ltClientRelation = null;
                        if (enType == Core.Enums.ProductRelation.RelationType.耗材)
                        {
                            ltClientRelation = ltRelationsSupplies;
                        }
                        if (enType == Core.Enums.ProductRelation.RelationType.加購)
                        {
                            ltClientRelation = ltRelationsAdditions;
                        }

                        // A null client list means nothing was chosen for this type, so the type
                        // adds no ids and is not checked.
                        if (ltClientRelation != null)
                        {
                            if (ltRelation == null)
                            {
                                Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.GetRelationProductIds======ASE.RelationErrorCart, 關聯商品錯誤（無關連商品-" + enType.ToString() + "）", true);
                                throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                            }

                            foreach (var itemRelation in ltClientRelation.Where(o => o.BuyQty > 0))
                            {
                                // Each chosen product must be one the catalog links to this main
                                // product under the same type. The first that is not aborts the
                                // whole call, so no partial list is returned.
                                if (!ltRelation.Select(o => o.ProductId).Contains(itemRelation.ProductId))
                                {
                                    Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + itemRelation.ProductCode + ", " + ltRelation.Select(o => o.ProductId).Contains(itemRelation.ProductId).ToString(), true);
                                    Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.GetRelationProductIds======ASE.RelationErrorCart, 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）", true);
                                    throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }
                                productIds.Add(itemRelation.ProductId);
                            }
                        }

                    }
                    else
                    {
                        // Types other than 耗材 and 加購 are not picked by the client, so every
                        // catalog relation of that type is included.
                        if (ltRelation != null)
                        {
                            productIds.AddRange(ltRelation.Select(p => p.ProductId));
                        }
                    }
                }

                return productIds;
            }

            /// <summary>
            /// Same walk and validation as GetRelationProductIds, but it returns quantities for the
            /// cart. Client picks of 耗材 and 加購 keep their own BuyQty, while other types scale with
            /// the line as this.Qty times BundleQty, so Qty 2 with BundleQty 3 asks for 6. The
            /// line's SeatWidthAttrId is passed on only to related products whose CategoryId equals
            /// wheelchairCateId; the others get null.
            /// </summary>
            public List<Cart.ProductQtyItem> GetltRequiredQtys(List<Core.Models.ProductRelation.ListItem> ltRelationAll, long wheelchairCateId)
            {
                List<Cart.ProductQtyItem> ltReturn = new List<Cart.ProductQtyItem>();

                foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)).Cast<Core.Enums.ProductRelation.RelationType>())
                {
                    var ltRelation = ltRelationAll.Where(o => o.MainProductId == this.ProductId && o.EN_RelationType == (int)enType);
                    if (enType == Core.Enums.ProductRelation.RelationType.耗材 || enType == Core.Enums.ProductRelation.RelationType.加購)
                    {
                        List<Core.Models.ProductRelation.ListItem> ltClientRelation = null;
                        if (enType == Core.Enums.ProductRelation.RelationType.耗材)
                        {
                            ltClientRelation = ltRelationsSupplies;
                        }
                        if (enType == Core.Enums.ProductRelation.RelationType.加購)
                        {
                            ltClientRelation = ltRelationsAdditions;
                        }

                        if (ltClientRelation != null)
                        {
                            if (ltRelation == null)
                            {
                                Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.GetltRequiredQtys======ASE.RelationErrorCart, 關聯商品錯誤（無關連商品-" + enType.ToString() + "）", true);
                                throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                            }

                            foreach (var itemRelation in ltClientRelation.Where(o => o.BuyQty > 0))
                            {
                                if (!ltRelation.Select(o => o.ProductId).Contains(itemRelation.ProductId))
                                {
                                    Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + itemRelation.ProductCode + ", " + ltRelation.Select(o => o.ProductId).Contains(itemRelation.ProductId).ToString(), true);
                                    Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.GetltRequiredQtys======ASE.RelationErrorCart, 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）", true);
                                    throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }

                                // BuyQty is used as it stands and is not multiplied by this line's
                                // Qty.
                                ltReturn.Add(new Cart.ProductQtyItem
                                {
                                    ProductId = itemRelation.ProductId,
                                    SeatWidthAttrId = itemRelation.CategoryId == wheelchairCateId ? this.SeatWidthAttrId : null,
                                    Qty = itemRelation.BuyQty,
                                    ProductCode = itemRelation.ProductCode,
                                    ProductType = itemRelation.EN_ProductType
                                });
                            }
                        }

                    }
                    else
                    {
                        if (ltRelation != null)
                        {
                            // ToList materializes the items immediately, so each reads this.Qty
                            // and this.SeatWidthAttrId as they are at this moment.
                            ltReturn.AddRange(ltRelation.Select(o => new Cart.ProductQtyItem
                            {
                                ProductId = o.ProductId,
                                SeatWidthAttrId = o.CategoryId == wheelchairCateId ? this.SeatWidthAttrId : null,
                                Qty = this.Qty * o.BundleQty,
                                ProductCode = o.ProductCode,
                                ProductType = o.EN_ProductType
                            }).ToList());
                        }
                    }
                }

                return ltReturn;
            }

            /// <summary>
            /// Copies ConsumableFee and Deposit from the product, then picks the charge for
            /// EN_PeriodType: 週租 uses WeeklyCharge and 月租 uses MonthlyCharge, each rejected with
            /// PriceError when negative. UnitPrice becomes that charge and Cost the matching cost
            /// field. For any other period type, only the fee and deposit are copied, and UnitPrice
            /// and Cost keep their previous values.
            /// </summary>
            public void SetttingPrice(Core.Entities.ProductMain productObj)
            {
                this.ConsumableFee = productObj.ConsumableFee;
                this.Deposit = productObj.Deposit;

                if (this.EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.週租)
                {
                    if (productObj.WeeklyCharge < 0)
                    {
                        Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.SetttingPrice======ASE.PriceError, PriceError: " + this.ProductId.ToString() + ", " + this.ProductCode, true);
                        throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                    }
                    this.WeeklyCharge = productObj.WeeklyCharge;
                    // The product's weekly cost is copied only for 加購 lines. For other buy types
                    // WeeklyCost keeps whatever it already held, and Cost takes that value.
                    if (this.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.加購)
                    {
                        this.WeeklyCost = productObj.WeeklyCost;
                    }

                    this.UnitPrice = this.WeeklyCharge;
                    this.Cost = this.WeeklyCost;
                }
                else if (this.EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.月租)
                {
                    if (productObj.MonthlyCharge < 0)
                    {
                        Velvevio.Debug.AppendLog("======Web.Models.OrderDetail.Item.SetttingPrice======ASE.PriceError, PriceError: " + this.ProductId.ToString() + ", " + this.ProductCode, true);
                        throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                    }
                    this.MonthlyCharge = productObj.MonthlyCharge;
                    // As in the weekly branch, MonthlyCost is copied only for 加購 lines, and
                    // otherwise Cost takes the value MonthlyCost already holds.
                    if (this.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.加購)
                    {
                        this.MonthlyCost = productObj.MonthlyCost;
                    }

                    this.UnitPrice = this.MonthlyCharge;
                    this.Cost = this.MonthlyCost;
                }
            }
        }

        /// <summary>
        /// Display row for an order listing with status, renewal state, related items and stock
        /// records. It derives no money totals.
        /// </summary>
        public class ListTypeItem
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public string CoverImage { get; set; }
            public long FreightTypeId { get; set; }
            public int UnitPrice { get; set; }
            public int Qty { get; set; }
            public int EN_PeriodType { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public int EN_Status { get; set; } //ProductSpecification.Status
            /// <summary>
            /// Uses the same Enum.Parse path as on Item, so an undefined number gives an unnamed
            /// Status value rather than an exception.
            /// </summary>
            public ZendeVio.Core.Enums.OrderDetail.Status Status { get { return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), this.EN_Status.ToString()); } }
            public string StatusString { get { return this.Status.ToString(); } }
            /// <summary>
            /// Short month/day form without zero padding, so March 5 becomes 3/5. A null date
            /// becomes an empty string, and an end equal to PermanentEndDate shows 未定.
            /// </summary>
            public string RentalPeriod
            {
                get
                {
                    string SDate = this.StartDate == null ? "" : this.StartDate.Value.Month + "/" + this.StartDate.Value.Day;
                    if (this.EndDate == Core.Enums.OrderDetail.PermanentEndDate)
                    {
                        return SDate + " ~ " + "未定";
                    }
                    else
                    {
                        string EDate = this.EndDate == null ? "" : this.EndDate.Value.Month + "/" + this.EndDate.Value.Day;
                        return SDate + " ~ " + EDate;
                    }
                }
            }
            public int EN_RenewStatus { get; set; }
            public List<Order.RelationItem> ltGifts { get; set; }
            public List<Order.RelationItem> ltBundles { get; set; }
            public List<Order.RelationItem> ltSupplies { get; set; }
            /// <summary>
            /// Stock records attached to this detail. They are carried for display only and are not
            /// read by any member here.
            /// </summary>
            public List<Core.Models.OrderDetail.DetailStock> Stocks { get; set; }
        }

    }
}
