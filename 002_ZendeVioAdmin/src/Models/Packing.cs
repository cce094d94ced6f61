/*
 * Shapes the data for the admin shipment screens: a filter and paging request for listing
 * shipments, shipment and stock payloads, flat rows for export, and a read model that totals the
 * money on one shipment. ShipPackingItem is the only type with logic. Its computed properties read
 * the OrderDetails, OemDetails and SaleDetails lists each time they are accessed and cache
 * nothing. The two COD flags route ConsumableFee and Freightage either into Total or into CodFee
 * and CodInfo. Each EN_ integer is turned into its enum name through the aliases declared here.
 */
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.OrderDetail;
using type = ZendeVio.Core.Enums.Packing.Type;
using status = ZendeVio.Core.Enums.Packing.Status;
using orderType = ZendeVio.Core.Enums.OrderMain.Type;
using payMethod = ZendeVio.Core.Enums.OrderMain.PayMethod;
using rentedFor = ZendeVio.Core.Enums.OrderMain.RentedFor;
using source = ZendeVio.Core.Enums.OrderMain.Source;
using shippingMethod = ZendeVio.Core.Enums.OrderMain.ShippingMethod;

namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// Holds no state of its own. It only groups the nested Input and Output shapes so callers can
    /// refer to them as Packing.Input.X and Packing.Output.X.
    /// </summary>
    public class Packing
    {
        public Packing()
        {
        }

        /// <summary>
        /// Request-side shapes. Despite the name, this also holds the export row types, which are
        /// filled on the server and handed out.
        /// </summary>
        public class Input
        {
            public Input()
            {
            }

            /// <summary>
            /// 取得出貨列表
            /// </summary>
            public class GetShipList
            {
                /// <summary>
                /// 單號編號
                /// </summary>
                public int? PackingId { get; set; }
                /// <summary>
                /// 出貨期間
                /// </summary>
                public DateTime? StartDate { get; set; }
                /// <summary>
                /// 出貨期間
                /// </summary>
                public DateTime? EndDate { get; set; }
                /// <summary>
                /// 出貨單號
                /// <para>要搜尋的</para>
                /// </summary>
                public string? PackingNum { get; set; }
                /// <summary>
                /// 出貨單號(多個)
                /// <para>不是來搜尋的</para>
                /// <para>單個匯出Excel</para>
                /// </summary>
                public List<string>? ltPackingNums { get; set; }
                /// <summary>
                /// 訂單編號
                /// </summary>
                public string? OrderNum { get; set; }
                /// <summary>
                /// 關鍵字 姓名|手機號碼|地  址
                /// </summary>
                public string? Keyword { get; set; }
                /// <summary>
                /// 財產編號
                /// </summary>
                public string? PropertyNo { get; set; }
                /// <summary>
                /// 物流状态
                /// </summary>
                public int PackingStatuss { get; set; }

                #region 出貨日期的RANGE
                /// <summary>
                /// 出貨日期
                /// </summary>
                public DateTime? ShippingStartDate { get; set; }
                /// <summary>
                /// 出貨日期
                /// </summary>
                public DateTime? ShippingEndDate { get; set; }
                #endregion

                #region 訂單類別
                /// <summary>
                /// 訂單來源
                /// </summary>
                public List<int> Sources { get; set; }
                #endregion

                #region 租用因素
                /// <summary>
                /// 租用因素
                /// </summary>
                public List<int> RentedFors { get; set; }
                #endregion

                #region 寄送方式
                /// <summary>
                /// 寄送方式
                /// </summary>
                public List<int> ShippingMethods { get; set; }
                #endregion

                #region 出貨場次
                /// <summary>
                /// 出貨場次
                /// </summary>
                public List<int> PackingTypes { get; set; }

                #endregion

                #region 通路系統編號
                /// <summary>
                /// OEM 合作夥伴的系統編號
                /// </summary>
                public long OemMarketId { get; set; }

                /// <summary>
                /// 通路系統編號
                /// </summary>
                public long MarketId { get; set; }

                /// <summary>
                /// 門市系統編號
                /// </summary>
                public long StoreId { get; set; }
                #endregion

                #region 只是出貨
                /// <summary>
                /// 只是配送
                /// </summary>
                public int? IsDeliveredOnly { get; set; }
                #endregion

                #region 分頁
                /// <summary>
                /// 要拿取的頁碼
                /// </summary>
                public int CurrentPage { get; set; }
                /// <summary>
                /// 單頁筆數
                /// </summary>
                public int PageSize { get; set; }
                #endregion
            }

            /// <summary>
            /// Pairs a shipment Id with its detail rows. Each detail row carries its own product
            /// ids, a product type code and the stock rows tied to that detail.
            /// </summary>
            public class ShipmentItem
            {
                public long Id { get; set; }
                public List<ShipmentDetailItem> OrderDetails { get; set; }
            }

            /// <summary>
            /// Keeps both ProductId and ParentProductId, so one detail can be matched either to its
            /// own product or to its parent.
            /// </summary>
            public class ShipmentDetailItem
            {
                public long Id { get; set; }
                public long ProductId { get; set; }
                public long ParentProductId { get; set; }
                public int EN_ProductType { get; set; }
                public List<DetailStock> Stocks { get; set; }
            }

            /// <summary>
            /// A flat export row. Dates are held as preformatted strings, and each enum is kept as
            /// its EN_ integer next to a ready-made display string. Freightage, ConsumableFee,
            /// IsCodConsumableFee, IsCodFreight, Total, CodInfo, CodFee and TotalSalePrice have the
            /// same names and types as the members of ShipPackingItem, so one row can hold a
            /// snapshot of those computed values. The three nested lists use the slimmer export
            /// detail types.
            /// </summary>
            public class ExportListItem
            {
                public int EN_PackingType { get; set; }
                public string PackingTypeString { get; set; }

                public string PackingNum { get; set; }

                /// <summary>
                /// These are strings rather than DateTime. Whoever fills the row picks the format,
                /// and QcDate, ShippingDate and ReceivedDate may be empty because their
                /// ShipPackingItem counterparts are nullable.
                /// </summary>
                public string ScheduleDate { get; set; }
                public string QcDate { get; set; }
                public string ShippingDate { get; set; }
                public string ReceivedDate { get; set; }

                public string StatusString { get; set; }

                public string OrderNum { get; set; }

                public string Receiver { get; set; }
                public string Mobile { get; set; }

                public int EN_ShippingMethod { get; set; }
                public string ShippingMethodString { get; set; }
                public long? DeliveryStoreId { get; set; }
                public string DeliveryStoreName { get; set; }
                public string DeliveryStoreAddress { get; set; }
                public string County { get; set; }
                public string City { get; set; }
                public string Address { get; set; }

                public int EN_PayMethod { get; set; }
                public int EN_RentedFor { get; set; }

                public string SourceString { get; set; }
                public string RentedForString { get; set; }
                public string OwnerStoreName { get; set; }

                public List<ExportOrderDetailItem> OrderDetails { get; set; }

                public decimal Freightage { get; set; }

                /// <summary>
                /// ConsumableFee stays an int while Freightage, Total and CodFee are decimal,
                /// matching the types in ShipPackingItem.
                /// </summary>
                public int ConsumableFee { get; set; }
                public bool IsCodConsumableFee { get; set; }
                public bool IsCodFreight { get; set; }
                public decimal Total { get; set; }
                public string CodInfo { get; set; }
                public decimal CodFee { get; set; }

                public string OemMarketName { get; set; }
                public List<ExportOemDetailItem> OemDetails { get; set; }

                public decimal TotalSalePrice { get; set; }
                public List<ExportSaleDetailItem> SaleDetails { get; set; }
            }

            /// <summary>
            /// Keeps only the quantity, product code and product ids of an order detail for export.
            /// Prices and fees are reported once at row level, not per line.
            /// </summary>
            public class ExportOrderDetailItem
            {
                public int Qty { get; set; }
                public string ProductCode {  get; set; }
                public long ParentProductId { get; set; }
                public long ProductId { get; set; }


            }

            /// <summary>
            /// Export form of an OEM line: product, code and quantity only.
            /// </summary>
            public class ExportOemDetailItem
            {
                public long ProductId { get; set; }
                public string ProductCode { get; set; }
                public int Qty { get; set; }
            }

            /// <summary>
            /// Export form of a sales line. UnitPrice and Qty are kept so that TotalSalePrice on
            /// the row can be checked against them.
            /// </summary>
            public class ExportSaleDetailItem
            {
                public long ProductId { get; set; }
                public string ProductCode { get; set; }
                public int UnitPrice { get; set; }
                public int Qty { get; set; }
            }
        }

        public class Output
        {
            public Output()
            {
            }


            /// <summary>
            /// One shipment for display. It merges packing fields, order header fields, the
            /// delivery address and three detail lists (rental OrderDetails, OemDetails,
            /// SaleDetails). Every money property is computed on read, so changing a list or a COD
            /// flag changes the totals at once.
            /// </summary>
            public class ShipPackingItem
            {
                public long Id { get; set; }
                public int EN_PackingType { get; set; }
                /// <summary>
                /// Enum.Parse on the integer's string form accepts any number. A value not defined
                /// in the enum, such as 99, comes back as the digits "99" and does not throw. The
                /// other *String properties below use the same round trip.
                /// </summary>
                public string PackingTypeString => ((type)Enum.Parse(typeof(type), EN_PackingType.ToString())).ToString();
                public long OrderMainId { get; set; }
                public string PackingNum { get; set; }
                public DateTime ScheduleDate { get; set; }
                public DateTime? QcDate { get; set; }
                public DateTime? ShippingDate { get; set; }
                public string Receipts { get; set; }
                public DateTime? ReceivedDate { get; set; }
                public int EN_Status { get; set; }
                public string StatusString => ((status)Enum.Parse(typeof(status), EN_Status.ToString())).ToString();
                public int Is_CarryBed { get; set; }
                public string Memo { get; set; }
                public long? CancelApplyMarketId { get; set; }
                public DateTime? CancelApplyDatetime { get; set; }
                public long? CancelConfirmMarketId { get; set; }
                public DateTime? CancelConfirmDatetime { get; set; }

                public string Receiver { get; set; }
                public string Mobile { get; set; }
                public long? DeliveryStoreId { get; set; }
                public string ZipCode { get; set; }
                public string County { get; set; }
                public string City { get; set; }
                public string Address { get; set; }

                public int EN_OrderMainType { get; set; }
                public string OrderMainTypeString => ((orderType)Enum.Parse(typeof(orderType), EN_OrderMainType.ToString())).ToString();

                public string OrderNum { get; set; }
                public string TenantName { get; set; }
                public string TenantMobile { get; set; }
                public string Email { get; set; }
                public int EN_ShippingMethod { get; set; }
                public string ShippingMethodString => ((shippingMethod)Enum.Parse(typeof(shippingMethod), EN_ShippingMethod.ToString())).ToString();
                public int EN_PayMethod { get; set; }
                public string PayMethodString => ((payMethod)Enum.Parse(typeof(payMethod), EN_PayMethod.ToString())).ToString();

                public int EN_RentedFor { get; set; }
                public string RentedForString => ((rentedFor)Enum.Parse(typeof(rentedFor), EN_RentedFor.ToString())).ToString();
                public int EN_Source { get; set; }
                public string SourceString => ((source)Enum.Parse(typeof(source), EN_Source.ToString())).ToString();
                public long? OwnerStoreId { get; set; }
                public string Remark { get; set; }

                /// <summary>
                /// Feeds Freightage (for type.租賃 only), SubTotal, ConsumableFee, Deposit,
                /// SuppliesTotal and AdditionsTotal. A null list makes each of them 0.
                /// </summary>
                public List<DetailItem> OrderDetails { get; set; }
                public List<Core.Entities.OrderOther> OrderOthers { get; set; }

                /// <summary>
                /// Only rental (租賃) shipments sum freight from their order details and only
                /// OEM (代工) shipments use OemFreightage; every other packing type reports zero
                /// freight.
                /// </summary>
                public decimal Freightage
                {
                    // Example: with type.租賃 and detail freights of 150 and 80, the result is 230.
                    // With type.代工 and OemFreightage 120, the result is 120 whatever OrderDetails
                    // holds, because Total is assigned, not added to.
                    get
                    {
                        decimal Total = 0;

                        if (EN_PackingType == (int)type.租賃)
                        {
                            if (OrderDetails != null)
                                Total += OrderDetails.Sum(o => o.Freightage);
                        }
                        else if (EN_PackingType == (int)type.代工)
                        {
                            //加入產品銷售項目運費成本加總
                            Total = OemFreightage;
                        }

                        return Total;
                    }
                }
                /// <summary>
                /// Adds each detail's SubTotal as it is, with no multiplication by Qty, so the
                /// per-detail value is taken to be a line total already.
                /// </summary>
                public int SubTotal
                {
                    get
                    {
                        if (OrderDetails != null)
                            return OrderDetails.Sum(o => o.SubTotal);
                        return 0;
                    }
                }

                /// <summary>
                /// Unlike SubTotal, this multiplies a per-unit fee by Qty. Example: details (fee
                /// 50, Qty 2) and (fee 30, Qty 1) give 100 + 30 = 130.
                /// </summary>
                public int ConsumableFee
                {
                    get
                    {
                        if (OrderDetails != null)
                            return OrderDetails.Sum(o => o.ConsumableFee * o.Qty);
                        return 0;
                    }
                }
                /// <summary>
                /// Per-unit deposit times Qty, summed the same way as ConsumableFee.
                /// </summary>
                public int Deposit
                {
                    get
                    {
                        if (OrderDetails != null)
                            return OrderDetails.Sum(o => o.Deposit * o.Qty);
                        return 0;
                    }
                }
                /// <summary>
                /// Summed as per-detail totals without Qty, like SubTotal.
                /// </summary>
                public int SuppliesTotal
                {
                    get
                    {
                        if (OrderDetails != null)
                            return OrderDetails.Sum(o => o.SuppliesTotal);
                        return 0;
                    }
                }
                /// <summary>
                /// Summed as per-detail totals without Qty. Part of the base that Total always
                /// includes.
                /// </summary>
                public int AdditionsTotal
                {
                    get
                    {
                        if (OrderDetails != null)
                            return OrderDetails.Sum(o => o.AdditionsTotal);
                        return 0;
                    }
                }
                /// <summary>
                /// Each flag moves its fee out of Total and into CodFee and CodInfo, so the amount
                /// is never counted in both.
                /// </summary>
                public bool IsCodConsumableFee { get; set; }
                public bool IsCodFreight { get; set; }
                /// <summary>
                /// Base = SubTotal + Deposit + SuppliesTotal + AdditionsTotal. Each fee is added
                /// only when its COD flag is false. Example: base 1500, ConsumableFee 200 with
                /// IsCodConsumableFee true, Freightage 300 with IsCodFreight false: Total = 1500 +
                /// 300 = 1800. TotalSalePrice is not part of this sum.
                /// </summary>
                public decimal Total
                {
                    get
                    {
                        decimal total = (decimal)(this.SubTotal + this.Deposit + this.SuppliesTotal + this.AdditionsTotal);
                        if (!this.IsCodConsumableFee) total += this.ConsumableFee;
                        if (!this.IsCodFreight) total += this.Freightage;
                        return total;
                    }
                }
                /// <summary>
                /// The combined label is checked first, so the single labels only apply when one
                /// side is missing. A fee whose flag is set but whose amount is 0 gets no label. In
                /// the Total example, only the consumable fee is COD and positive, so the result is
                /// "(耗材費)".
                /// </summary>
                public string CodInfo
                {
                    get
                    {
                        if (this.IsCodConsumableFee && this.ConsumableFee > 0 && this.IsCodFreight && this.Freightage > 0) return "(耗材費+運費)";
                        else if (this.IsCodConsumableFee && this.ConsumableFee > 0) return "(耗材費)";
                        else if (this.IsCodFreight && this.Freightage > 0) return "(運費)";
                        return "";

                    }
                }
                /// <summary>
                /// Adds each flagged fee without the &gt; 0 check that CodInfo uses. Total + CodFee
                /// therefore always equals the base plus ConsumableFee plus Freightage. In the
                /// Total example, CodFee = 200 and 1800 + 200 = 2000.
                /// </summary>
                public decimal CodFee
                {
                    get
                    {
                        decimal total = 0;
                        if (this.IsCodConsumableFee) total += this.ConsumableFee;
                        if (this.IsCodFreight) total += this.Freightage;
                        return total;
                    }
                }

                public long? OemMarketId { get; set; }
                /// <summary>
                /// Freightage returns this only when EN_PackingType is type.代工. For every other
                /// packing type it is ignored.
                /// </summary>
                public decimal OemFreightage { get; set; }
                public List<Oem.OrderDetail.Output.Item> OemDetails { get; set; }
                /// <summary>
                /// True when OemDetails is null, empty, or no item has any stock rows. It turns
                /// false as soon as one item still holds a stock. It reads Stocks.Count on each
                /// item, so every item needs a non-null Stocks list.
                /// </summary>
                public bool IsRecycled
                {
                    get
                    {
                        if (OemDetails != null)
                            return OemDetails.Where(o => o.Stocks.Count > 0).Count() == 0;
                        return true;
                    }
                }

                public List<PackingSaleOrder.Detail.Item> SaleDetails { get; set; }

                /// <summary>
                /// Sums UnitPrice * Qty over SaleDetails, giving 0 for null or empty. Example: 2
                /// units at 300 and 1 at 450 give 1050. This sales total is kept apart from Total.
                /// </summary>
                public decimal TotalSalePrice
                {
                    get
                    {
                        if (SaleDetails != null && SaleDetails.Count > 0)
                        {
                            return SaleDetails.Sum(o => o.UnitPrice * o.Qty);
                        }
                        return 0;
                    }
                }
            }
        }
    }
}
