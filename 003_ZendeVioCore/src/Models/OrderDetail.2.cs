/*
 * Defines the order-detail models: an app input shape for creating a detail, a display row that
 * derives enum names, period counts, freight and money totals from its own values and its renewal
 * rows, shapes for accessory lines and stock units, and a builder that turns cart relation
 * selections into child order-detail entities. DetailItem caches nothing, so every derived
 * property is recomputed from current field values on each read, and Total builds on SubTotal,
 * SuppliesTotal and AdditionsTotal. TransformTo.Create needs its main detail, order, category id
 * and relation lists set before GetRelationOrderDetails is called. That call runs the private
 * builder once per relation kind and joins the results.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Helpers;

using static ZendeVio.Core.Models.ProductRelation;

namespace ZendeVio.Core.Models
{
    /// <summary>
    /// Holds only nested model classes. Its name matches the entity type, so the entity is written
    /// with its full namespace wherever both are used.
    /// </summary>
    public class OrderDetail
    {
        public OrderDetail() { }

        /// <summary>
        /// Groups request shapes that arrive from the app.
        /// </summary>
        public class Input
        {
            public Input() { }

            #region For APP：創建訂單細節
            /// <summary>
            /// 創建訂單細節：共用
            /// </summary>
            public class Create
            {
                public long OrderId { get; set; }
                public long ProductId { get; set; }
                /// <summary>
                /// Kept as a raw int. DetailItem turns the same kind of field into PeriodType with
                /// Enum.Parse.
                /// </summary>
                public int EN_PeriodType { get; set; }
                /// <summary>
                /// 下單當下的租借優惠月價
                /// </summary>
                public int UnitPrice { get; set; }
                /// <summary>
                /// 成本
                /// </summary>
                public int Cost { get; set; }
                public int Qty { get; set; }
                public DateTime? StartDate { get; set; }
                public DateTime? EndDate { get; set; }
                /// <summary>
                /// When a related product is in the wheelchair category, TransformTo.Create copies
                /// this value from the main detail onto that child.
                /// </summary>
                public long? SeatWidthAttrId { get; set; }
                /// <summary>
                /// 耗材費
                /// </summary>
                public int ConsumableFee { get; set; }
                /// <summary>
                /// 押金
                /// </summary>
                public int Deposit { get; set; }
                public int EN_Status { get; set; }
                /// <summary>
                /// One cart selection list per relation kind. TransformTo.Create matches each entry
                /// by ProductId against its full relation list, and takes the child quantity from
                /// BuyQty unless the buy type is one of the two bundle kinds.
                /// </summary>
                public List<ListItem>? ltRelationsGifts { get; set; }
                public List<ListItem>? ltRelationsBundles { get; set; }
                public List<ListItem>? ltRelationsSupplies { get; set; }
                public List<ListItem>? ltRelationsAdditions { get; set; }

                /// <summary>
                /// 是否包含氣墊外訂購
                /// </summary>
                public bool IsAddedAirMattress { get; set; }
            }
            #endregion
        }

        /// <summary>
        /// 訂單細節子項目
        /// </summary>
        public class DetailItem
        {
            /// <summary>
            /// A flattened detail row with its child lists. No derived property caches anything, so
            /// changing UnitPrice, Qty, dates or any list changes every total at the next read.
            /// </summary>
            public long Id { get; set; }
            public long OrderId { get; set; }
            public long OriginalId { get; set; }
            public long ProductId { get; set; }
            public string? ProductName { get; set; }
            public string? ProductCode { get; set; }
            public string? CoverImage { get; set; }
            public long FreightTypeId { get; set; }
            public int EN_PeriodType { get; set; }
            /// <summary>
            /// Enum.Parse on the number's string gives the enum member with that numeric value. A
            /// number with no named member still parses, and the matching String property then
            /// shows the digits instead of a name. ShipPlace, BuyType and Status below follow the
            /// same pattern.
            /// </summary>
            public PeriodType PeriodType
            {
                get { return (PeriodType)Enum.Parse(typeof(PeriodType), EN_PeriodType.ToString()); }
            }
            public string PeriodTypeString
            {
                get { return PeriodType.ToString(); }
            }
            public int UnitPrice { get; set; }
            public int Qty { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// Days and PeriodQty are worked out by OrderHelper from the two nullable dates.
            /// PeriodQty also uses the period type, and it is the factor that every period-priced
            /// total below multiplies by.
            /// </summary>
            public int Days
            {
                get { return OrderHelper.Days(StartDate, EndDate); }
            }
            public int PeriodQty
            {
                get { return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); }
            }
            public long? SeatWidthAttrId { get; set; }
            public string? SeatWidthAttrName { get; set; }
            public int ConsumableFee { get; set; }
            public int Deposit { get; set; }
            public int DepositRefund { get; set; }
            public decimal DeliveryFreightage { get; set; }
            public decimal TakebackFreightage { get; set; }
            /// <summary>
            /// Adds this row's delivery and takeback freight, then each renewal row's pair. Only
            /// renewal rows' own fields are read, not their nested renewals. Example: 60 + 60 here
            /// and one renewal with 0 + 60 gives 180. Total does not include this value.
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    var Freightage = DeliveryFreightage + TakebackFreightage;
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        Freightage += ltRenews.Sum(o => (o.DeliveryFreightage + o.TakebackFreightage));
                    }
                    return Freightage;
                }
            }
            public long ParentProductId { get; set; }
            public int EN_ProductType { get; set; }
            public int EN_ShipPlace { get; set; }
            public ShipPlace ShipPlace
            {
                get { return (ShipPlace)Enum.Parse(typeof(ShipPlace), EN_ShipPlace.ToString()); }
            }
            public string ShipPlaceString
            {
                get { return ShipPlace.ToString(); }
            }
            public int EN_BuyType { get; set; }
            public BuyType BuyType
            {
                get { return (BuyType)Enum.Parse(typeof(BuyType), EN_BuyType.ToString()); }
            }
            public string BuyTypeString
            {
                get { return BuyType.ToString(); }
            }
            /// <summary>
            /// Status is parsed from this int in the same way as PeriodType.
            /// </summary>
            public int EN_Status { get; set; }
            public Status Status
            {
                get { return (Status)Enum.Parse(typeof(Status), EN_Status.ToString()); }
            }
            public string StatusString
            {
                get { return Status.ToString(); }
            }
            public int EN_RenewStatus { get; set; }
            public int EN_Verified { get; set; }
            public int EN_Recovery { get; set; }
            /// <summary>
            /// Null child lists are treated as empty by every total below.
            /// </summary>
            public List<SubDetail> ltGifts { get; set; }
            public List<SubDetail> ltBundles { get; set; }
            public List<SubDetail> ltSupplies { get; set; }
            public List<SubDetail> ltAdditions { get; set; }
            /// <summary>
            /// Renewal periods are DetailItems themselves. Totals here add each renewal's direct
            /// prices with that renewal's own PeriodQty, and go only one level deep.
            /// </summary>
            public List<DetailItem> ltRenews { get; set; }
            /// <summary>
            /// 相關商品_贈送_耗材
            /// </summary>
            public List<ListItem>? ltRelationsGifts { get; set; }
            /// <summary>
            /// 相關商品_組合品
            /// </summary>
            public List<ListItem>? ltRelationsBundles { get; set; }
            /// <summary>
            /// 相關商品_加租_配件耗材
            /// </summary>
            public List<ListItem>? ltRelationsSupplies { get; set; }
            /// <summary>
            /// 相關商品_加購
            /// </summary>
            public List<ListItem>? ltRelationsAdditions { get; set; }
            /// <summary>
            /// Unit price times periods times quantity for this row, plus the same product for each
            /// renewal. Example: 1000 × 3 periods × 2 = 6000; a renewal at 1000 × 1 × 2 adds 2000,
            /// giving 8000.
            /// </summary>
            public int SubTotal
            {
                get
                {
                    var total = UnitPrice * PeriodQty * Qty;
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        total += ltRenews.Sum(o => (o.UnitPrice * o.PeriodQty * o.Qty));
                    }
                    return total;
                }
            }
            /// <summary>
            /// Supplies are charged per period. This row's supplies use this row's PeriodQty, and
            /// each renewal's supplies use that renewal's PeriodQty. The SubDetail's own
            /// EN_PeriodType is not read. Example: a 50-a-period supply with Qty 2 over 3 periods
            /// gives 300.
            /// </summary>
            public int SuppliesTotal
            {
                get
                {
                    var total = 0;
                    if (ltSupplies != null && ltSupplies.Count > 0)
                    {
                        total = ltSupplies.Sum(o => (o.UnitPrice * PeriodQty * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltSupplies != null && renewItem.ltSupplies.Count > 0)
                            {
                                total += renewItem.ltSupplies.Sum(o => (o.UnitPrice * renewItem.PeriodQty * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// Sums this row's add-ons and each renewal's add-ons as unit price times quantity.
            /// Example: a 200 add-on with Qty 1 plus a renewal add-on of 100 × 2 gives 400.
            /// </summary>
            public int AdditionsTotal
            {
                get
                {
                    var total = 0;
                    if (ltAdditions != null && ltAdditions.Count > 0)
                    {
                        // Add-ons are charged as unit price times quantity, with no period factor,
                        // as in the mattress and other add-on splits; the supply totals differ.
                        total = ltAdditions.Sum(o => (o.UnitPrice * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltAdditions != null && renewItem.ltAdditions.Count > 0)
                            {
                                total += renewItem.ltAdditions.Sum(o => (o.UnitPrice * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// Splits supplies and add-ons into mattress and other items. Each renewal row splits
            /// its own lists by its own MattressCateId, so this has to be set on renewal rows too
            /// for their split to match.
            /// </summary>
            public long MattressCateId { get; set; }
            /// <summary>
            /// Builds a new filtered list on every read, or returns null when ltSupplies is null.
            /// Together with ltSuppliesOthers it covers every supply exactly once, so the mattress
            /// and other supply totals always add up to SuppliesTotal.
            /// </summary>
            public List<SubDetail> ltSuppliesMattress
            {
                get
                {
                    if (ltSupplies != null)
                    {
                        return ltSupplies.Where(o => o.CategoryId == MattressCateId).ToList();
                    }
                    return null;
                }
            }
            /// <summary>
            /// Same pricing as SuppliesTotal, limited to mattress-category supplies. Reading
            /// ltSuppliesMattress twice builds the filtered list twice.
            /// </summary>
            public int SuppliesMattressTotal
            {
                get
                {
                    var total = 0;
                    if (ltSuppliesMattress != null && ltSuppliesMattress.Count > 0)
                    {
                        total = ltSuppliesMattress.Sum(o => (o.UnitPrice * PeriodQty * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltSuppliesMattress != null && renewItem.ltSuppliesMattress.Count > 0)
                            {
                                total += renewItem.ltSuppliesMattress.Sum(o => (o.UnitPrice * renewItem.PeriodQty * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// The complement of ltSuppliesMattress: every supply whose CategoryId differs from
            /// MattressCateId.
            /// </summary>
            public List<SubDetail> ltSuppliesOthers
            {
                get
                {
                    if (ltSupplies != null)
                    {
                        return ltSupplies.Where(o => o.CategoryId != MattressCateId).ToList();
                    }
                    return null;
                }
            }
            /// <summary>
            /// Same pricing as SuppliesTotal for non-mattress supplies, so this plus
            /// SuppliesMattressTotal equals SuppliesTotal.
            /// </summary>
            public int SuppliesOthersTotal
            {
                get
                {
                    var total = 0;
                    if (ltSuppliesOthers != null && ltSuppliesOthers.Count > 0)
                    {
                        total = ltSuppliesOthers.Sum(o => (o.UnitPrice * PeriodQty * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltSuppliesOthers != null && renewItem.ltSuppliesOthers.Count > 0)
                            {
                                total += renewItem.ltSuppliesOthers.Sum(o => (o.UnitPrice * renewItem.PeriodQty * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// Same split for add-ons. As in AdditionsTotal, the totals built from this split
            /// do not multiply by PeriodQty.
            /// </summary>
            public List<SubDetail> ltAdditionsMattress
            {
                // Returns null when ltAdditions is null, otherwise a fresh list on each read.
                get
                {
                    if (ltAdditions != null)
                    {
                        return ltAdditions.Where(o => o.CategoryId == MattressCateId).ToList();
                    }
                    return null;
                }
            }
            /// <summary>
            /// Mattress-category add-ons from this row and from each renewal, priced as unit price
            /// times quantity.
            /// </summary>
            public int AdditionsMattressTotal
            {
                get
                {
                    var total = 0;
                    if (ltAdditionsMattress != null && ltAdditionsMattress.Count > 0)
                    {
                        total = ltAdditionsMattress.Sum(o => (o.UnitPrice * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltAdditionsMattress != null && renewItem.ltAdditionsMattress.Count > 0)
                            {
                                total += renewItem.ltAdditionsMattress.Sum(o => (o.UnitPrice * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// Everything in ltAdditions outside the mattress category. With ltAdditionsMattress it
            /// covers the whole list, so the two add-on totals add up to AdditionsTotal.
            /// </summary>
            public List<SubDetail> ltAdditionsOthers
            {
                get
                {
                    if (ltAdditions != null)
                    {
                        return ltAdditions.Where(o => o.CategoryId != MattressCateId).ToList();
                    }
                    return null;
                }
            }
            /// <summary>
            /// Non-mattress add-ons from this row and its renewals, priced with no period factor.
            /// </summary>
            public int AdditionsOthersTotal
            {
                get
                {
                    var total = 0;
                    if (ltAdditionsOthers != null && ltAdditionsOthers.Count > 0)
                    {
                        total = ltAdditionsOthers.Sum(o => (o.UnitPrice * o.Qty));
                    }
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (var renewItem in ltRenews)
                        {
                            if (renewItem.ltAdditionsOthers != null && renewItem.ltAdditionsOthers.Count > 0)
                            {
                                total += renewItem.ltAdditionsOthers.Sum(o => (o.UnitPrice * o.Qty));
                            }
                        }
                    }
                    return total;
                }
            }
            /// <summary>
            /// When true, the consumable fee is left out of Total.
            /// </summary>
            public bool IsCodConsumableFee { get; set; }
            public bool IsCodFreight { get; set; }
            /// <summary>
            /// Deposit and consumable fee are multiplied by this row's Qty only and are not added
            /// for renewals. Freight is never part of it. Example: SubTotal 6000 + Deposit 500 × 2
            /// + supplies 300 + add-ons 400 + ConsumableFee 100 × 2 gives 7900, or 7700 when
            /// IsCodConsumableFee is true.
            /// </summary>
            public int Total
            {
                get
                {
                    var total = SubTotal + Deposit * Qty + SuppliesTotal + AdditionsTotal;
                    if (IsCodConsumableFee == false)
                    {
                        total += ConsumableFee * Qty;
                    }
                    return total;
                }
            }
            public DateTime CreateDatetime { get; set; }
            public DateTime? ModifyDatetime { get; set; }
            public string? CreatorName { get; set; }
            public string? ModifierName { get; set; }
            /// <summary>
            /// Stock units allocated to this row.
            /// </summary>
            public List<DetailStock> Stocks { get; set; }
            public bool IsChecked { get; set; }
        }

        /// <summary>
        /// 訂單細節子項目_輔助品
        /// </summary>
        public class SubDetail
        {
            /// <summary>
            /// An accessory, bundle or add-on line under a detail. DetailItem totals read only
            /// UnitPrice, Qty and CategoryId from it.
            /// </summary>
            public long Id { get; set; }
            public long OriginalId { get; set; }
            public long ProductId { get; set; }
            public string? ProductName { get; set; }
            public string? ProductCode { get; set; }
            public string? CoverImage { get; set; }
            public long CategoryId { get; set; }
            public int UnitPrice { get; set; }
            public int BundleQty { get; set; }
            public int Qty { get; set; }
            public int EN_PeriodType { get; set; }
            public int EN_BuyType { get; set; }
            public List<DetailStock> Stocks { get; set; }
            public int EN_Status { get; set; }
            /// <summary>
            /// Parsed from EN_Status as in DetailItem, so an unnamed value shows as digits.
            /// </summary>
            public Status Status
            {
                get { return (Status)Enum.Parse(typeof(Status), EN_Status.ToString()); }
            }
            public string StatusString
            {
                get { return Status.ToString(); }
            }
            public int EN_Recovery { get; set; }
            public int EN_RenewCharged { get; set; }
        }

        public class DetailStock
        {
            /// <summary>
            /// One physical stock unit tied to a detail or sub-detail line.
            /// </summary>
            public long StockId { get; set; }
            public string? PropertyNo { get; set; }
            public int EN_BuyType { get; set; }
            public short Status { get; set; }
            public bool IsChecked { get; set; }
        }

        #region 轉換至別的 Model
        /// <summary>
        /// Builds entity objects for saving from the app's creation input.
        /// </summary>
        public class TransformTo
        {
            public TransformTo() { }

            #region For APP：創建訂單細節

            /// <summary>
            /// 創建訂單細節：共用
            /// </summary>
            public class Create
            {
                /// <summary>
                /// OrderMainObj may be null, in which case Cost is never copied. MainOrderDetailObj
                /// has to be set whenever ltRelationsAll holds items, because the filter reads its
                /// ProductId.
                /// </summary>
                public OrderMain OrderMainObj { get; set; }
                public ZendeVio.Core.Entities.OrderDetail MainOrderDetailObj { get; set; }
                public long WheelchairCateId { get; set; }
                /// <summary>
                /// All known relations for the order's main products. Matched items are changed in
                /// place by having their EN_BuyType and EN_PeriodType set.
                /// </summary>
                public List<ListItem>? ltRelationsAll { get; set; }
                public List<ListItem>? ltRelationsGifts { get; set; }
                public List<ListItem>? ltRelationsBundles { get; set; }
                public List<ListItem>? ltRelationsSupplies { get; set; }
                public List<ListItem>? ltRelationsAdditions { get; set; }
                /// <summary>
                /// Builds unsaved child detail entities for one relation kind. It returns an empty
                /// list when ltRelationsAll is null, when the buy type has no selection list, or
                /// when nothing matches.
                /// </summary>
                private List<ZendeVio.Core.Entities.OrderDetail> ltRelationOrderDetails(BuyType enBuyType)
                {
                    List<ZendeVio.Core.Entities.OrderDetail> ltRelationOrderDetails = new List<ZendeVio.Core.Entities.OrderDetail>();

                    #region 取得該相關產品集合
                    if (ltRelationsAll != null)
                    {
                        // Keeps relations of the main product whose relation type fits the
                        // requested buy type. 贈送_耗材 pairs with 贈送, 租借_組合品 with 租借, 加租_配件耗材 with 加租
                        // and 加購 with 加購. Any other buy type matches nothing.
                        var ltOneMainRelationsAll = ltRelationsAll
                            .Where(o =>
                                o.MainProductId == MainOrderDetailObj.ProductId &&
                                (
                                    (enBuyType == BuyType.贈送_耗材 && o.EN_RelationType == (short)RelationTypeEnum.贈送) ||
                                    (enBuyType == BuyType.租借_組合品 && o.EN_RelationType == (short)RelationTypeEnum.租借) ||
                                    (enBuyType == BuyType.加租_配件耗材 && o.EN_RelationType == (short)RelationTypeEnum.加租) ||
                                    (enBuyType == BuyType.加購 && o.EN_RelationType == (short)RelationTypeEnum.加購)
                                )
                            ).ToList();

                        #region 取得相關產品集合內容
                        // Picks the cart selection list for the same buy type. It stays null for
                        // any buy type outside those four.
                        List<ListItem>? ltRelations = null;
                        if (enBuyType == BuyType.贈送_耗材)
                        {
                            ltRelations = ltRelationsGifts;
                        }
                        if (enBuyType == BuyType.租借_組合品)
                        {
                            ltRelations = ltRelationsBundles;
                        }
                        if (enBuyType == BuyType.加租_配件耗材)
                        {
                            ltRelations = ltRelationsSupplies;
                        }
                        if (enBuyType == BuyType.加購)
                        {
                            ltRelations = ltRelationsAdditions;
                        }
                        if (ltRelations != null)
                        {
                            foreach (var cartRelationItem in ltRelations)
                            {
                                // Takes the first relation with the same ProductId. Cart entries
                                // with no match are skipped, and a product listed twice in the
                                // cart yields two children.
                                var relationItem = ltOneMainRelationsAll
                                    .FirstOrDefault(o =>
                                        o.ProductId == cartRelationItem.ProductId
                                    );
                                if (relationItem != null)
                                {
                                    // These writes land on the item held in ltRelationsAll, so
                                    // later readers of that list see the new buy type and period
                                    // type.
                                    relationItem.EN_BuyType = (int)enBuyType;
                                    relationItem.EN_PeriodType = MainOrderDetailObj.EN_PeriodType;
                                    // Children get OriginalId and FreightTypeId of -1 and zero
                                    // consumable fee, deposit and freight, so they add no charges
                                    // of those kinds. They take order id, status, ship place and
                                    // dates from the main detail, and the main ProductId becomes
                                    // ParentProductId.
                                    ZendeVio.Core.Entities.OrderDetail orderDetailRelationObj = new ZendeVio.Core.Entities.OrderDetail()
                                    {
                                        OrderId = MainOrderDetailObj.OrderId,
                                        OriginalId = -1,
                                        ParentProductId = MainOrderDetailObj.ProductId,
                                        ProductId = relationItem.ProductId,
                                        ProductCode = relationItem.ProductCode,
                                        ProductName = relationItem.ProductName,
                                        CoverImage = relationItem.CoverImage,
                                        FreightTypeId = -1,
                                        EN_PeriodType = -1,
                                        UnitPrice = relationItem.UnitPrice,
                                        ConsumableFee = 0,
                                        Deposit = 0,
                                        DeliveryFreightage = decimal.Zero,
                                        TakebackFreightage = decimal.Zero,
                                        EN_Status = MainOrderDetailObj.EN_Status,
                                        EN_RenewStatus = 0,
                                        EN_ShipPlace = MainOrderDetailObj.EN_ShipPlace,
                                        EN_BuyType = (int)enBuyType,
                                        StartDate = MainOrderDetailObj.StartDate,
                                        EndDate = MainOrderDetailObj.EndDate
                                    };
                                    // EN_PeriodType begins at -1 and stays there only for the
                                    // 租借_配件產品 and 租借_耗材 buy types. Every other buy type takes the
                                    // main detail's period type.
                                    if (orderDetailRelationObj.EN_BuyType != (int)BuyType.租借_配件產品 &&
                                        orderDetailRelationObj.EN_BuyType != (int)BuyType.租借_耗材)
                                    {
                                        orderDetailRelationObj.EN_PeriodType = MainOrderDetailObj.EN_PeriodType;
                                    }
                                    // Cost is copied only for orders whose source is 專案 and whose
                                    // rental is for 個人. Otherwise it keeps the entity's default.
                                    if (OrderMainObj != null && OrderMainObj.EN_Source == (int)Enums.Order.Source.專案 && OrderMainObj.EN_RentedFor == (int)Enums.Order.RentedFor.個人)
                                    {
                                        orderDetailRelationObj.Cost = relationItem.Cost;
                                    }
                                    // Only wheelchair-category children inherit the main detail's
                                    // seat width.
                                    if (relationItem.CategoryId == WheelchairCateId)
                                    {
                                        orderDetailRelationObj.SeatWidthAttrId = MainOrderDetailObj.SeatWidthAttrId;
                                    }
                                    // For the two bundle-package buy types the quantity is scaled
                                    // by the main quantity. Example: main Qty 2 with BundleQty 3
                                    // gives 6. Other types use the cart's BuyQty as entered.
                                    if (orderDetailRelationObj.EN_BuyType == (int)BuyType.加租_組合包產品耗材 || orderDetailRelationObj.EN_BuyType == (int)BuyType.租借_組合包產品配件)
                                    {
                                        orderDetailRelationObj.Qty = MainOrderDetailObj.Qty * relationItem.BundleQty;
                                    }
                                    else
                                    {
                                        orderDetailRelationObj.Qty = cartRelationItem.BuyQty;
                                    }
                                    // Children with zero or negative quantity are dropped.
                                    if (orderDetailRelationObj.Qty > 0)
                                    {
                                        ltRelationOrderDetails.Add(orderDetailRelationObj);
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    #endregion
                    return ltRelationOrderDetails;
                }
                /// <summary>
                /// Runs the builder for gifts, bundles, supplies and add-ons in that order and
                /// returns one list in the same order. Each call can change items in
                /// ltRelationsAll, as noted above.
                /// </summary>
                public List<ZendeVio.Core.Entities.OrderDetail> GetRelationOrderDetails()
                {
                    List<ZendeVio.Core.Entities.OrderDetail> ltAllRelationOrderDetails = new List<ZendeVio.Core.Entities.OrderDetail>();

                    #region 贈送產品之耗材
                    var ltOrderdetailsGiftChildren = ltRelationOrderDetails(BuyType.贈送_耗材);
                    if (ltOrderdetailsGiftChildren != null)
                    {
                        ltAllRelationOrderDetails.AddRange(ltOrderdetailsGiftChildren);
                    }
                    #endregion

                    #region 組合品
                    var ltOrderdetailsBundleChildren = ltRelationOrderDetails(BuyType.租借_組合品);
                    if (ltOrderdetailsBundleChildren != null)
                    {
                        ltAllRelationOrderDetails.AddRange(ltOrderdetailsBundleChildren);
                    }
                    #endregion

                    #region 加租產品之耗材
                    var ltOrderdetailsSupplyChildren = ltRelationOrderDetails(BuyType.加租_配件耗材);
                    if (ltOrderdetailsSupplyChildren != null)
                    {
                        ltAllRelationOrderDetails.AddRange(ltOrderdetailsSupplyChildren);
                    }
                    #endregion

                    #region 加租購買產品
                    var ltOrderdetailsAdditionChildren = ltRelationOrderDetails(BuyType.加購);
                    if (ltOrderdetailsAdditionChildren != null)
                    {
                        ltAllRelationOrderDetails.AddRange(ltOrderdetailsAdditionChildren);
                    }
                    #endregion

                    return ltAllRelationOrderDetails;
                }
            }
            #endregion

        }
        #endregion

    }
}
