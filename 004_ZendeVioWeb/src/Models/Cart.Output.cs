/*
 * Read-side cart model that turns cart rows into priced lines and order totals. CartItem derives
 * unit price, cost, subtotal and total from its buy type, period type, dates and quantity, and
 * OrderInfo sums those per-item figures and adds freight. HandleFreightage sends the items to the
 * freight service and copies the returned areas and charges back onto each item, so totals read
 * afterwards include them. The other CartItem methods check chosen supplies and additions against
 * the product's relation list, expand related products into required quantities, copy prices from
 * the product record, and record available stock in a dictionary passed in by the caller.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Enums.ProductRelation;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Freight;
using ZendeVio.Core.Models.ProductRelation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Order = ZendeVio.Core.Models.Freight.Order;
using RelationListItem = ZendeVio.Core.Models.ProductRelation.ListItem;
using StockListItem = ZendeVio.Core.Models.Stock.ListItem;

namespace ZendeVio.Web.Models {
    public partial class Cart {
        public class Output {
            public Output() {
            }

            /// <summary>
            /// Order header plus its cart lines. Every aggregate below is computed on each read
            /// from ltCartItems and yields 0 when the list is null or empty.
            /// </summary>
            public class OrderInfo {
                public int EN_RentedFor { get; set; } //租借給
                public int StoreOtherFee { get; set; } //門市訂單其他費用(若計算租期租金<最低出租金額，差額記錄在此欄位上)
                public string TenantName { get; set; } //租借人姓名
                public string Email { get; set; }
                public string TenantMobile { get; set; } //租借人電話
                public string TenantPhone { get; set; }
                public string TenantZipCode { get; set; }
                public string TenantCounty { get; set; }
                public string TenantCity { get; set; }
                public string TenantAddress { get; set; }
                public string TenantRelation { get; set; } //租借人關係
                public int EN_PayMethod { get; set; } //付款方式
                public int EN_ShippingMethod { get; set; }
                public Core.Models.Order.DeliveryObj Delivery { get; set; }
                public List<CartItem> ltCartItems { get; set; } = null;
                public decimal Freightage { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.Freightage); } return 0; } }
                public int SubTotal { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.SubTotal); } return 0; } }
                /// <summary>
                /// Fee and deposit are stored per unit, so they are multiplied by quantity here,
                /// while SubTotal, SuppliesTotal and AdditionsTotal already include it.
                /// </summary>
                public int ConsumableFee { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.ConsumableFee * o.Qty); } return 0; } }
                public int Deposit { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.Deposit * o.Qty); } return 0; } }
                public int SuppliesTotal { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.SuppliesTotal); } return 0; } }
                public int AdditionsTotal { get { if (ltCartItems != null && ltCartItems.Count > 0) { return ltCartItems.Sum(o => o.AdditionsTotal); } return 0; } }

                /// <summary>
                /// Not read by Total; whether the consumable fee is added is decided per line by
                /// CartItem.IsCodConsumableFee.
                /// </summary>
                public bool IsCodConsumableFee { get; set; }
                public bool IsCodFreight { get; set; }
                /// <summary>
                /// Sum of line totals plus freight, with freight left out when IsCodFreight is set.
                /// Example: lines totalling 1900 with freight 150 give 2050, or 1900 when freight
                /// is paid on delivery.
                /// </summary>
                public decimal Total {
                    get {
                        decimal _Total = 0;
                        if (ltCartItems != null && ltCartItems.Count > 0) {
                            _Total += ltCartItems.Sum(o => o.Total);
                        }
                        if (!IsCodFreight) {
                            _Total += Freightage;
                        }
                        return _Total;
                    }
                }

                /// <summary>
                /// Freight type that marks bed items. At its default of 0, any line whose
                /// FreightTypeId is 0 would block shipping to a store.
                /// </summary>
                public long BedFreightTypeId { get; set; }
                /// <summary>
                /// False as soon as one line uses the bed freight type; true for an empty or null
                /// cart.
                /// </summary>
                public bool IsAllowShippingToStore {
                    get {
                        bool result = true;
                        if (ltCartItems != null && ltCartItems.Count > 0) {
                            if (ltCartItems.Where(o => o.FreightTypeId == BedFreightTypeId).Count() > 0) {
                                result = false;
                            }
                        }
                        return result;
                    }
                }
                public Core.Models.Order.InvoiceObj Invoice { get; set; }

                public string Remark { get; set; }

                /// <summary>
                /// Delivery must be set, as its zip code is read first. storeId and marketId
                /// default to -1 and go to the freight service unchanged. The returned order
                /// replaces the one built here, and its shipping method, not this OrderInfo's,
                /// decides whether the store id is cleared.
                /// </summary>
                public async Task<Order> HandleFreightage(IFreightService _freightService, long storeId = -1, long marketId = -1) {
                    Velvevio.Debug.AppendLog("======================== CartHelper.HandleFreightage ========================", true);
                    Velvevio.Debug.AppendLog("ZipCode: " + Delivery.ZipCode, true);
                    Order rsObj = new Order() {
                        EN_ShippingMethod = EN_ShippingMethod,
                        ZipCode = Delivery.ZipCode
                    };
                    if (ltCartItems != null) {
                        // Each cart line becomes one detail item carrying its current area ids,
                        // charges and rental dates.
                        rsObj.ltDetailItems = ltCartItems.Select(o => new Order.DetailItem() {
                            ProductId = o.ProductId,
                            ProductName = o.ProductName,
                            FreightTypeId = o.FreightTypeId,
                            DeliveryAreaId = o.DeliveryAreaId,
                            DeliveryFreightage = o.DeliveryFreightage,
                            TakebackAreaId = o.TakebackAreaId,
                            TakebackFreightage = o.TakebackFreightage,
                            StartDate = o.StartDate,
                            EndDate = o.EndDate
                        }).ToList();
                    }

                    rsObj = await _freightService.HandleOrderFreightage(rsObj, storeId, marketId);

                    // Any shipping method other than shipping to a shop clears any store id chosen on the delivery.
                    if (rsObj.EN_ShippingMethod != (int)ShippingMethod.ShippingToShop) {
                        Delivery.StoreId = -1;
                    }

                    // Results are matched back by ProductId, taking the first detail with that id,
                    // so two lines of the same product both receive that detail's values. Lines
                    // with no match keep their earlier freight values. Freightage and Total read
                    // these fields, so they reflect the service result only after this loop.
                    if (ltCartItems != null && rsObj != null && rsObj.ltDetailItems != null) {
                        foreach (var cartItem in ltCartItems) {
                            Order.DetailItem orderDetailItem = rsObj.ltDetailItems.FirstOrDefault(o => o.ProductId == cartItem.ProductId);
                            if (orderDetailItem != null) {
                                cartItem.DeliveryAreaId = orderDetailItem.DeliveryAreaId;
                                cartItem.DeliveryFreightage = orderDetailItem.DeliveryFreightage;
                                cartItem.TakebackAreaId = orderDetailItem.TakebackAreaId;
                                cartItem.TakebackFreightage = orderDetailItem.TakebackFreightage;
                            }
                        }
                    }

                    Velvevio.Debug.AppendLog("===========================================================================", true);

                    return rsObj;
                }
            }

            /// <summary>
            /// One cart line. Charges and costs are stored per period type, and UnitPrice, Cost,
            /// SubTotal and Total pick among them on each read. SetttingPrice fills the stored
            /// charge for the line's period type from the product record.
            /// </summary>
            public class CartItem {
                public long CartId { get; set; }
                public long ParentCartId { get; set; }
                public int EN_BuyType { get; set; }
                public long CategoryId { get; set; }
                public long ProductId { get; set; }
                public int Qty { get; set; }
                public int EN_PeriodType { get; set; }
                /// <summary>
                /// Enum.Parse on the number's string form returns an enum value even for numbers
                /// the enum does not define, so unknown values do not throw here.
                /// </summary>
                public PeriodType PeriodType { get { return (PeriodType)Enum.Parse(typeof(PeriodType), EN_PeriodType.ToString()); } }
                public string PeriodTypeString { get { return PeriodType.ToString(); } }
                public DateTime? StartDate { get; set; } = null;
                public DateTime? EndDate { get; set; } = null;
                public long? SeatWidthAttrId { get; set; } = null; //座寬Id
                /// <summary>
                /// These lists use the product-relation item type, which lets the relation checks
                /// below treat ltSupplies and ltAdditions directly as relation lists.
                /// </summary>
                public List<ListItem> ltGifts { get; set; } = null; //贈送
                public List<ListItem> ltSupplies { get; set; } = null; //耗材
                public List<ListItem> ltAdditions { get; set; } = null; //配件
                public List<ListItem> ltBundles { get; set; } = null; //組合商品
                public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; } = null; //輪椅尺寸
                public int EN_ProductType { get; set; }
                public string ProductName { get; set; }
                public string ProductCode { get; set; }
                public long FreightTypeId { get; set; }
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }
                public int SalePriceCost { get; set; }
                public int MonthlyCost { get; set; }
                public int WeeklyCost { get; set; }
                public int EN_RequiredAddition { get; set; }
                public int Deposit { get; set; }
                public int ConsumableFee { get; set; }
                public string CoverImage { get; set; }
                public bool IsElectricBed { get; set; } //是否為電動床
                /// <summary>
                /// Gives the charge per period for rentals, the sale price for a sale, and 0 for
                /// exchange or recovery. A rental whose period type is neither weekly nor monthly,
                /// or a buy type outside these cases, falls through to -1, and that value carries
                /// into SubTotal.
                /// </summary>
                public int UnitPrice {
                    get {
                        switch ((BuyType)Enum.Parse(typeof(BuyType), EN_BuyType.ToString())) {
                            case BuyType.Rent:
                            case BuyType.SaveRent:
                                if ((PeriodType)EN_PeriodType == PeriodType.Weekly) {
                                    return WeeklyCharge;
                                } else if ((PeriodType)EN_PeriodType == PeriodType.Monthly) {
                                    return MonthlyCharge;
                                }
                                break;
                            case BuyType.Sale:
                                return SalePrice;
                            case BuyType.Exchange:
                            case BuyType.Recovery:
                                return 0;
                        }
                        return -1;
                    }
                }
                /// <summary>
                /// A cost is returned only for plain Rent, not SaveRent, and only for weekly or
                /// monthly periods; every other case gives 0. SetttingPrice likewise copies costs
                /// only for Rent.
                /// </summary>
                public int Cost {
                    get {
                        if ((BuyType)EN_BuyType == BuyType.Rent) {
                            if ((PeriodType)EN_PeriodType == PeriodType.Weekly) {
                                return WeeklyCost;
                            } else if ((PeriodType)EN_PeriodType == PeriodType.Monthly) {
                                return MonthlyCost;
                            }
                        }
                        return 0;
                    }
                }
                /// <summary>
                /// Both delegate to OrderHelper, passing StartDate and EndDate as they are,
                /// including null.
                /// </summary>
                public int Days { get { return OrderHelper.Days(StartDate, EndDate); } }
                public int PeriodQty { get { return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); } }
                public long DeliveryAreaId { get; set; }
                public decimal DeliveryFreightage { get; set; }
                public long TakebackAreaId { get; set; }
                public decimal TakebackFreightage { get; set; }
                /// <summary>
                /// Delivery plus takeback charge. HandleFreightage fills both from the freight
                /// service's result.
                /// </summary>
                public decimal Freightage { get { return DeliveryFreightage + TakebackFreightage; } }
                /// <summary>
                /// Example: a monthly charge of 300 over a PeriodQty of 2 with a quantity of 1
                /// gives 600.
                /// </summary>
                public int SubTotal { get { return UnitPrice * PeriodQty * Qty; } }
                public int SuppliesBuyQty { get { if (ltSupplies != null && ltSupplies.Count > 0) { return ltSupplies.Sum(o => o.BuyQty); } return 0; } }
                public int SuppliesTotal { get { if (ltSupplies != null && ltSupplies.Count > 0) { return ltSupplies.Sum(o => o.SubTotal); } return 0; } }
                public int AdditionsBuyQty { get { if (ltAdditions != null && ltAdditions.Count > 0) { return ltAdditions.Sum(o => o.BuyQty); } return 0; } }
                public int AdditionsTotal { get { if (ltAdditions != null && ltAdditions.Count > 0) { return ltAdditions.Sum(o => o.SubTotal); } return 0; } }
                public bool IsCodConsumableFee { get; set; }

                public bool IsAddedAirMattress { get; set; } = false; //是否已加購氣墊床
                /// <summary>
                /// SubTotal plus deposit per unit, supplies and additions, plus the consumable fee
                /// per unit unless it is collected on delivery. Continuing the example: 600 +
                /// deposit 1000 + supplies 200 = 1800, and a consumable fee of 100 makes 1900 when
                /// IsCodConsumableFee is false.
                /// </summary>
                public int Total {
                    get {
                        int _Total = SubTotal + Deposit * Qty + SuppliesTotal + AdditionsTotal;
                        if (!IsCodConsumableFee) {
                            _Total += ConsumableFee * Qty;
                        }
                        return _Total;
                    }
                }
                public int AvailableQty { get; set; }
                public int StoreStockQty { get; set; }
                public int EN_ShipPlace { get; set; }
                public List<StockListItem> Stocks { get; set; }

                /// <summary>
                /// Walks every relation type in enum order. For supplies and additions, only items
                /// chosen on this line with BuyQty above 0 count, and each must appear among this
                /// product's relations of that type or RelationErrorCart is thrown. For every other
                /// type, all related product ids are added. Ids repeated across types are kept.
                /// </summary>
                public List<long> GetRelationProductIds(List<RelationListItem> ltRelationsAll) {
                    List<long> ltProductIds = new List<long>();
                    foreach (RelationType enType in Enum.GetValues(typeof(RelationType))) {
                        // ltRelationsAll may hold relations of other main products; only those
                        // whose MainProductId is this line's ProductId are used.
                        var thisRelations = ltRelationsAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType);
                        if (enType == RelationType.Supply || enType == RelationType.Addition) {
                            List<RelationListItem> ltCheckRelations = null;
                            if (enType == RelationType.Supply) { ltCheckRelations = ltSupplies; }
                            if (enType == RelationType.Addition) { ltCheckRelations = ltAdditions; }
                            if (ltCheckRelations != null) {
                                if (thisRelations == null) {
                                    Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.GetRelationProductIds======ASE.RelationErrorCart, 關聯商品錯誤（無關連商品-" + enType.ToString() + "）", true);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }
                                // Items with zero or negative BuyQty are skipped, so they are
                                // neither checked nor returned.
                                foreach (RelationListItem obj in ltCheckRelations.Where(o => o.BuyQty > 0)) {
                                    if (!thisRelations.Select(o => o.ProductId).Contains(obj.ProductId)) {
                                        Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + obj.ProductCode + ", " + thisRelations.Select(o => o.ProductId).Contains(obj.ProductId).ToString(), true);
                                        Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.GetRelationProductIds======ASE.RelationErrorCart, 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）", true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    ltProductIds.Add(obj.ProductId);
                                }
                            }
                        } else {
                            if (thisRelations != null) { ltProductIds.AddRange(thisRelations.Select(p => p.ProductId)); }
                        }
                    }
                    return ltProductIds;
                }

                /// <summary>
                /// Same walk and checks as GetRelationProductIds, but yields quantities. A chosen
                /// supply or addition needs its own BuyQty, not multiplied by the line quantity.
                /// Any other related product needs Qty times its BundleQty: a line quantity of 2
                /// with BundleQty 3 needs 6. The line's seat width is passed only to related items
                /// in the caller's wheelchair category; the others get null.
                /// </summary>
                public List<ProductQtyItem> GetltRequiredQtys(List<RelationListItem> ltRelationsAll, long wheelchairCateId) {
                    List<ProductQtyItem> ltRequiredQtys = new List<ProductQtyItem>();
                    foreach (RelationType enType in Enum.GetValues(typeof(RelationType))) {
                        var thisRelations = ltRelationsAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType);
                        if (enType == RelationType.Supply || enType == RelationType.Addition) {
                            List<RelationListItem> ltCheckRelations = null;
                            if (enType == RelationType.Supply) { ltCheckRelations = ltSupplies; }
                            if (enType == RelationType.Addition) { ltCheckRelations = ltAdditions; }
                            if (ltCheckRelations != null) {
                                if (thisRelations == null) {
                                    Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.GetltRequiredQtys======ASE.RelationErrorCart, 關聯商品錯誤（無關連商品-" + enType.ToString() + "）", true);
                                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                                }
                                foreach (RelationListItem obj in ltCheckRelations.Where(o => o.BuyQty > 0)) {
                                    if (!thisRelations.Select(o => o.ProductId).Contains(obj.ProductId)) {
                                        Velvevio.Debug.AppendLog("....." + enType.ToString() + ": " + obj.ProductCode + ", " + thisRelations.Select(o => o.ProductId).Contains(obj.ProductId).ToString(), true);
                                        Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.GetltRequiredQtys======ASE.RelationErrorCart, 關聯商品錯誤（商品不在" + enType.ToString() + "清單中）", true);
                                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                                    }
                                    ltRequiredQtys.Add(new ProductQtyItem() { ProductId = obj.ProductId, SeatWidthAttrId = (obj.CategoryId == wheelchairCateId) ? SeatWidthAttrId : null, Qty = obj.BuyQty, ProductCode = obj.ProductCode, ProductType = obj.EN_ProductType });
                                }
                            }
                        } else {
                            if (thisRelations != null) { ltRequiredQtys.AddRange(thisRelations.Select(p => new ProductQtyItem() { ProductId = p.ProductId, SeatWidthAttrId = (p.CategoryId == wheelchairCateId) ? SeatWidthAttrId : null, Qty = Qty * p.BundleQty, ProductCode = p.ProductCode, ProductType = p.EN_ProductType }).ToList()); }
                        }
                    }
                    return ltRequiredQtys;
                }

                /// <summary>
                /// Copies the consumable fee and deposit, then only the charge for this line's
                /// period type. A negative weekly or monthly charge throws PriceError after the fee
                /// and deposit are already overwritten. Costs are copied only for Rent, other
                /// period types get no charge, and SalePrice is not set here.
                /// </summary>
                public void SetttingPrice(ProductMain productObj) {
                    ConsumableFee = productObj.ConsumableFee;
                    Deposit = productObj.Deposit;

                    if (EN_PeriodType == (int)PeriodType.Weekly) {
                        if (productObj.WeeklyCharge < 0) {
                            Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.SetttingPrice======ASE.PriceError, PriceError: " + ProductId.ToString() + ", " + ProductCode, true);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PriceError);
                        }
                        WeeklyCharge = productObj.WeeklyCharge;
                        if (EN_BuyType == (int)BuyType.Rent) {
                            WeeklyCost = productObj.WeeklyCost;
                        }
                    } else if (EN_PeriodType == (int)PeriodType.Monthly) {
                        if (productObj.MonthlyCharge < 0) {
                            Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.SetttingPrice======ASE.PriceError, PriceError: " + ProductId.ToString() + ", " + ProductCode, true);
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.PriceError);
                        }
                        MonthlyCharge = productObj.MonthlyCharge;
                        if (EN_BuyType == (int)BuyType.Rent) {
                            MonthlyCost = productObj.MonthlyCost;
                        }
                    }
                }

                /// <summary>
                /// Computes this product's available quantity from the stock and reserved-order
                /// lists and its Required relations, then records it in dcAvailableQtys. The same
                /// dictionary is handed to the relation helper used for each relation type.
                /// </summary>
                public void SetdcAvailableQtys(ProductMain productObj, Dictionary<long, int> dcAvailableQtys, List<RelationListItem> ltRelationAll, List<Stock> ltAvailableStockAll, List<OrderDetail> ltReservedDetailAll) {
                    var tmpRelationAll = new List<RelationListItem>();
                    // Only Required relations feed this product's own quantity, sorted by Sort
                    // then ProductId, and a null list gives an empty one. This filter does not
                    // restrict MainProductId.
                    if (ltRelationAll != null) { tmpRelationAll = ltRelationAll.Where(o => o.EN_RelationType == (int)RelationType.Required).OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList(); }

                    var tmpUtilItem = new Core.Helpers.ProductHelper.StockUtil.Item() {
                        MainProductId = ProductId,
                        ProductType = productObj.EN_ProductType,
                        ltRelationAll = tmpRelationAll,
                        ltStockAll = ltAvailableStockAll,
                        ltReservedDetailAll = ltReservedDetailAll
                    };
                    int thisAvailableQty = tmpUtilItem.AvailableQty;

                    // Keeps the larger value per product: an existing 3 with a new 5 becomes 5,
                    // while an existing 5 with a new 3 stays 5.
                    if (dcAvailableQtys.Keys.Contains(ProductId)) {
                        if (dcAvailableQtys[ProductId] < thisAvailableQty) {
                            dcAvailableQtys[ProductId] = thisAvailableQty;
                        }
                    } else {
                        dcAvailableQtys.Add(ProductId, thisAvailableQty);
                    }

                    if (ltRelationAll != null) {
                        var tmpRelationUtilItem = new Core.Helpers.ProductHelper.StockUtil.RelationItem() {
                            dcAvailableQtys = dcAvailableQtys,
                            ltStockAll = ltAvailableStockAll,
                            ltReservedDetailAll = ltReservedDetailAll
                        };
                        // Each relation type goes to the helper in Sort-then-ProductId order.
                        // Supplies and additions go only when this line has such items chosen.
                        foreach (RelationType enType in Enum.GetValues(typeof(RelationType))) {
                            var thisRelations = ltRelationAll.Where(o => o.MainProductId == ProductId && o.EN_RelationType == (int)enType).OrderBy(o => o.Sort).ThenBy(o => o.ProductId).ToList();
                            if (enType == RelationType.Supply || enType == RelationType.Addition) { //耗材,配件
                                List<RelationListItem> ltCheckRelations = null;
                                if (enType == RelationType.Supply) { ltCheckRelations = ltSupplies; }
                                if (enType == RelationType.Addition) { ltCheckRelations = ltAdditions; }
                                if (ltCheckRelations != null && thisRelations != null) {
                                    tmpRelationUtilItem.SetRelationStockQty(thisRelations);
                                    // Unlike the other checks, every chosen item is checked here
                                    // whatever its BuyQty. The helper has already run for this
                                    // type before an unmatched item throws RelationErrorCart, and
                                    // that call is not undone.
                                    foreach (RelationListItem obj in ltCheckRelations) {
                                        RelationListItem thisRelation = thisRelations.FirstOrDefault(o => o.ProductId == obj.ProductId);
                                        if (thisRelation == null) {
                                            Velvevio.Debug.AppendLog("======Web.Models.Cart.Output.CartItem.SetdcAvailableQtys======ASE.RelationErrorCart, 關聯商品錯誤（無關連商品-" + enType.ToString() + "）, " + obj.ProductId.ToString() + ", " + obj.ProductCode, true);
                                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RelationErrorCart);
                                        }
                                    }
                                }
                            } else {
                                if (thisRelations != null) {
                                    tmpRelationUtilItem.SetRelationStockQty(thisRelations);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
