/*
 * Defines the data shapes for order lines. Input.Create carries one line as a client posts it, and
 * DetailItem, with its SubDetail and DetailStock children, carries a stored line back out.
 * TransformTo.Create expands a main order line into child Entities.OrderDetail rows for its
 * related products. DetailItem money figures are read-only properties that are recomputed on every
 * read from stored prices, quantities and the PeriodQty helper result. Its subtotal, freight and
 * category totals also add the matching amounts from ltRenews. TransformTo.Create needs
 * MainOrderDetailObj and the relation lists set before GetRelationOrderDetails is called, and that
 * call writes back into the relation items it is given.
 */
using System.ComponentModel.DataAnnotations;
using Entities = ZendeVio.Core.Entities;
using Enums = ZendeVio.Core.Enums;
using Helpers = ZendeVio.Core.Helpers;
using Middlewares = ZendeVio.Core.Middlewares;
using Su = ZendeVio.Core.Su;

namespace ZendeVio.Core.Models;
/// <summary>
/// Holds no state of its own; it only groups the nested input, output and transform types.
/// </summary>
public class OrderDetail
{
    public OrderDetail() { }

    #region Input
    public class Input
    {
        public Input() { }

        /// <summary>
        /// One order line as submitted. Each Required message begins with a numeric code and a
        /// pipe, then the field name, then Su.Conv.RequiredFailed.
        /// </summary>
        public class Create
        {
            [Required(ErrorMessage = "2041|OrderId " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public long OrderId { get; set; }

            [Required(ErrorMessage = "2042|ProductId " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public long ProductId { get; set; }
            [Required(ErrorMessage = "2043|PeriodType " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public int EN_PeriodType { get; set; }

            /// <summary>
            /// UnitPrice and Cost start at 0 when the caller leaves them out of the payload.
            /// </summary>
            [Required(ErrorMessage = "2044|Price " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public int UnitPrice { get; set; } = 0;

            [Required(ErrorMessage = "2045|Cost " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public int Cost { get; set; } = 0;

            [Required(ErrorMessage = "2046|Qty " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public int Qty { get; set; }

            /// <summary>
            /// StartDate and EndDate may be null, and no attribute here checks either one or their
            /// order.
            /// </summary>
            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            /// <summary>
            /// SeatWidthAttrId, Deposit and EN_Status carry no Required attribute, so an omitted
            /// value binds as null or 0.
            /// </summary>
            public long? SeatWidthAttrId { get; set; }

            [Required(ErrorMessage = "2049|ConsumableFee " + ZendeVio.Core.Su.Conv.RequiredFailed)]
            public int ConsumableFee { get; set; }

            public int Deposit { get; set; }

            public int EN_Status { get; set; }

            //子商品關聯資料
            public List<ProductRelation.ListItem> ltRelationsGifts { get; set; }
            public List<ProductRelation.ListItem> ltRelationsBundles { get; set; }
            public List<ProductRelation.ListItem> ltRelationsSupplies { get; set; }
            public List<ProductRelation.ListItem> ltRelationsAdditions { get; set; }

            public bool IsAddedAirMattress { get; set; }
        }
    }
    #endregion

    #region Output
    /// <summary>
    /// A stored order line as returned to callers. Its money and period figures are derived from
    /// its own fields and from ltRenews, the renewal lines attached to it, and each renewal is
    /// itself a DetailItem.
    /// </summary>
    public class DetailItem
    {
        public long Id { get; set; }
        public long OrderId { get; set; }
        public long OriginalId { get; set; }
        //探視店販時需要refOrderId
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string CoverImage { get; set; }
        public long FreightTypeId { get; set; }
        public int EN_PeriodType { get; set; }
        /// <summary>
        /// Enum.Parse on the numeric string accepts any integer, so a value with no named member
        /// parses and PeriodTypeString then shows the bare number.
        /// </summary>
        public Enums.OrderDetail.PeriodType PeriodType { get { return (Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Enums.OrderDetail.PeriodType), EN_PeriodType.ToString()); } }
        //異常不會報錯，且不會有["EN_PeriodType"] == ""
        public string PeriodTypeString { get { return this.PeriodType.ToString(); } }
        public int UnitPrice { get; set; }
        public int Qty { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        //中文顯示(前端不受控):
        //只有EndDate時，させて頂く期間：yyyy-MM-dd (今日) ~ yyyy-MM-dd
        //無EndDate時，させて頂く期間：yyyy-MM-dd (今日) ~ 未定
        public bool IsEndDateUndefined { get { return EndDate == Enums.OrderDetail.PermanentEndDate; } }
        /// <summary>
        /// Shows the start date, a tilde, then either the end date or 未定 when EndDate equals
        /// Enums.OrderDetail.PermanentEndDate. A null StartDate leaves the part before the tilde
        /// empty, because the null-conditional call yields null and interpolation prints null as
        /// nothing.
        /// </summary>
        public string RentalPeriod
        {
            get
            {
                if (IsEndDateUndefined)
                    return $"{StartDate?.ToString("yyyy-MM-dd")} ~ 未定";
                else
                    return $"{StartDate?.ToString("yyyy-MM-dd")} ~ {EndDate?.ToString("yyyy-MM-dd")}";
            }
        }
        //demo用，實際前端不會取用此數值，研究預訂：({day}天)
        //2023-02-13, 當期租金費用：研究預訂
        public int Days { get { return Helpers.OrderHelper.Days(StartDate, EndDate); } }
        //demo用，實際前端不會取用此數值，研究總額：現在
        //2023-02-13, 費用明細：{unitPrice} * {days} * {qty}
        //2023-02-20, 期間費用: {unitPrice} * {periodQty} * {qty}
        public int PeriodQty { get { return Helpers.OrderHelper.PeriodQty(this.EN_PeriodType, this.StartDate, this.EndDate); } }
        public long? SeatWidthAttrId { get; set; }
        public string SeatWidthAttrName { get; set; }
        public int ConsumableFee { get; set; }
        public int Deposit { get; set; }
        public int DepositRefund { get; set; }
        public decimal DeliveryFreightage { get; set; }
        public decimal TakebackFreightage { get; set; }
        public decimal DeliveryFloorFee { get; set; }
        public decimal TakebackFloorFee { get; set; }
        /// <summary>
        /// Adds delivery and takeback freight plus both floor fees, so FloorFee is a part of this
        /// figure rather than an addition to it. Each renewal line contributes the same four
        /// amounts. Example: freight 100 + 100 and floor fees 50 + 50 give 300 before renewals.
        /// </summary>
        public decimal Freightage
        {
            get
            {
                var v = DeliveryFreightage + TakebackFreightage + DeliveryFloorFee + TakebackFloorFee;
                // A null or empty ltRenews leaves only this line's own amount; the same guard
                // appears in each total below.
                if (ltRenews != null && ltRenews.Count > 0)
                    v += ltRenews.Sum(o => o.DeliveryFreightage + o.TakebackFreightage + o.DeliveryFloorFee + o.TakebackFloorFee);
                return v;
            }
        }
        /// <summary>
        /// Only the two floor fees, for this line and each renewal line, so it is always included
        /// in Freightage.
        /// </summary>
        public decimal FloorFee
        {
            get
            {
                var v = DeliveryFloorFee + TakebackFloorFee;
                if (ltRenews != null && ltRenews.Count > 0)
                    v += ltRenews.Sum(o => o.DeliveryFloorFee + o.TakebackFloorFee);
                return v;
            }
        }

        //以下新增(不影響前端)：
        //銷售報表用
        public long ParentProductId { get; set; }
        //探視店販商品說明、租借商品說明用
        public string ParentProductName { get; set; } = "";
        //續租退換貨視為異動用
        public int EN_ProductType { get; set; }
        public int EN_BuyType { get; set; }
        //續租寫入原始租貨訂單ID及單號
        public long ParentOrderDetailId { get; set; } = -1;
        /// <summary>
        /// Parses like PeriodType: an undefined EN_BuyType number yields an unnamed enum value
        /// instead of an exception.
        /// </summary>
        public Enums.OrderDetail.BuyType BuyType { get { return (Enums.OrderDetail.BuyType)Enum.Parse(typeof(Enums.OrderDetail.BuyType), EN_BuyType.ToString()); } }
        //異常不會報錯，且不會有EN_Status == ""
        public string BuyTypeString { get { return this.BuyType.ToString(); } }
        public int EN_Status { get; set; }
        /// <summary>
        /// Same parsing rule for EN_Status; StatusString shows the number when it has no named
        /// member.
        /// </summary>
        public Enums.OrderDetail.Status Status { get { return (Enums.OrderDetail.Status)Enum.Parse(typeof(Enums.OrderDetail.Status), EN_Status.ToString()); } }
        public string StatusString { get { return this.Status.ToString(); } }
        //狀態：延長出租、已處理退換貨(機構會員管理用)
        public int EN_RenewStatus { get; set; }
        //-1:未審, 0:否, 1:已審
        public int EN_Verified { get; set; }
        public int EN_Recovery { get; set; }
        //EN_TrackCode=600退貨時，必須是該筆訂單的：
        public long? RefOrderId { get; set; }
        public string RefOrderNum { get; set; }
        //子商品資料
        public List<SubDetail> ltGifts { get; set; }
        public List<SubDetail> ltBundles { get; set; }
        public List<SubDetail> ltSupplies { get; set; }
        public List<SubDetail> ltAdditions { get; set; }
        //補出租商品(只有主商品可以續租)
        public List<DetailItem> ltRenews { get; set; }
        //子商品關聯資料
        public List<ProductRelation.ListItem> ltRelationsGifts { get; set; }
        public List<ProductRelation.ListItem> ltRelationsBundles { get; set; }
        public List<ProductRelation.ListItem> ltRelationsSupplies { get; set; }
        public List<ProductRelation.ListItem> ltRelationsAdditions { get; set; }

        //以下SubTotal與Total涉及補出租商品計算，故增加ltRenews判斷設計：
        //前端：售價*時間*數量
        public int SubTotal
        {
            get
            {
                // Example: UnitPrice 100, PeriodQty 3 and Qty 2 give 600, and a renewal line of
                // 100 × 1 × 2 raises it to 800. Each renewal uses its own PeriodQty, which comes
                // from its own dates and EN_PeriodType.
                var v = UnitPrice * PeriodQty * Qty;
                if (ltRenews != null && ltRenews.Count > 0)
                    v += ltRenews.Sum(o => o.UnitPrice * o.PeriodQty * o.Qty);
                return v;
            }
        }
        /// <summary>
        /// Supplies are priced by the main line's PeriodQty, not by each SubDetail's own
        /// EN_PeriodType, and each renewal's supplies use that renewal's PeriodQty. Example: a
        /// supply at UnitPrice 20 and Qty 2 with main PeriodQty 3 gives 120.
        /// </summary>
        public int SuppliesTotal
        {
            get
            {
                int v = 0;
                if (ltSupplies != null && ltSupplies.Count > 0)
                    v = ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        if (o.ltSupplies != null)
                            v += o.ltSupplies.Sum(s => s.UnitPrice * o.PeriodQty * s.Qty);
                    }
                }
                return v;
            }
        }
        /// <summary>
        /// Additions are charged once per unit, UnitPrice × Qty, with no period factor, and a
        /// renewal's additions are added the same way. Example: 2 × 150 gives 300.
        /// </summary>
        public int AdditionsTotal
        {
            get
            {
                int v = 0;
                if (ltAdditions != null && ltAdditions.Count > 0)
                    v = ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        if (o.ltAdditions != null)
                            v += o.ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                    }
                }
                return v;
            }
        }

        /// <summary>
        /// Category used to split supplies and additions into mattress and other lists. It defaults
        /// to 0, so it must be set before those lists are read, or only items with CategoryId 0
        /// count as mattress.
        /// </summary>
        public long MattressCateId { get; set; }
        /// <summary>
        /// Returns null when ltSupplies is null, otherwise a new filtered list on each read, which
        /// may be empty. Together with ltSuppliesOthers it splits every supply exactly once, so
        /// SuppliesMattressTotal plus SuppliesOthersTotal equals SuppliesTotal.
        /// </summary>
        public List<SubDetail> ltSuppliesMattress
        {
            get
            {
                if (ltSupplies != null)
                {
                    var lt = ltSupplies.Where(o => o.CategoryId == MattressCateId).ToList();
                    return lt;
                }
                return null;
            }
        }
        public int SuppliesMattressTotal
        {
            get
            {
                int v = 0;
                if (ltSuppliesMattress != null && ltSuppliesMattress.Count > 0)
                    v = ltSuppliesMattress.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        // A renewal line filters with its own MattressCateId, not this line's.
                        if (o.ltSuppliesMattress != null)
                            v += o.ltSuppliesMattress.Sum(s => s.UnitPrice * o.PeriodQty * s.Qty);
                    }
                }
                return v;
            }
        }
        /// <summary>
        /// Complement of ltSuppliesMattress: items whose CategoryId differs from MattressCateId,
        /// null only when ltSupplies is null.
        /// </summary>
        public List<SubDetail> ltSuppliesOthers
        {
            get
            {
                if (ltSupplies != null)
                {
                    var lt = ltSupplies.Where(o => o.CategoryId != MattressCateId).ToList();
                    return lt;
                }
                return null;
            }
        }
        public int SuppliesOthersTotal
        {
            get
            {
                int v = 0;
                if (ltSuppliesOthers != null && ltSuppliesOthers.Count > 0)
                    v = ltSuppliesOthers.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        if (o.ltSuppliesOthers != null)
                            v += o.ltSuppliesOthers.Sum(s => s.UnitPrice * o.PeriodQty * s.Qty);
                    }
                }
                return v;
            }
        }

        //員購(舊購、加購)區分床租或氣墊床：
        public List<SubDetail> ltAdditionsMattress
        {
            get
            {
                if (ltAdditions != null)
                {
                    var lt = ltAdditions.Where(o => o.CategoryId == MattressCateId).ToList();
                    return lt;
                }
                return null;
            }
        }
        /// <summary>
        /// Priced like AdditionsTotal with no period factor; together with AdditionsOthersTotal it
        /// equals AdditionsTotal.
        /// </summary>
        public int AdditionsMattressTotal
        {
            get
            {
                int v = 0;
                if (ltAdditionsMattress != null && ltAdditionsMattress.Count > 0)
                    v = ltAdditionsMattress.Sum(o => o.UnitPrice * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        if (o.ltAdditionsMattress != null)
                            v += o.ltAdditionsMattress.Sum(o => o.UnitPrice * o.Qty);
                    }
                }
                return v;
            }
        }
        /// <summary>
        /// Complement of ltAdditionsMattress; a fresh list is built on every read, so callers
        /// should keep the result if they use it repeatedly.
        /// </summary>
        public List<SubDetail> ltAdditionsOthers
        {
            get
            {
                if (ltAdditions != null)
                {
                    var lt = ltAdditions.Where(o => o.CategoryId != MattressCateId).ToList();
                    return lt;
                }
                return null;
            }
        }
        public int AdditionsOthersTotal
        {
            get
            {
                int v = 0;
                if (ltAdditionsOthers != null && ltAdditionsOthers.Count > 0)
                    v = ltAdditionsOthers.Sum(o => o.UnitPrice * o.Qty);
                if (ltRenews != null && ltRenews.Count > 0)
                {
                    foreach (var o in ltRenews)
                    {
                        if (o.ltAdditionsOthers != null)
                            v += o.ltAdditionsOthers.Sum(o => o.UnitPrice * o.Qty);
                    }
                }
                return v;
            }
        }

        //IsCodFee => -諸費用、IsCodFreight => -運費和同樓層費用
        public bool IsCodConsumableFee { get; set; }
        public bool IsCodFreight { get; set; }
        //<未稅> IsCodFee => -諸費用、IsCodFreight => -運費和同樓層費用
        public int Total
        {
            get
            {
                // Sums SubTotal, Deposit × Qty, SuppliesTotal and AdditionsTotal, then adds
                // ConsumableFee × Qty unless IsCodConsumableFee is set; Freightage is not part of
                // it. Deposit and ConsumableFee use only this line's values, so renewal lines
                // reach Total only through the three subtotals. Example: SubTotal 800, Deposit
                // 500, Qty 2 and ConsumableFee 50 give 800 + 1000 + 100 = 1900 with no supplies or
                // additions.
                var v = SubTotal + Deposit * Qty + SuppliesTotal + AdditionsTotal;
                if (!IsCodConsumableFee) //租借才須加入消耗品
                    v += ConsumableFee * Qty;
                return v;
            }
        }

        public DateTime CreateDatetime { get; set; }
        public DateTime? ModifyDatetime { get; set; }
        public string CreatorName { get; set; }
        public string ModifierName { get; set; }
        public List<DetailStock> Stocks { get; set; }
        //暫用：為了組包時，判斷是否被選為：在庫，不影響前端
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// A child product line under a DetailItem. Its CategoryId drives the mattress split, and its
    /// UnitPrice and Qty feed the parent's supply and addition totals.
    /// </summary>
    public class SubDetail
    {
        public long Id { get; set; }
        public long OriginalId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string CoverImage { get; set; }
        public long CategoryId { get; set; }
        public int UnitPrice { get; set; }
        public int BundleQty { get; set; }
        //应用于新租贷订单
        public int Qty { get; set; }
        //子商品跟主商品同訂價值期，以主商品為主，故不需要儲存此數值
        public int EN_PeriodType { get; set; }
        public int EN_BuyType { get; set; }
        public List<DetailStock> Stocks { get; set; }
        public int EN_Status { get; set; }
        public Enums.OrderDetail.Status Status { get { return (Enums.OrderDetail.Status)Enum.Parse(typeof(Enums.OrderDetail.Status), EN_Status.ToString()); } }
        public string StatusString { get { return this.Status.ToString(); } }
        public int EN_Recovery { get; set; }
        public int EN_RenewCharged { get; set; }
        public long? RefOrderId { get; set; }
        public string RefOrderNum { get; set; }
    }

    /// <summary>
    /// One stock unit assigned to a line or child line, identified by StockId and PropertyNo.
    /// </summary>
    public class DetailStock
    {
        public long StockId { get; set; }
        public string PropertyNo { get; set; }
        public int EN_BuyType { get; set; }
        public short Status { get; set; }
        //暫用：為了組包時，判斷是否被選為：在庫、庫存，及儲存時判斷是否存檔
        public bool IsChecked { get; set; }
        //組包時設定，前端不須提供：
        public int? SetNo { get; set; }
    }
    #endregion

    #region TransformTo
    /// <summary>
    /// Groups the conversions that produce entities from order data.
    /// </summary>
    public class TransformTo
    {
        /// <summary>
        /// Builds child Entities.OrderDetail rows for one main order line. Set MainOrderDetailObj
        /// and ltRelationsAll, all known product relations, plus the per-type cart lists before
        /// calling. OrderMainObj may be null, which only turns off the order-level rules for period
        /// type and cost.
        /// </summary>
        public class Create
        {
            public Entities.OrderMain OrderMainObj { get; set; }
            public Entities.OrderDetail MainOrderDetailObj { get; set; }
            /// <summary>
            /// Children in this category inherit the main line's SeatWidthAttrId.
            /// </summary>
            public long WheelchairCateId { get; set; }

            //子商品關聯資料
            public List<ProductRelation.ListItem> ltRelationsAll { get; set; }
            //以下主商品請留null(效能問題)：
            public List<ProductRelation.ListItem> ltRelationsGifts { get; set; }
            public List<ProductRelation.ListItem> ltRelationsBundles { get; set; }
            public List<ProductRelation.ListItem> ltRelationsSupplies { get; set; }
            public List<ProductRelation.ListItem> ltRelationsAdditions { get; set; }

            /// <summary>
            /// When true, children get ParentOrderDetailId -1 instead of the main line's Id, while
            /// ParentProductId still points to the main product.
            /// </summary>
            public bool FlattenParentProductId { get; set; }

            /// <summary>
            /// When true, every child is written with UnitPrice 0 instead of the relation's price.
            /// </summary>
            public bool IsStoreDisplayMain { get; set; }
            /// <summary>
            /// For one buy type, checks each cart child against the main product's relations and
            /// builds one entity per valid child. It returns an empty list, not null, when
            /// ltRelationsAll is null, when the cart list for that buy type is null, or when every
            /// computed Qty is zero or below.
            /// </summary>
            private List<ZendeVio.Core.Entities.OrderDetail> ltRelationOrderDetails(Enums.OrderDetail.BuyType enBuyType)
            {
                List<ZendeVio.Core.Entities.OrderDetail> ltNewRelationOrderDetails = new List<ZendeVio.Core.Entities.OrderDetail>();
                if (ltRelationsAll != null)
                {
                    // Keeps only relations whose MainProductId is the main line's product and
                    // whose EN_RelationType pairs with the requested buy type: 贈送_耗材 with 贈品,
                    // 租借_組合品 with 組合品, 加租_配件耗材 with 耗材, and 加購 with 加購. Any other buy type matches
                    // nothing.
                    var ltRelations = this.ltRelationsAll
                                      .Where(o =>
                                            {
                                                if (o.MainProductId == this.MainOrderDetailObj.ProductId)
                                                {
                                                    if (enBuyType == Enums.OrderDetail.BuyType.贈送_耗材 && o.EN_RelationType == (int)Enums.ProductRelation.RelationType.贈品)
                                                        return true;
                                                    if (enBuyType == Enums.OrderDetail.BuyType.租借_組合品 && o.EN_RelationType == (int)Enums.ProductRelation.RelationType.組合品)
                                                        return true;
                                                    if (enBuyType == Enums.OrderDetail.BuyType.加租_配件耗材 && o.EN_RelationType == (int)Enums.ProductRelation.RelationType.耗材)
                                                        return true;
                                                    if (enBuyType == Enums.OrderDetail.BuyType.加購 && o.EN_RelationType == (int)Enums.ProductRelation.RelationType.加購)
                                                        return true;
                                                }
                                                return false;
                                            })
                                      .ToList();

                    // Picks the cart list for the buy type. For any buy type outside the four it
                    // stays null, and the method returns an empty list.
                    List<ProductRelation.ListItem> ltProductRelations = null;
                    if (enBuyType == Enums.OrderDetail.BuyType.贈送_耗材)
                        ltProductRelations = this.ltRelationsGifts;
                    if (enBuyType == Enums.OrderDetail.BuyType.租借_組合品)
                        ltProductRelations = this.ltRelationsBundles;
                    if (enBuyType == Enums.OrderDetail.BuyType.加租_配件耗材)
                        ltProductRelations = this.ltRelationsSupplies;
                    if (enBuyType == Enums.OrderDetail.BuyType.加購)
                        ltProductRelations = this.ltRelationsAdditions;
                    if (ltProductRelations != null)
                    {
                        foreach (var cartRelationItem in ltProductRelations)
                        {
                            // Matches by ProductId only and takes the first relation if several
                            // share it. A cart item with no match throws RelationErrorCart after a
                            // Su.Debug.AppendLog call, so the whole call fails and no partial list
                            // is returned.
                            var r = ltRelations.FirstOrDefault(o => o.ProductId == cartRelationItem.ProductId);
                            if (r == null)
                            {
                                Su.Debug.AppendLog($"======Core.Models.OrderDetail.ltRelationOrderDetails======ASE.RelationErrorCart, 關聯商品錯誤（子項不屬於主品-{enBuyType}）, 主品 {this.MainOrderDetailObj.ProductId}, 子項 {cartRelationItem.ProductId}", true);
                                throw new Middlewares.CustomException<Enums.ApiStatus>(Enums.ApiStatus.ApiStatusEnum.RelationErrorCart);
                            }
                            // These assignments change the relation item inside ltRelationsAll and
                            // the caller's cart item, so the effects last after the call. The
                            // relation records the buy type and the main line's period type, and
                            // the cart item receives the relation's product type and recovery
                            // value.
                            r.EN_BuyType = (int)enBuyType;
                            r.EN_PeriodType = this.MainOrderDetailObj.EN_PeriodType;
                            cartRelationItem.EN_ProductType = r.EN_ProductType;
                            cartRelationItem.EN_Recovery = r.EN_Recovery;

                            // A new child starts with OriginalId -1, no freight type, zero fees
                            // and deposit, the main line's order, status and dates, and
                            // EN_PeriodType -1 until the check below.
                            Entities.OrderDetail rentObj = new Entities.OrderDetail()
                            {
                                OrderId = MainOrderDetailObj.OrderId,
                                OriginalId = -1,
                                ParentProductId = MainOrderDetailObj.ProductId,
                                ParentOrderDetailId = (FlattenParentProductId ? -1 : MainOrderDetailObj.Id),//盤點使用子品pid對母品pid，ngroup父/子階層展示
                                ProductId = r.ProductId,
                                ProductCode = r.ProductCode,
                                ProductName = r.ProductName,
                                CoverImage = r.CoverImage,
                                FreightTypeId = -1, //无效（主品才有）
                                EN_PeriodType = -1,//無效（主品才有）
                                UnitPrice = (IsStoreDisplayMain ? 0 : r.UnitPrice),//探視要傳0(前端只有電腦售價)
                                ConsumableFee = 0, //無效（主品才有）
                                Deposit = 0, //無效（主品才有）
                                DeliveryFreightage = 0, //無效（主品才有）
                                TakebackFreightage = 0, //無效（主品才有）
                                EN_Status = MainOrderDetailObj.EN_Status, //主商品同狀態
                                EN_RenewStatus = (int)Enums.OrderDetail.RenewStatus.未確認, //無效（主品才有）
                                EN_BuyType = (int)enBuyType,
                                StartDate = MainOrderDetailObj.StartDate,
                                EndDate = MainOrderDetailObj.EndDate,
                            };
                            // The period type is copied from the main line when the order is 客人租用,
                            // or for any buy type other than 贈送_耗材 and 加購. A gift or addition on
                            // an order that is not 客人租用, or with no OrderMainObj, keeps -1.
                            if ((this.OrderMainObj != null && this.OrderMainObj.EN_RentedFor == (int)Enums.OrderMain.RentedFor.客人租用) ||
                                (rentObj.EN_BuyType != (int)Enums.OrderDetail.BuyType.贈送_耗材 && rentObj.EN_BuyType != (int)Enums.OrderDetail.BuyType.加購))
                                rentObj.EN_PeriodType = MainOrderDetailObj.EN_PeriodType;//子商品跟主商品同訂價值期，以主商品為主
                            // Cost is copied only for a 純銷售 order whose EN_RentedFor is 訂購;
                            // otherwise it is not set here.
                            if (this.OrderMainObj != null && this.OrderMainObj.EN_Source == (int)Enums.OrderMain.Source.純銷售 && this.OrderMainObj.EN_RentedFor == (int)Enums.OrderMain.RentedFor.訂購)
                                rentObj.Cost = r.Cost;//訂購成本
                            // Only children in WheelchairCateId take the seat width, which may be
                            // null.
                            if (r.CategoryId == this.WheelchairCateId)
                                rentObj.SeatWidthAttrId = MainOrderDetailObj.SeatWidthAttrId; //舊訂單可能會null
                                                                                              //組合品數量/加購商品數量
                            if (rentObj.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_組合品 || rentObj.EN_BuyType == (int)Enums.OrderDetail.BuyType.贈送_耗材)
                                rentObj.Qty = this.MainOrderDetailObj.Qty * r.BundleQty;
                            else
                                rentObj.Qty = cartRelationItem.BuyQty;
                            // Bundle and gift children scale with the main line: main Qty 2 and
                            // BundleQty 3 give 6. Supplies and additions take the cart's BuyQty as
                            // it is. A child whose Qty is 0 or below, for example from BundleQty
                            // 0, is left out.
                            if (rentObj.Qty > 0)
                                ltNewRelationOrderDetails.Add(rentObj);
                        }
                    }
                }
                return ltNewRelationOrderDetails;
            }
            /// <summary>
            /// Builds children for one buy type; each call repeats the write-backs into the
            /// relation and cart items.
            /// </summary>
            public List<Entities.OrderDetail> GetRelationOrderDetails(Enums.OrderDetail.BuyType enBuyType)
            {
                var ltNewRelationOrderDetails = ltRelationOrderDetails(enBuyType);
                return ltNewRelationOrderDetails;
            }
            /// <summary>
            /// Builds all four kinds in a fixed order, gifts, bundles, supplies and additions, so
            /// the result is grouped by type in that order. An invalid cart item in any group
            /// throws and discards the groups already built.
            /// </summary>
            public List<Entities.OrderDetail> GetRelationOrderDetails()
            {
                List<Entities.OrderDetail> ltNewOrderDetails = new List<Entities.OrderDetail>();
                var ltNewRelationOrderDetails = ltRelationOrderDetails(Enums.OrderDetail.BuyType.贈送_耗材);
                if (ltNewRelationOrderDetails != null)
                    ltNewOrderDetails.AddRange(ltNewRelationOrderDetails);
                ltNewRelationOrderDetails = ltRelationOrderDetails(Enums.OrderDetail.BuyType.租借_組合品);
                if (ltNewRelationOrderDetails != null)
                    ltNewOrderDetails.AddRange(ltNewRelationOrderDetails);
                ltNewRelationOrderDetails = ltRelationOrderDetails(Enums.OrderDetail.BuyType.加租_配件耗材);
                if (ltNewRelationOrderDetails != null)
                    ltNewOrderDetails.AddRange(ltNewRelationOrderDetails);
                ltNewRelationOrderDetails = ltRelationOrderDetails(Enums.OrderDetail.BuyType.加購);
                if (ltNewRelationOrderDetails != null)
                    ltNewOrderDetails.AddRange(ltNewRelationOrderDetails);
                return ltNewOrderDetails;
            }
        }
    }
    #endregion
}
