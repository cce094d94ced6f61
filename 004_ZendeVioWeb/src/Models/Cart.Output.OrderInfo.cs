/*
 * Models a shopping cart as an order. OrderInfo carries the renter's contact, delivery, payment
 * and invoice data plus a list of CartItem, and its money properties recompute on every read by
 * summing the items. Each CartItem picks a unit price from its buy type and period type,
 * multiplies it by period count and quantity, and adds deposit, consumable fee and the subtotals
 * of its selected supplies and additions. HandleFreightage turns the items into a freight request,
 * awaits IFreightService, then writes area, freight and floor fees back onto the same CartItem
 * objects, which the freight totals later read. The relation methods check selected supplies and
 * additions against a relation list for the line's product and throw RelationErrorCart on a
 * mismatch; ProductQtyItem carries the quantities they produce. SetttingPrice must run before the
 * price-based totals are read if charges, deposit and consumable fee are to match the product
 * record.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.Freight;
using static ZendeVio.Core.Models.Order;
using System.Threading.Tasks;

namespace ZendeVio.Web.Models
{
    public partial class Cart
    {
        public class Output
        {
            /// <summary>
            /// Holds no cached totals: each money property below re-sums ltCartItems when read, so
            /// adding, removing or changing an item shows at once.
            /// </summary>
            public class OrderInfo
            {
                public int EN_RentedFor { get; set; }
                public int StoreOtherFee { get; set; }
                public string TenantName { get; set; }
                public string Email { get; set; }
                public string TenantMobile { get; set; }
                public string TenantPhone { get; set; }
                public string TenantZipCode { get; set; }
                public string TenantCounty { get; set; }
                public string TenantCity { get; set; }
                public string TenantAddress { get; set; }
                public string TenantRelation { get; set; }
                public int EN_PayMethod { get; set; }
                public int EN_ShippingMethod { get; set; }
                public int EN_ShipPlace { get; set; }
                /// <summary>
                /// HandleFreightage reads ZipCode from this object and passes it to SetFloor, so it
                /// must be set before that call or a NullReferenceException follows.
                /// </summary>
                public DeliveryObj Delivery { get; set; }
                /// <summary>
                /// Every sum below treats a null or empty list as zero; HandleFreightage also
                /// treats null as empty but then leaves the request's detail list unassigned.
                /// </summary>
                public List<CartItem> ltCartItems { get; set; }
                /// <summary>
                /// Each item's Freightage already includes its two floor fees, so this total
                /// contains FloorFee. Example: delivery 500, takeback 500 and floor fees 100 and
                /// 100 on one item give 1200 here and 200 in FloorFee.
                /// </summary>
                public decimal Freightage
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.Freightage);
                        }
                        else
                        {
                            return decimal.Zero;
                        }
                    }
                }
                /// <summary>
                /// Reports the floor-fee part of Freightage on its own; it is not added a second
                /// time in Total.
                /// </summary>
                public decimal FloorFee
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.FloorFee);
                        }
                        else
                        {
                            return decimal.Zero;
                        }
                    }
                }
                /// <summary>
                /// Sums each item's rental or sale amount, without deposit, consumable fee,
                /// supplies, additions or freight; an item whose UnitPrice is -1 adds a negative
                /// amount.
                /// </summary>
                public int SubTotal
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.SubTotal);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Multiplies each item's per-unit fee by its Qty and counts every item regardless
                /// of IsCodConsumableFee, so it can exceed the consumable part that Total includes.
                /// </summary>
                public int ConsumableFee
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.ConsumableFee * o.Qty);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Per-unit deposit times Qty, summed: deposits 1000 with Qty 2 and 500 with Qty 1
                /// give 2500.
                /// </summary>
                public int Deposit
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.Deposit * o.Qty);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Adds each item's SuppliesTotal as is; unlike Deposit and ConsumableFee it is not
                /// multiplied by the item's Qty, here or in CartItem.
                /// </summary>
                public int SuppliesTotal
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.SuppliesTotal);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Same pattern as SuppliesTotal, over each item's selected additions.
                /// </summary>
                public int AdditionsTotal
                {
                    get
                    {
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            return ltCartItems.Sum(o => o.AdditionsTotal);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                public bool IsCodConsumableFee { get; set; }
                /// <summary>
                /// When true, Freightage is left out of Total; floor fees go with it, since they
                /// are part of Freightage.
                /// </summary>
                public bool IsCodFreight { get; set; }
                /// <summary>
                /// Adds each item's Total, which already reflects that item's own
                /// IsCodConsumableFee, then freight unless IsCodFreight. Example: item totals 4050
                /// and 1200 with Freightage 1200 give 6450, or 5250 when IsCodFreight is true.
                /// </summary>
                public decimal Total
                {
                    get
                    {
                        decimal total = 0;
                        if (ltCartItems != null && ltCartItems.Count > 0)
                        {
                            total += ltCartItems.Sum(o => o.Total);
                        }
                        if (!IsCodFreight)
                        {
                            total += Freightage;
                        }
                        return total;
                    }
                }
                /// <summary>
                /// Freight type id compared against the items' freight types in
                /// IsAllowShippingToStore.
                /// </summary>
                public long BedFreightTypeId { get; set; }
                /// <summary>
                /// Hands the items' freight type ids and BedFreightTypeId to OrderHelper; with a
                /// null item list the sequence passed is null.
                /// </summary>
                public bool IsAllowShippingToStore
                {
                    get
                    {
                        return OrderHelper.IsAllowShippingToStore(ltCartItems?.Select(o => o.FreightTypeId), BedFreightTypeId);
                    }
                }
                public InvoiceObj Invoice { get; set; }
                public string Remark { get; set; }
                /// <summary>
                /// Builds a freight order from the shipping method, zip code and floor data, sends
                /// one detail per cart item to the freight service with the given store and market
                /// ids (-1 when omitted), then copies the resulting area ids and fees back into the
                /// cart items. Returns whatever the service returns, which the code allows to be
                /// null.
                /// </summary>
                public async Task<Core.Models.Freight.Order> HandleFreightage(IFreightService _freightService, long storeId = (long)-1, long marketId = (long)-1)
                {
                    // Debug log lines bracket the call and record the zip code being priced.
                    Velvevio.Debug.AppendLog("======================== CartHelper.HandleFreightage ========================");
                    Velvevio.Debug.AppendLog("ZipCode: " + Delivery.ZipCode);
                    Core.Models.Freight.Order order = new Core.Models.Freight.Order()
                    {
                        EN_ShippingMethod = EN_ShippingMethod,
                        ZipCode = Delivery.ZipCode
                    };
                    // Floor information for the freight order comes from Delivery as a whole, not
                    // only from the zip code.
                    order.SetFloor(Delivery);
                    // This local shadows the property so a null list becomes empty; later checks
                    // use this.ltCartItems to tell the null case apart.
                    var ltCartItems = this.ltCartItems ?? new List<CartItem>();
                    // Pairs each cart item with the DetailItem made from it. ToList is needed: a
                    // deferred Select would build new DetailItem objects on each enumeration, and
                    // the copy-back loop would then read fresh, unpriced copies instead of the
                    // ones sent to the service.
                    var ltDetailItemsAll = ltCartItems.Select(o => new
                    {
                        o,
                        p = new Core.Models.Freight.Order.DetailItem()
                        {
                            ProductId = o.ProductId,
                            SeatWidthAttrId = o.SeatWidthAttrId,
                            ProductName = o.ProductName,
                            FreightTypeId = o.FreightTypeId,
                            DeliveryAreaId = o.DeliveryAreaId,
                            DeliveryFreightage = o.DeliveryFreightage,
                            TakebackAreaId = o.TakebackAreaId,
                            TakebackFreightage = o.TakebackFreightage,
                            StartDate = o.StartDate,
                            EndDate = o.EndDate
                        },
                    }).ToList();
                    // With a null cart list the order's ltDetailItems is left as the Freight.Order
                    // type sets it.
                    if(this.ltCartItems != null)
                        order.ltDetailItems = ltDetailItemsAll.Select(p=>p.p).ToList();
                    // The request variable is replaced by the service's result; from here order
                    // may be a different instance or null.
                    order = await _freightService.HandleOrderFreightage(order, storeId, marketId);
                    // Copy-back happens only for a real item list and a non-null result with a
                    // detail list; otherwise cart items keep their previous freight values.
                    if (this.ltCartItems != null && order != null && order.ltDetailItems != null)
                    {
                        // Reads from the DetailItem instances this method created (arr.p), not
                        // from the returned order's list, so only values written on those same
                        // instances reach the cart items.
                        foreach (var arr in ltDetailItemsAll)
                        {
                            arr.o.DeliveryAreaId = arr.p.DeliveryAreaId;
                            arr.o.DeliveryFreightage = arr.p.DeliveryFreightage;
                            arr.o.TakebackAreaId = arr.p.TakebackAreaId;
                            arr.o.TakebackFreightage = arr.p.TakebackFreightage;
                            // Floor fees are not sent in the request but are taken back here along
                            // with the freight fields.
                            arr.o.DeliveryFloorFee = arr.p.DeliveryFloorFee;
                            arr.o.TakebackFloorFee = arr.p.TakebackFloorFee;
                        }
                    }
                    Velvevio.Debug.AppendLog("===========================================================================");
                    // The trailing log line closes the block opened at the start.
                    return order;
                }
            }
            /// <summary>
            /// One cart line: a main product or a related item with its buy type, rental period,
            /// prices, costs, selected supplies and additions, freight results and stock figures.
            /// </summary>
            public class CartItem
            {
                /// <summary>
                /// Get/Set Id
                /// </summary>
                public long CartId { get; set; }
                /// <summary>
                /// Get/Set ParentId
                /// </summary>
                public long ParentCartId { get; set; }
                /// <summary>
                /// Get/Set EN_BuyType
                /// </summary>
                public int EN_BuyType { get; set; }
                /// <summary>
                /// Get/Set CategoryId
                /// </summary>
                public long CategoryId { get; set; }
                /// <summary>
                /// Get/Set ProductId
                /// </summary>
                public long ProductId { get; set; }
                /// <summary>
                /// Get/Set Qty
                /// </summary>
                public int Qty { get; set; }
                /// <summary>
                /// Get/Set EN_PeriodType
                /// </summary>
                public int EN_PeriodType { get; set; }

                /// <summary>
                /// Enum.Parse accepts the number as text, so a value with no named member parses to
                /// that raw number instead of throwing.
                /// </summary>
                public Core.Enums.OrderDetail.PeriodType PeriodType
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.PeriodType)(Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), EN_PeriodType.ToString()));
                    }
                }

                /// <summary>
                /// Name of the period type, or the bare number for a value with no named member.
                /// </summary>
                public string PeriodTypeString
                {
                    get
                    {
                        return PeriodType.ToString();
                    }
                }

                /// <summary>
                /// Get/Set StartDate
                /// </summary>
                public DateTime? StartDate { get; set; }
                /// <summary>
                /// Get/Set EndDate
                /// </summary>
                public DateTime? EndDate { get; set; }
                /// <summary>
                /// Get/Set SeatWidthAttrId
                /// </summary>
                public long? SeatWidthAttrId { get; set; }
                /// <summary>
                /// Get/Set ltGifts
                /// </summary>
                public List<Core.Models.ProductRelation.ListItem> ltGifts { get; set; }
                /// <summary>
                /// Get/Set ltSupplies
                /// </summary>
                public List<Core.Models.ProductRelation.ListItem> ltSupplies { get; set; }
                /// <summary>
                /// Get/Set ltAdditions
                /// </summary>
                public List<Core.Models.ProductRelation.ListItem> ltAdditions { get; set; }
                /// <summary>
                /// Get/Set ltBundles
                /// </summary>
                public List<Core.Models.ProductRelation.ListItem> ltBundles { get; set; }
                /// <summary>
                /// Get/Set ltSeatWidthAttrs
                /// </summary>
                public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }
                /// <summary>
                /// Get/Set Type
                /// </summary>
                public int EN_ProductType { get; set; }
                /// <summary>
                /// Get/Set Name
                /// </summary>
                public string ProductName { get; set; }
                /// <summary>
                /// Get/Set ProductCode
                /// </summary>
                public string ProductCode { get; set; }
                /// <summary>
                /// Get/Set FreightTypeId
                /// </summary>
                public long FreightTypeId { get; set; }
                /// <summary>
                /// Get/Set SalePrice
                /// </summary>
                public int SalePrice { get; set; }
                /// <summary>
                /// Get/Set MonthlyCharge
                /// </summary>
                public int MonthlyCharge { get; set; }
                /// <summary>
                /// Get/Set WeeklyCharge
                /// </summary>
                public int WeeklyCharge { get; set; }
                /// <summary>
                /// Get/Set SalePriceCost
                /// </summary>
                public int SalePriceCost { get; set; }
                /// <summary>
                /// Get/Set MonthlyCost
                /// </summary>
                public int MonthlyCost { get; set; }
                /// <summary>
                /// Get/Set WeeklyCost
                /// </summary>
                public int WeeklyCost { get; set; }
                /// <summary>
                /// Get/Set EN_RequiredAddition
                /// </summary>
                public int EN_RequiredAddition { get; set; }
                /// <summary>
                /// Get/Set Deposit
                /// </summary>
                public int Deposit { get; set; }
                /// <summary>
                /// Get/Set ConsumableFee
                /// </summary>
                public int ConsumableFee { get; set; }
                /// <summary>
                /// Get/Set CoverImage
                /// </summary>
                public string CoverImage { get; set; }
                public bool IsElectricBed { get; set; }
                /// <summary>
                /// Per-period price chosen by buy type: weekly or monthly charge for rented lines,
                /// SalePrice for 加購, and 0 for bundle parts and gifted consumables.
                /// </summary>
                public int UnitPrice
                {
                    get
                    {
                        // EN_BuyType is parsed the same way as PeriodType, so a number with no
                        // named member falls through to the default case.
                        switch ((Core.Enums.OrderDetail.BuyType)(Enum.Parse(typeof(Core.Enums.OrderDetail.BuyType), EN_BuyType.ToString())))
                        {
                            case Core.Enums.OrderDetail.BuyType.租借_主產品:
                            case Core.Enums.OrderDetail.BuyType.加租_配件耗材:
                                if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.週租)
                                    return WeeklyCharge;
                                else if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.月租)
                                    return MonthlyCharge;
                                // A rented line whose period is neither 週租 nor 月租 gets -1, which
                                // then carries into SubTotal and Total as a negative amount.
                                return -1;
                            case Core.Enums.OrderDetail.BuyType.加購:
                                return SalePrice;
                            // 租借_組合品 and 贈送_耗材 lines carry no charge of their own.
                            case Core.Enums.OrderDetail.BuyType.租借_組合品:
                            case Core.Enums.OrderDetail.BuyType.贈送_耗材:
                                return 0;
                            default:
                                return -1;
                        }
                    }
                }
                /// <summary>
                /// Only a 租借_主產品 line with a weekly or monthly period has a cost; every other
                /// combination gives 0.
                /// </summary>
                public int Cost
                {
                    get
                    {
                        if (EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品)
                        {
                            if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.週租)
                                return WeeklyCost;
                            else if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.月租)
                                return MonthlyCost;
                        }
                        return 0;
                    }
                }
                /// <summary>
                /// Day count from the two nullable dates, worked out by OrderHelper.
                /// </summary>
                public int Days
                {
                    get
                    {
                        return OrderHelper.Days(StartDate, EndDate);
                    }
                }
                /// <summary>
                /// Number of charged periods for EN_PeriodType from StartDate to EndDate, worked
                /// out by OrderHelper; it multiplies UnitPrice in SubTotal.
                /// </summary>
                public int PeriodQty
                {
                    get
                    {
                        return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                    }
                }
                /// <summary>
                /// These six area and fee fields are filled by HandleFreightage's copy-back and
                /// read by Freightage and FloorFee.
                /// </summary>
                public long DeliveryAreaId { get; set; }
                public decimal DeliveryFreightage { get; set; }
                public long TakebackAreaId { get; set; }
                public decimal TakebackFreightage { get; set; }
                public decimal DeliveryFloorFee { get; set; }
                public decimal TakebackFloorFee { get; set; }
                /// <summary>
                /// Full freight for the line, floor fees included.
                /// </summary>
                public decimal Freightage
                {
                    get
                    {
                        return DeliveryFreightage + TakebackFreightage + DeliveryFloorFee + TakebackFloorFee;
                    }
                }
                public decimal FloorFee
                {
                    get
                    {
                        return DeliveryFloorFee + TakebackFloorFee;
                    }
                }
                /// <summary>
                /// Example: WeeklyCharge 300 on a weekly rental, PeriodQty 3 and Qty 2 give 300 × 3
                /// × 2 = 1800, all in integer math.
                /// </summary>
                public int SubTotal
                {
                    get
                    {
                        return (UnitPrice * PeriodQty) * Qty;
                    }
                }
                /// <summary>
                /// Total units across selected supplies; null or empty gives 0.
                /// </summary>
                public int SuppliesBuyQty
                {
                    get
                    {
                        if (ltSupplies != null && ltSupplies.Count > 0)
                        {
                            return ltSupplies.Sum(o => o.BuyQty);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Sums the SubTotal each supply row already carries; the row's BuyQty is not
                /// applied again here.
                /// </summary>
                public int SuppliesTotal
                {
                    get
                    {
                        if (ltSupplies != null && ltSupplies.Count > 0)
                        {
                            return ltSupplies.Sum(o => o.SubTotal);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// Total units across selected additions; null or empty gives 0.
                /// </summary>
                public int AdditionsBuyQty
                {
                    get
                    {
                        if (ltAdditions != null && ltAdditions.Count > 0)
                        {
                            return ltAdditions.Sum(o => o.BuyQty);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                public int AdditionsTotal
                {
                    get
                    {
                        if (ltAdditions != null && ltAdditions.Count > 0)
                        {
                            return ltAdditions.Sum(o => o.SubTotal);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                /// <summary>
                /// When true, the consumable fee is left out of this line's Total.
                /// </summary>
                public bool IsCodConsumableFee { get; set; }
                public bool IsAddedAirMattress { get; set; }
                /// <summary>
                /// Example: SubTotal 1800, Deposit 1000 with Qty 2, supplies 150, no additions,
                /// ConsumableFee 50: 1800 + 2000 + 150 + 0 = 3950, plus 100 when IsCodConsumableFee
                /// is false, giving 4050. Freight is added only at order level.
                /// </summary>
                public int Total
                {
                    get
                    {
                        int total = SubTotal
                            + (Deposit * Qty)
                            + SuppliesTotal
                            + AdditionsTotal;
                        if (!IsCodConsumableFee)
                        {
                            total += ConsumableFee * Qty;
                        }
                        return total;
                    }
                }

                public int AvailableQty { get; set; }
                public int StoreStockQty { get; set; }
                public int PureAvailableQty { get; set; }
                public int PureStoreStockQty { get; set; }
                public List<Core.Models.Stock.ListItem> Stocks { get; set; }
                /// <summary>
                /// Collects product ids tied to this line. For each relation type in enum value
                /// order, the relations whose MainProductId is this ProductId are taken; for 耗材 and
                /// 加購 only selected ids with BuyQty above zero are added, each checked against
                /// those relations, and for other types every related id is added. ltRelationsAll
                /// must not be null, and the result can hold duplicates.
                /// </summary>
                public List<long> GetRelationProductIds(List<Core.Models.ProductRelation.ListItem> ltRelationsAll)
                {
                    List<long> ltBundledProductIds = new List<long>();
                    // 找關聯商品
                    foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)))
                    {
                        // A deferred query: it is re-run against ltRelationsAll each time it is
                        // enumerated, including on every Contains check below.
                        var ltRelations = ltRelationsAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType);
                        if (enType == Core.Enums.ProductRelation.RelationType.耗材 || enType == Core.Enums.ProductRelation.RelationType.加購)
                        {
                            List<Core.Models.ProductRelation.ListItem> ltSelectedItems = null;
                            if (enType == Core.Enums.ProductRelation.RelationType.耗材)
                            {
                                ltSelectedItems = this.ltSupplies;
                            }
                            if (enType == Core.Enums.ProductRelation.RelationType.加購)
                            {
                                ltSelectedItems = this.ltAdditions;
                            }
                            // No selection list for this type means nothing is added or checked
                            // for it.
                            if (ltSelectedItems != null)
                            {
                                if (ltRelations == null)
                                {
                                    string logTitle = "======Web.Models.Cart.Output.CartItem.GetRelationProductIds======";
                                    Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart) + ", 關聯商品錯誤（無關連商品-" + enType.ToString() + "）");
                                    throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }
                                // Rows with zero or negative BuyQty are skipped, so they are
                                // neither validated nor returned.
                                foreach (var arr in ltSelectedItems.Where(o => o.BuyQty > 0))
                                {
                                    // A selected product that is not a relation of this main
                                    // product aborts the whole call with RelationErrorCart after
                                    // its code is logged.
                                    if (!ltRelations.Select(o => o.ProductId).Contains(arr.ProductId))
                                    {
                                        Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + arr.ProductCode + ", " + (ltRelations.Select(o => o.ProductId).Contains(arr.ProductId)).ToString());
                                        string logTitle = "======Web.Models.Cart.Output.CartItem.GetRelationProductIds======";
                                        Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart) + ", 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）");
                                        throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    ltBundledProductIds.Add(arr.ProductId);
                                }
                            }
                        }
                        else
                        {
                            if (ltRelations != null)
                            {
                                // For types other than 耗材 and 加購 every relation of this product
                                // counts, chosen or not.
                                ltBundledProductIds.AddRange(ltRelations.Select(p => p.ProductId));
                            }
                        }
                    }
                    return ltBundledProductIds;
                }
                /// <summary>
                /// Same walk and same validation as GetRelationProductIds, but returns quantity
                /// rows. SeatWidthAttrId is copied from this line only onto related products whose
                /// CategoryId equals wheelchairCateId; all others get null.
                /// </summary>
                public List<ProductQtyItem> GetltRequiredQtys(List<Core.Models.ProductRelation.ListItem> ltRelationsAll, long wheelchairCateId)
                {
                    List<ProductQtyItem> ltRequiredQtys = new List<ProductQtyItem>();
                    // 找關聯商品
                    foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)))
                    {
                        var ltRelations = ltRelationsAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType);
                        // 需求組裝
                        if (enType == Core.Enums.ProductRelation.RelationType.耗材 || enType == Core.Enums.ProductRelation.RelationType.加購)
                        {
                            List<Core.Models.ProductRelation.ListItem> ltSelectedItems = null;
                            if (enType == Core.Enums.ProductRelation.RelationType.耗材)
                            {
                                ltSelectedItems = this.ltSupplies;
                            }
                            if (enType == Core.Enums.ProductRelation.RelationType.加購)
                            {
                                ltSelectedItems = this.ltAdditions;
                            }
                            if (ltSelectedItems != null)
                            {
                                if (ltRelations == null)
                                {
                                    string logTitle = "======Web.Models.Cart.Output.CartItem.GetltRequiredQtys======";
                                    Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart) + ", 關聯商品錯誤（無關連商品-" + enType.ToString() + "）");
                                    throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }
                                foreach (var arr in ltSelectedItems.Where(o => o.BuyQty > 0))
                                {
                                    if (!ltRelations.Select(o => o.ProductId).Contains(arr.ProductId))
                                    {
                                        Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + arr.ProductCode + ", " + (ltRelations.Select(o => o.ProductId).Contains(arr.ProductId)).ToString());
                                        string logTitle = "======Web.Models.Cart.Output.CartItem.GetltRequiredQtys======";
                                        Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart) + ", 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）");
                                        throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    // Selected supplies and additions use their own BuyQty, not
                                    // scaled by this line's Qty: BuyQty 4 stays 4 even when Qty is
                                    // 2.
                                    ltRequiredQtys.Add(new ProductQtyItem()
                                    {
                                        ProductId = arr.ProductId,
                                        SeatWidthAttrId = arr.CategoryId == wheelchairCateId ? SeatWidthAttrId : (long?)null,
                                        Qty = arr.BuyQty,
                                        ProductCode = arr.ProductCode,
                                        ProductType = arr.EN_ProductType
                                    });
                                }
                            }
                        }
                        else
                        {
                            if (ltRelations != null)
                            {
                                // Fixed relations scale with the line: Qty 2 and BundleQty 3
                                // require 6 units.
                                ltRequiredQtys.AddRange(ltRelations.ToList().Select(o => new ProductQtyItem()
                                {
                                    ProductId = o.ProductId,
                                    SeatWidthAttrId = o.CategoryId == wheelchairCateId ? SeatWidthAttrId : (long?)null,
                                    Qty = Qty * o.BundleQty,
                                    ProductCode = o.ProductCode,
                                    ProductType = o.EN_ProductType
                                }).ToList());
                            }
                        }
                    }
                    // Rows appear in relation-type order, and the same ProductId can appear more
                    // than once.
                    return ltRequiredQtys;
                }
                /// <summary>
                /// Copies prices from the product record for this line's period type. ConsumableFee
                /// and Deposit are always taken; the weekly or monthly charge is taken only for
                /// that period, and its cost only for 租借_主產品. Any other period type leaves charges
                /// and costs unchanged.
                /// </summary>
                public void SetttingPrice(Core.Entities.ProductMain productObj)
                {
                    // These two are overwritten before the price check, so they keep the new
                    // values even when PriceError is thrown below.
                    ConsumableFee = productObj.ConsumableFee;
                    Deposit = productObj.Deposit;
                    if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.週租)
                    {
                        // A negative charge on the product record is refused with PriceError,
                        // logged with ProductId and ProductCode.
                        if (productObj.WeeklyCharge < 0)
                        {
                            string logTitle = "======Web.Models.Cart.Output.CartItem.SetttingPrice======";
                            Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.PriceError) + ", PriceError: " + ProductId.ToString() + ", " + ProductCode);
                            throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                        }
                        WeeklyCharge = productObj.WeeklyCharge;
                        // Cost is copied only for the main rented product, matching what the Cost
                        // property reads.
                        if (EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品)
                        {
                            WeeklyCost = productObj.WeeklyCost;
                        }
                    }
                    else if (EN_PeriodType == (int)Core.Enums.OrderDetail.PeriodType.月租)
                    {
                        // Same negative-charge rule for the monthly price.
                        if (productObj.MonthlyCharge < 0)
                        {
                            string logTitle = "======Web.Models.Cart.Output.CartItem.SetttingPrice======";
                            Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.PriceError) + ", PriceError: " + ProductId.ToString() + ", " + ProductCode);
                            throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.PriceError);
                        }
                        MonthlyCharge = productObj.MonthlyCharge;
                        if (EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.租借_主產品)
                        {
                            MonthlyCost = productObj.MonthlyCost;
                        }
                    }
                }
                /// <summary>
                /// Records an available quantity for this line's product into the caller's
                /// dictionary, then passes this product's relations, type by type, to
                /// SetRelationStockQty on a StockUtil object sharing that dictionary.
                /// dcAvailableQtys must be non-null; a null ltRelationAll skips the relation part.
                /// </summary>
                public void SetdcAvailableQtys(Core.Entities.ProductMain productObj, Dictionary<long, int> dcAvailableQtys, List<Core.Models.ProductRelation.ListItem> ltRelationAll, List<Stock> ltAvailableStockAll, List<Core.Entities.OrderDetail> ltReservedDetailAll)
                {
                    var ltMustRelation = new List<Core.Models.ProductRelation.ListItem>();
                    if (ltRelationAll != null)
                    {
                        // Every 組合品 relation in the list is kept, whatever its MainProductId,
                        // ordered by Sort and then ProductId.
                        ltMustRelation = ltRelationAll.Where(o => o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.組合品)
                                .OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList();
                    }
                    Core.Helpers.ProductHelper.StockUtil.Item stockObj = new Core.Helpers.ProductHelper.StockUtil.Item()
                    {
                        MainProductId = ProductId,
                        ProductType = productObj.EN_ProductType,
                        ltRelationAll = ltMustRelation,
                        ltStockAll = ltAvailableStockAll,
                        ltReservedDetailAll = ltReservedDetailAll
                    };
                    // Read from the StockUtil item built from the product type, the bundle
                    // relations above, the stock list and the reserved order details.
                    int availableQty = stockObj.AvailableQty;
                    // Keeps the larger value per product: existing 3 with new 5 becomes 5,
                    // existing 5 with new 3 stays 5.
                    if (dcAvailableQtys.Keys.Contains(ProductId))
                    {
                        if (dcAvailableQtys[ProductId] < availableQty)
                        {
                            dcAvailableQtys[ProductId] = availableQty;
                        }
                    }
                    else
                    {
                        dcAvailableQtys.Add(ProductId, availableQty);
                    }
                    // 本體關聯商品
                    if (ltRelationAll != null)
                    {
                        // Holds the caller's own dictionary object, not a copy, together with the
                        // stock and reservation lists.
                        var relationObj = new Core.Helpers.ProductHelper.StockUtil.RelationItem()
                        {
                            dcAvailableQtys = dcAvailableQtys,
                            ltStockAll = ltAvailableStockAll,
                            ltReservedDetailAll = ltReservedDetailAll
                        };
                        foreach (Core.Enums.ProductRelation.RelationType enType in Enum.GetValues(typeof(Core.Enums.ProductRelation.RelationType)))
                        {
                            // ToList makes this an ordered list evaluated once, so it is never
                            // null.
                            var ltRelations = ltRelationAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType)
                                .OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList();
                            if (enType == Core.Enums.ProductRelation.RelationType.耗材 || enType == Core.Enums.ProductRelation.RelationType.加購)
                            {
                                List<Core.Models.ProductRelation.ListItem> ltSelectedItems = null;
                                if (enType == Core.Enums.ProductRelation.RelationType.耗材)
                                {
                                    ltSelectedItems = this.ltSupplies;
                                }
                                if (enType == Core.Enums.ProductRelation.RelationType.加購)
                                {
                                    ltSelectedItems = this.ltAdditions;
                                }
                                // For 耗材 and 加購, stock for the relations is set only when a
                                // selection list exists; with no selection this type is skipped.
                                if (ltSelectedItems != null && ltRelations != null)
                                {
                                    relationObj.SetRelationStockQty(ltRelations);
                                    // Unlike the other relation methods, every selected row is
                                    // checked here, including those with zero BuyQty, and the
                                    // check runs after SetRelationStockQty.
                                    foreach (var arr in ltSelectedItems)
                                    {
                                        var relationItem = ltRelations.FirstOrDefault(o => o.ProductId == arr.ProductId);
                                        if (relationItem == null)
                                        {
                                            string logTitle = "======Web.Models.Cart.Output.CartItem.SetdcAvailableQtys======";
                                            Velvevio.Debug.AppendLog(logTitle + "ASE." + nameof(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart) + ", 關聯商品錯誤（無關連商品-" + enType.ToString() + "）, " + arr.ProductId.ToString() + ", " + arr.ProductCode);
                                            throw new Core.Middlewares.CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (ltRelations != null)
                                {
                                    // Other relation types always get their stock set, even when
                                    // the list is empty.
                                    relationObj.SetRelationStockQty(ltRelations);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// One required product and quantity, as produced by GetltRequiredQtys.
        /// </summary>
        public class ProductQtyItem
        {
            public long ProductId { get; set; }
            /// <summary>
            /// Set only for products in the wheelchair category passed to GetltRequiredQtys.
            /// </summary>
            public long? SeatWidthAttrId { get; set; }
            public int Qty { get; set; }
            public string ProductCode { get; set; }
            public long ProductType { get; set; }
            /// <summary>
            /// Parses the numeric ProductType through its text, so a number with no named member
            /// yields that raw value rather than an error.
            /// </summary>
            public Core.Enums.Product.ProductType enProductType
            {
                get
                {
                    return (Core.Enums.Product.ProductType)Enum.Parse(typeof(Core.Enums.Product.ProductType), ProductType.ToString());
                }
            }
        }
    }
}
