/*
 * Defines the filter and result models behind the admin reports: rental performance, maintenance
 * status by week, store rent and freight statements with invoice content, per-user and per-order
 * balances, monthly operating revenue and sales orders. Query classes only carry filter and paging
 * values. Result rows hold integer enum codes and raw amounts, and their read-only properties
 * derive display text and money totals from those values each time they are read, so the plain
 * properties must be filled before any derived one is read. Larger results are composed by
 * nesting: order summaries reuse SummaryObj, order views combine detail, other-charge and summary
 * objects, and invoices total their items.
 */
namespace ZendeVio.Admin.Models
{
    using ZendeVio.Admin.Models;
    using ZendeVio.Core.Entities;
    using ZendeVio.Core.Enums;
    using ZendeVio.Core.Helpers;
    using ZendeVio.Core.Models;
    using static ZendeVio.Core.Models.OrderDetail;
    using static ZendeVio.Core.Models.Stock;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using EnOrderMain = ZendeVio.Core.Enums.OrderMain;
    using EnOrderDetail = ZendeVio.Core.Enums.OrderDetail;
    using EnOrderOther = ZendeVio.Core.Enums.OrderOther;

    /// <summary>
    /// 報表
    /// </summary>
    public class Report
    {
        /// <summary>
        /// 出租實績表
        /// </summary>
        public class Rental
        {
            /// <summary>
            /// 查詢條件
            /// </summary>
            public class Query
            {
                /// <summary>
                /// 訂單類型列表
                /// </summary>
                public List<int> Types { get; set; }

                /// <summary>
                /// 訂單來源列表
                /// </summary>
                public List<int> Sources { get; set; }

                /// <summary>
                /// 使用者列表
                /// </summary>
                public List<int> RentedFors { get; set; }

                /// <summary>
                /// 市場ID
                /// </summary>
                [Display(Name = "市場")]
                public long MarketId { get; set; }

                /// <summary>
                /// 門市ID
                /// </summary>
                [Display(Name = "門市")]
                public long StoreId { get; set; }

                /// <summary>
                /// 物流方式資料
                /// </summary>
                public List<int> ShippingMethods { get; set; }

                /// <summary>
                /// 成交類型列表
                /// </summary>
                public List<int> BuyTypes { get; set; }

                /// <summary>
                /// 父分類ID
                /// </summary>
                [Display(Name = "大分類")]
                public long ParentCateId { get; set; }

                /// <summary>
                /// 分類ID
                /// </summary>
                [Display(Name = "分類")]
                public long CategoryId { get; set; }

                /// <summary>
                /// 明細訂單狀態資料
                /// </summary>
                public List<int> DetailStatuss { get; set; }

                /// <summary>
                /// 付款方式列表
                /// </summary>
                public List<int> PayMethods { get; set; }

                /// <summary>
                /// 付款狀態列表
                /// </summary>
                public List<int> PaymentStatuss { get; set; }

                /// <summary>
                /// 訂單成立起日
                /// </summary>
                [Display(Name = "訂單成立起日")]
                public DateTime? CreateDateS { get; set; }

                /// <summary>
                /// 訂單成立迄日
                /// </summary>
                [Display(Name = "訂單成立迄日")]
                public DateTime? CreateDateE { get; set; }

                /// <summary>
                /// 關鍵字
                /// </summary>
                [Display(Name = "關鍵字")]
                public string Keyword { get; set; }

                /// <summary>
                /// 訂單租賃起始起日
                /// </summary>
                [Display(Name = "租期起始日起")]
                public DateTime? RentalStartDateS { get; set; }

                /// <summary>
                /// 訂單租賃起始迄日
                /// </summary>
                [Display(Name = "租期起始日迄")]
                public DateTime? RentalStartDateE { get; set; }

                /// <summary>
                /// 訂單租賃結束起日
                /// </summary>
                [Display(Name = "租期結束日起")]
                public DateTime? RentalEndDateS { get; set; }

                /// <summary>
                /// 訂單結束迄日
                /// </summary>
                [Display(Name = "租賃結束日迄")]
                public DateTime? RentalEndDateE { get; set; }

                /// <summary>
                /// 送修狀況
                /// </summary>
                [Display(Name = "送修狀況")]
                public int Verified { get; set; }

                /// <summary>
                /// 配送狀況
                /// </summary>
                [Display(Name = "配送狀況")]
                public int FreightVerified { get; set; }

                /// <summary>
                /// Paging values travel with the filters. Nothing in this model checks them or
                /// gives them defaults, so an unset value stays 0.
                /// </summary>
                public int CurrentPage { get; set; }

                public int PageSize { get; set; }
            }

            /// <summary>
            /// 結果集
            /// </summary>
            public class Result
            {
                /// <summary>
                /// 查詢結果集－項目
                /// </summary>
                public class ListItem
                {
                    /// <summary>
                    /// Each row holds order-level fields (number, tenant, payment, shipping,
                    /// invoice) next to detail-level fields further down (product, category, rental
                    /// dates, fees), plus the order's other charges and stock items.
                    /// </summary>
                    public long OrderId { get; set; }
                    public string OrderNum { get; set; }
                    public int EN_Type { get; set; }

                    public String TypeString
                    {
                        get
                        {
                            // Every *String property here follows the same pattern: the stored int
                            // is turned into text and parsed back into the enum, and the member
                            // name is returned. Enum.Parse accepts a numeric string even when no
                            // member has that value, so an unknown code does not throw and comes
                            // back as its digits, for example "99".
                            EnOrderMain.Type type = (EnOrderMain.Type)Enum.Parse(typeof(EnOrderMain.Type), EN_Type.ToString());
                            return type.ToString();
                        }
                    }
                    public string TenantName { get; set; }
                    public string TenantMobile { get; set; }
                    public string Email { get; set; }
                    public int EN_RentedFor { get; set; }

                    /// <summary>
                    /// A typed view of EN_RentedFor. RentedForString reads through it, so both
                    /// always agree and both parse again on every read.
                    /// </summary>
                    public EnOrderMain.RentedFor RentedFor
                    {
                        get { return (EnOrderMain.RentedFor)Enum.Parse(typeof(EnOrderMain.RentedFor), EN_RentedFor.ToString()); }
                    }

                    public string RentedForString
                    {
                        get { return RentedFor.ToString(); }
                    }

                    public int EN_PayMethod { get; set; }

                    public String PayMethodString
                    {
                        get
                        {
                            EnOrderMain.PayMethod type = (EnOrderMain.PayMethod)Enum.Parse(typeof(EnOrderMain.PayMethod), EN_PayMethod.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_ShippingMethod { get; set; }

                    public String ShippingMethodString
                    {
                        get
                        {
                            EnOrderMain.ShippingMethod type = (EnOrderMain.ShippingMethod)Enum.Parse(typeof(EnOrderMain.ShippingMethod), EN_ShippingMethod.ToString());
                            return type.ToString();
                        }
                    }
                    public string DeliveryReceiver { get; set; }
                    public string DeliveryMobile { get; set; }
                    public string DeliveryAddress { get; set; }
                    public string TakebackReceiver { get; set; }
                    public string TakebackMobile { get; set; }
                    public string TakebackAddress { get; set; }
                    public long OwnerStoreId { get; set; }
                    public string OwnerStoreName { get; set; }
                    public int EN_BillType { get; set; }

                    /// <summary>
                    /// Same typed-view pairing as RentedFor. BillTypeString is just this enum
                    /// value's name.
                    /// </summary>
                    public EnOrderMain.BillType BillType
                    {
                        get { return (EnOrderMain.BillType)Enum.Parse(typeof(EnOrderMain.BillType), EN_BillType.ToString()); }
                    }

                    public string BillTypeString
                    {
                        get { return BillType.ToString(); }
                    }
                    public int EN_InvoiceType { get; set; }

                    public EnOrderMain.InvoiceType InvoiceType
                    {
                        get { return (EnOrderMain.InvoiceType)Enum.Parse(typeof(EnOrderMain.InvoiceType), EN_InvoiceType.ToString()); }
                    }

                    public string InvoiceTypeString
                    {
                        get { return InvoiceType.ToString(); }
                    }
                    public string MobileBarcode { get; set; }
                    public string InvoiceTaxNo { get; set; }
                    public string InvoiceTitle { get; set; }
                    public string InvoiceReceiver { get; set; }
                    public string InvoiceMobile { get; set; }
                    public string InvoiceAddress { get; set; }
                    public int EN_PaymentStatus { get; set; }

                    public String PaymentStatusString
                    {
                        get
                        {
                            EnOrderMain.PaymentStatus type = (EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), EN_PaymentStatus.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_Source { get; set; }

                    public EnOrderMain.Source Source
                    {
                        get { return (EnOrderMain.Source)Enum.Parse(typeof(EnOrderMain.Source), EN_Source.ToString()); }
                    }

                    public string SourceString
                    {
                        get { return Source.ToString(); }
                    }
                    public string Remark { get; set; }
                    public DateTime CreateDatetime { get; set; }
                    public int EN_BuyType { get; set; }

                    /// <summary>
                    /// The typed value comes from Enum.Parse, but BuyTypeString below casts
                    /// EN_BuyType directly and hands it to EnumHelper.GetDisplayValue, so the label
                    /// need not match the enum member name.
                    /// </summary>
                    public EnOrderDetail.BuyType BuyType
                    {
                        get { return (EnOrderDetail.BuyType)Enum.Parse(typeof(EnOrderDetail.BuyType), EN_BuyType.ToString()); }
                    }

                    public string BuyTypeString
                    {
                        get { return EnumHelper<EnOrderDetail.BuyType>.GetDisplayValue((EnOrderDetail.BuyType)EN_BuyType); }
                    }
                    public long ProductId { get; set; }
                    public long? ParentCategoryId { get; set; }
                    public string ParentCategoryName { get; set; }
                    public long CategoryId { get; set; }
                    public string CategoryName { get; set; }
                    public string ProductCode { get; set; }
                    public long SeatWidthAttrId { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                    public int EN_PeriodType { get; set; }

                    public String PeriodTypeString
                    {
                        get
                        {
                            EnOrderDetail.PeriodType type = (EnOrderDetail.PeriodType)Enum.Parse(typeof(EnOrderDetail.PeriodType), EN_PeriodType.ToString());
                            return type.ToString();
                        }
                    }
                    public int UnitPrice { get; set; }
                    public int Qty { get; set; }
                    /// <summary>
                    /// Recomputed from the period type and the two dates on every read. Nothing
                    /// caches it, so changing StartDate or EndDate changes the count at once.
                    /// </summary>
                    public int PeriodQty
                    {
                        get
                        {
                            return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                        }
                    }
                    public int ConsumableFee { get; set; }
                    public int Deposit { get; set; }
                    public decimal Freightage { get; set; }
                    public int EN_DetailStatus { get; set; }

                    public String DetailStatusString
                    {
                        get
                        {
                            EnOrderDetail.Status type = (EnOrderDetail.Status)Enum.Parse(typeof(EnOrderDetail.Status), EN_DetailStatus.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_ShipPlace { get; set; }

                    public String ShipPlaceString
                    {
                        get
                        {
                            EnOrderDetail.ShipPlace type = (EnOrderDetail.ShipPlace)Enum.Parse(typeof(EnOrderDetail.ShipPlace), EN_ShipPlace.ToString());
                            return type.ToString();
                        }
                    }
                    public List<OtherItem> ltOthers { get; set; }

                    /// <summary>
                    /// Sums the Fee of every attached other item. A null list and an empty list
                    /// both give 0, so rows loaded without their other charges report no extra fee
                    /// instead of failing.
                    /// </summary>
                    public decimal OtherFee
                    {
                        get
                        {
                            if (ltOthers != null && ltOthers.Count > 0)
                                return ltOthers.Sum(o => o.Fee);
                            else
                                return 0;
                        }
                    }
                    /// <summary>
                    /// Stock entries for this detail row, typed as the core Stock.ListItem and not
                    /// the local ListItem, which shares the same short name.
                    /// </summary>
                    public List<ZendeVio.Core.Models.Stock.ListItem> ltStocks { get; set; }
                    /// <summary>
                    /// The repair-check code and its month are kept as a pair; FreightVerified and
                    /// FreightVerifiedMonth below do the same for freight. The Query's Verified and
                    /// FreightVerified ints filter on these.
                    /// </summary>
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                    public int EN_FreightVerified { get; set; }
                    public DateTime? FreightVerifiedMonth { get; set; }
                }

                /// <summary>
                /// 其他項目
                /// </summary>
                public class OtherItem
                {
                    public int EN_Type { get; set; }

                    public String TypeString
                    {
                        get
                        {
                            EnOrderOther.Type type = (EnOrderOther.Type)Enum.Parse(typeof(EnOrderOther.Type), EN_Type.ToString());
                            return type.ToString();
                        }
                    }
                    public decimal Fee { get; set; }
                }

                public class MarketItem
                {
                    public string Name { get; set; }
                    public List<StoreItem> List { get; set; }
                }

                public class StoreItem
                {
                    public string Name { get; set; }
                    public int Count { get; set; }
                }
            }
        }

        /// <summary>
        /// 維修狀況表
        /// </summary>
        public class Maintenance
        {
            /// <summary>
            /// Both dates are marked Required for model validation. Because they are non-nullable
            /// DateTime, an omitted value binds as DateTime.MinValue, and the attribute does not
            /// reject it.
            /// </summary>
            public class Query
            {
                [Required]
                [Display(Name = "查詢開始日")]
                public DateTime StartDate { get; set; }

                [Required]
                [Display(Name = "查詢結束日")]
                public DateTime EndDate { get; set; }

                /// <summary>
                /// Optional. When left null or empty it adds no filter, as far as this model shows,
                /// since nothing here is marked Required.
                /// </summary>
                [Display(Name = "PropertyNo")]
                public string PropertyNo { get; set; }
            }

            /// <summary>
            /// Top-level result: the weeks of the calendar and a status list for the whole range.
            /// WeekObj also carries its own ltStatus, so totals can be shown per week and overall.
            /// </summary>
            public class ResultItem
            {
                public List<WeekObj> List { get; set; }
                public List<StatusItem> ltStatus { get; set; }
            }

            /// <summary>
            /// One calendar week: its index, its first and last dates as preformatted text, the
            /// days inside it and that week's status summary.
            /// </summary>
            public class WeekObj
            {
                public int indexWeek { get; set; } //週index
                /// <summary>
                /// Stored as text and not as DateTime, so whatever fills it decides the format, and
                /// the value cannot be compared as a date without parsing it.
                /// </summary>
                public string StartDate { get; set; } //週起始日
                public string EndDate { get; set; } //週結束日

                public List<DateObj> ltDate { get; set; }

                public List<StatusItem> ltStatus { get; set; }
            }

            /// <summary>
            /// One calendar cell. Year, Month, Day and DateString are all read from Date, so only
            /// Date and the set-only fields need filling.
            /// </summary>
            public class DateObj
            {
                public DateTime Date { get; set; }

                public string DateString
                {
                    get
                    {
                        return Date.ToString("yyyy-MM-dd");
                    }
                }

                public int Year
                {
                    get
                    {
                        return Date.Year;
                    }
                }

                public int Month
                {
                    get
                    {
                        return Date.Month;
                    }
                }

                public int Day
                {
                    get { return Date.Day; }
                }

                public string WeekString { get; set; }

                /// <summary>
                /// DateTime equality compares ticks, so this is true only when Date is today at
                /// midnight. A Date that carries a time of day never counts as today.
                /// </summary>
                public bool IsToday
                {
                    get
                    {
                        return Date == DateTime.Today;
                    }
                }

                /// <summary>
                /// Compares only Date.Month with today's month number.
                /// </summary>
                public bool IsCurrentMonth
                {
                    get
                    {
                        return Date.Month == DateTime.Today.Month;
                    }
                }

                /// <summary>
                /// Set by whatever builds the calendar. It is not derived from the query dates
                /// here, so padding days outside the queried range need it set to false explicitly.
                /// </summary>
                public bool IsQueryRange { get; set; }

                /// <summary>
                /// 狀態列表
                /// </summary>
                public List<StatusItem> List { get; set; }
            }

            /// <summary>
            /// One stock status with the log entries recorded under it. Status is a short code
            /// parsed against the core Stock.Status enum.
            /// </summary>
            public class StatusItem
            {
                public short Status { get; set; }

                public string StatusString
                {
                    get
                    {
                        ZendeVio.Core.Enums.Stock.Status type = (ZendeVio.Core.Enums.Stock.Status)Enum.Parse(typeof(ZendeVio.Core.Enums.Stock.Status), Status.ToString());
                        // Keeps the first two characters of the enum member name as a short label.
                        // An undefined code becomes its digits, and a one-digit code gives a
                        // string shorter than two, which makes Substring throw
                        // ArgumentOutOfRangeException.
                        return type.ToString().Substring(0, 2);
                    }
                }

                public List<LogItem> List { get; set; }
            }

            /// <summary>
            /// One stock log record: which stock item and product it belongs to, the property
            /// number and when it was written.
            /// </summary>
            public class LogItem
            {
                public long StockId { get; set; }
                public long ProductId { get; set; }
                public string PropertyNo { get; set; }
                public DateTime CreateDatetime { get; set; }
            }
        }

        /// <summary>
        /// 租金及配送單報表
        /// </summary>
        public class Store
        {
            /// <summary>
            /// 查詢條件
            /// </summary>
            public class Query
            {
                /// <summary>
                /// 市場ID
                /// </summary>
                [Display(Name = "市場")]
                public long MarketId { get; set; }

                /// <summary>
                /// Same 市場 then 門市 filter pairing as the rental Query. Both are non-nullable longs,
                /// so an unset filter binds as 0.
                /// </summary>
                [Display(Name = "門市")]
                public long StoreId { get; set; }

                /// <summary>
                /// 出租起始日起
                /// </summary>
                [Display(Name = "出租日起")]
                public DateTime? StartDateFrom { get; set; }

                /// <summary>
                /// 出租起始日迄
                /// </summary>
                [Display(Name = "出租日迄")]
                public DateTime? StartDateTo { get; set; }

                /// <summary>
                /// 交收日起
                /// </summary>
                [Display(Name = "交收日起")]
                public DateTime? EndDateFrom { get; set; }

                /// <summary>
                /// 交收日迄
                /// </summary>
                [Display(Name = "交收日迄")]
                public DateTime? EndDateTo { get; set; }

                /// <summary>
                /// 入帳月份
                /// </summary>
                [Display(Name = "入帳月份")]
                public DateTime? VerifiedMon { get; set; }

                /// <summary>
                /// 是否已確定，0:未確認、1:已確認、null:全部
                /// </summary>
                [Display(Name = "是否已確認")]
                public int Verified { get; set; }
            }

            /// <summary>
            /// Input for marking report rows as confirmed: one confirmation type, the ids it
            /// applies to and the month to record against them. The ids carry no type of their own,
            /// so VerifiedType is what tells which kind of row they belong to.
            /// </summary>
            public class UpdateVerified
            {
                /// <summary>
                /// 確認類型
                /// </summary>
                public short VerifiedType { get; set; }

                /// <summary>
                /// 確認ID列表
                /// </summary>
                public List<long> List { get; set; }

                /// <summary>
                /// 月份年月
                /// </summary>
                public DateTime VerifiedMonth { get; set; }
            }

            /// <summary>
            /// 結果集
            /// </summary>
            public class Result
            {
                /// <summary>
                /// One rent line of the store statement. It keeps lists of order and detail ids, so
                /// one line can stand for several merged orders or details, with a single OrderNum
                /// shown for them.
                /// </summary>
                public class Rentaltem
                {
                    public int Idx { get; set; }
                    /// <summary>
                    /// Both id lists start empty and not null, so callers can Add to them or
                    /// iterate without a null check.
                    /// </summary>
                    public List<long> OrderIds { get; set; } = new List<long>();
                    public List<long> OrderDetailIds { get; set; } = new List<long>();
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string DeliveryReceiver { get; set; }
                    public long OwnerStoreId { get; set; }
                    public string OwnerStoreName { get; set; }
                    public long OriginalDetailId { get; set; }
                    public long? ParentProductId { get; set; }
                    public long ProductId { get; set; }
                    public string ModelNo { get; set; }
                    public string ProductCode { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public int EN_Recovery { get; set; }
                    /// <summary>
                    /// Starts as an empty list, so a line without stock still lists no property
                    /// numbers instead of holding null.
                    /// </summary>
                    public List<string> StockPropertyNos { get; set; } = new List<string>();
                    /// <summary>
                    /// A third date beside StartDate and EndDate. Only StartDate and EndDate feed
                    /// PeriodQty, so FirstDate never affects the totals here.
                    /// </summary>
                    public DateTime? FirstDate { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                    public int EN_PeriodType { get; set; }
                    public string PeriodTypeString
                    {
                        get
                        {
                            EnOrderDetail.PeriodType type = (EnOrderDetail.PeriodType)Enum.Parse(typeof(EnOrderDetail.PeriodType), EN_PeriodType.ToString());
                            return type.ToString();
                        }
                    }
                    public int UnitPrice { get; set; }
                    public int Cost { get; set; }
                    public int Qty { get; set; }
                    /// <summary>
                    /// Backing value for an overridable period count. It stays null until PeriodQty
                    /// is assigned.
                    /// </summary>
                    private int? _periodQty;
                    public int PeriodQty
                    {
                        get
                        {
                            // An assigned count wins. Otherwise the count comes from the period
                            // type and dates. Assigning lets a merged line show a combined count
                            // that the dates alone would not give.
                            return _periodQty ?? OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                        }
                        set
                        {
                            _periodQty = value;
                        }
                    }
                    public int EN_BuyType { get; set; }
                    public string BuyTypeString
                    {
                        get { return EnumHelper<EnOrderDetail.BuyType>.GetDisplayValue((EnOrderDetail.BuyType)EN_BuyType); }
                    }
                    public int EN_Status { get; set; }
                    public string StatusString
                    {
                        get
                        {
                            EnOrderDetail.Status type = (EnOrderDetail.Status)Enum.Parse(typeof(EnOrderDetail.Status), EN_Status.ToString());
                            return type.ToString();
                        }
                    }
                    /// <summary>
                    /// Worked example: UnitPrice 300, PeriodQty 3, Qty 2 gives 300 × 3 × 2 = 1800.
                    /// The product is computed in int, so in the default unchecked context a result
                    /// beyond int range wraps around.
                    /// </summary>
                    public int TotalPrice
                    {
                        get
                        {
                            return UnitPrice * PeriodQty * Qty;
                        }
                    }
                    /// <summary>
                    /// Cost is counted per period and unit, with one exception on buy type below.
                    /// </summary>
                    public int TotalCost
                    {
                        get
                        {
                            // Buy type 500 rows drop the period count: Cost 100, Qty 2 gives 200
                            // whatever PeriodQty is. TotalPrice above has no such branch and still
                            // multiplies by PeriodQty.
                            if (EN_BuyType == 500)
                            {
                                return Cost * Qty;
                            }
                            return Cost * PeriodQty * Qty;
                        }
                    }
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                    public String Memo { get; set; }
                    /// <summary>
                    /// Selection state for the screen's checkboxes. Nothing here sets it, so it
                    /// starts false.
                    /// </summary>
                    public bool IsChecked { get; set; }
                }

                /// <summary>
                /// One freight line of the store statement, per order detail, with the freight area
                /// and type it was charged under. OtherId links the line to a separate other-charge
                /// record when it came from one.
                /// </summary>
                public class FreightageItem
                {
                    public int Idx { get; set; }
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string DeliveryReceiver { get; set; }
                    public string OwnerStoreName { get; set; }
                    public long? FreightAreaId { get; set; }
                    public string FreightageAreaName { get; set; }
                    public string FreightageModelNo { get; set; }
                    public long DetailId { get; set; }
                    public long ProductId { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public string ProductCode { get; set; }
                    public long? FreightTypeId { get; set; }
                    public decimal Freightage { get; set; }
                    /// <summary>
                    /// Per-unit freight: Freightage 900 with Qty 3 gives 300. Decimal division by a
                    /// Qty of 0 throws DivideByZeroException, so every row must carry a positive
                    /// quantity before this is read.
                    /// </summary>
                    public decimal UnitFreightage
                    {
                        get
                        {
                            return Freightage / this.Qty;
                        }
                    }
                    public int Qty { get; set; }
                    public DateTime? Date { get; set; }
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                    public long OtherId { get; set; }
                    /// <summary>
                    /// True on a floor-fee row, which is listed and grouped apart from the freight itself.
                    /// </summary>
                    public bool IsFloorFee { get; set; }
                }

                /// <summary>
                /// One repair or other-charge line, with its payment status and repair date. The
                /// type code is parsed against the other-charge enum and not the order enum.
                /// </summary>
                public class RepairingItem
                {
                    public int Idx { get; set; }
                    public long OrderId { get; set; }
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string DeliveryReceiver { get; set; }
                    public string OwnerStoreName { get; set; }
                    public long OtherId { get; set; }
                    public string Description { get; set; }
                    public decimal Fee { get; set; }
                    public int EN_PaymentStatus { get; set; }

                    /// <summary>
                    /// Uses the order-level payment status enum, the same one the rental report's
                    /// ListItem uses, so the two reports show matching labels for one code.
                    /// </summary>
                    public String PaymentStatusString
                    {
                        get
                        {
                            EnOrderMain.PaymentStatus type = (EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), EN_PaymentStatus.ToString());
                            return type.ToString();
                        }
                    }
                    public DateTime? PaymentDatetime { get; set; }
                    public int EN_Type { get; set; }
                    public string TypeString
                    {
                        get
                        {
                            EnOrderOther.Type type = (EnOrderOther.Type)Enum.Parse(typeof(EnOrderOther.Type), EN_Type.ToString());
                            return type.ToString();
                        }
                    }
                    public DateTime? RepaireDate { get; set; }
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                    public string Memo { get; set; }
                }

                /// <summary>
                /// One consumable fee line, tied to an order detail and, through OtherId, to its
                /// other-charge record.
                /// </summary>
                public class ConsumableFeeItem
                {
                    public int Idx { get; set; }
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string DeliveryReceiver { get; set; }
                    public string OwnerStoreName { get; set; }
                    public long DetailId { get; set; }
                    public long ProductId { get; set; }
                    public string ModelNo { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public string ProductCode { get; set; }
                    public DateTime? Date { get; set; }
                    public long OtherId { get; set; }
                    public decimal Fee { get; set; }
                    public int Qty { get; set; }
                    /// <summary>
                    /// Fee is decimal and Qty int, so Qty is widened and the product keeps the
                    /// fee's decimals: Fee 12.5, Qty 4 gives 50.0.
                    /// </summary>
                    public decimal Subtotal
                    {
                        get
                        {
                            return Fee * Qty;
                        }
                    }
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                }

                /// <summary>
                /// Almost the same shape as Rentaltem, but PeriodQty cannot be overridden and
                /// TotalCost has no buy type 500 exception. The two must be changed separately when
                /// the rent rules change.
                /// </summary>
                public class TransferItem
                {
                    public int Idx { get; set; }
                    public List<long> OrderIds { get; set; } = new List<long>();
                    public List<long> OrderDetailIds { get; set; } = new List<long>();
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string DeliveryReceiver { get; set; }
                    public long OwnerStoreId { get; set; }
                    public string OwnerStoreName { get; set; }
                    public long OriginalDetailId { get; set; }
                    public long? ParentProductId { get; set; }
                    public long ProductId { get; set; }
                    public string ModelNo { get; set; }
                    public string ProductCode { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public int EN_Recovery { get; set; }
                    public DateTime? FirstDate { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                    public int EN_PeriodType { get; set; }

                    public String PeriodTypeString
                    {
                        get
                        {
                            EnOrderDetail.PeriodType type = (EnOrderDetail.PeriodType)Enum.Parse(typeof(EnOrderDetail.PeriodType), EN_PeriodType.ToString());
                            return type.ToString();
                        }
                    }
                    public int UnitPrice { get; set; }
                    public int Cost { get; set; }
                    public int Qty { get; set; }
                    /// <summary>
                    /// Always computed from the dates and period type. Unlike Rentaltem there is no
                    /// backing field, so merged lines cannot carry a combined count.
                    /// </summary>
                    public int PeriodQty
                    {
                        get { return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); }
                    }
                    public int EN_BuyType { get; set; }

                    public String BuyTypeString
                    {
                        get { return EnumHelper<EnOrderDetail.BuyType>.GetDisplayValue((EnOrderDetail.BuyType)EN_BuyType); }
                    }
                    public int EN_Status { get; set; }

                    public String StatusString
                    {
                        get
                        {
                            EnOrderDetail.Status type = (EnOrderDetail.Status)Enum.Parse(typeof(EnOrderDetail.Status), EN_Status.ToString());
                            return type.ToString();
                        }
                    }
                    public int TotalPrice
                    {
                        get
                        {
                            return UnitPrice * PeriodQty * Qty;
                        }
                    }
                    /// <summary>
                    /// Always multiplies by PeriodQty, including for buy type 500, where
                    /// Rentaltem.TotalCost would use Cost × Qty only.
                    /// </summary>
                    public int TotalCost
                    {
                        get
                        {
                            return Cost * PeriodQty * Qty;
                        }
                    }
                    public int EN_Verified { get; set; }
                    public DateTime? VerifiedMonth { get; set; }
                    public String Memo { get; set; }
                    public bool IsChecked { get; set; }
                }


                /// <summary>
                /// 發票內容物件
                /// </summary>
                public class InvoiceObj
                {
                    /// <summary>
                    /// 開立日期
                    /// </summary>
                    public string ApplyDate { get; set; }

                    /// <summary>
                    /// 買受人
                    /// </summary>
                    public Export.InvoiceBuyer Buyer { get; set; }

                    /// <summary>
                    /// 清單
                    /// </summary>
                    public List<InvoiceItem> List { get; set; }

                    /// <summary>
                    /// 小計
                    /// </summary>
                    public decimal Subtotal
                    {
                        // The invoice subtotal is the sum of the item subtotals, not a rounding of
                        // the raw total, so each item's own rounding carries into the result.
                        get
                        {
                            if (List != null && List.Count > 0)
                            {
                                // Math.Round without a mode uses banker's rounding, the .NET
                                // default. Each item Subtotal is already a whole number, so this
                                // round only matters if item rounding changes.
                                return Math.Round(List.Sum(o => o.Subtotal));
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }

                    /// <summary>
                    /// 營業稅額
                    /// </summary>
                    public decimal TotalTax
                    {
                        get
                        {
                            // Five percent of the subtotal, rounded to a whole number with halves
                            // away from zero: 1050 gives 52.5, rounded to 53.
                            return Math.Round((Subtotal * 0.05M), 0, MidpointRounding.AwayFromZero);
                        }
                    }

                    /// <summary>
                    /// 總計
                    /// </summary>
                    public decimal TotalAmt
                    {
                        get
                        {
                            // Worked example with one item of ReceivedAmt 1000 and Qty 1: the unit
                            // price is 952.3810, the subtotal 952, the tax 47.6 rounded to 48, and
                            // the total 1000, so the tax-inclusive amount is recovered.
                            return Subtotal + TotalTax;
                        }
                    }
                }

                /// <summary>
                /// 發票內容項目
                /// </summary>
                public class InvoiceItem
                {
                    /// <summary>
                    /// 運費
                    /// </summary>
                    public bool IsFreightage { get; set; }

                    /// <summary>
                    /// 維修費
                    /// </summary>
                    public bool IsRepair { get; set; }

                    /// <summary>
                    /// 耗材費
                    /// </summary>
                    public bool IsConsumableFee { get; set; }

                    /// <summary>
                    /// 產品ID
                    /// </summary>
                    public long ProductId { get; set; }

                    /// <summary>
                    /// 編號
                    /// </summary>
                    public string ProductCode { get; set; }

                    /// <summary>
                    /// 型號
                    /// </summary>
                    public string ModelNo { get; set; }

                    /// <summary>
                    /// 收租單項目名稱
                    /// </summary>
                    public string ProductName
                    {
                        // Builds the line label from ProductCode. Only one branch applies, checked
                        // in this order: freight, repair, consumable, then the buy type.
                        get
                        {
                            var productName = this.ProductCode;

                            // The flags are checked before the buy type, so a freight or repair
                            // item gets its fixed label whatever EN_BuyType holds. If several
                            // flags are true, freight wins over repair and repair over consumable.
                            if (this.IsFreightage)
                            {
                                productName = "送貨到府運費(" + this.ProductCode + ")";
                            }
                            else if (this.IsRepair)
                            {
                                productName = "輔具維修費";
                            }
                            else if (this.IsConsumableFee)
                            {
                                // A consumable item keeps its plain ProductCode as its name unless
                                // ModelNo is empty, in which case the fixed consumable label
                                // replaces it.
                                if (this.ModelNo == string.Empty)
                                {
                                    productName = "輔具耗材費";
                                }
                            }
                            else if (this.EN_BuyType == 100 || this.EN_BuyType == 300 || this.EN_BuyType == 150)
                            {
                                // Buy types 100, 300 and 150 are labelled as rent: code "A1"
                                // becomes "A1 租金".
                                productName += " 租金";
                            }
                            else
                            {
                                // Any other buy type puts the first part of its enum name in
                                // parentheses after the code, using BuyTypeString below.
                                productName += "(" + this.BuyTypeString + ")";
                            }

                            return productName;
                        }
                    }

                    /// <summary>
                    /// 租借天數, 強制為1
                    /// </summary>
                    public int Qty { get; set; }

                    /// <summary>
                    /// 含稅未稅
                    /// </summary>
                    public decimal ReceivedAmt { get; set; }

                    /// <summary>
                    /// 未稅單價
                    /// </summary>
                    public decimal UnitPrice
                    {
                        // Treats ReceivedAmt as tax-inclusive and strips the five percent tax,
                        // keeping four decimals with halves rounded away from zero.
                        get
                        {
                            // 1000 / 1.05 = 952.380952…, stored as 952.3810. Keeping four places
                            // limits the error before Subtotal multiplies by Qty.
                            return Math.Round(this.ReceivedAmt / 1.05M, 4, MidpointRounding.AwayFromZero);
                        }
                    }

                    /// <summary>
                    /// 小計
                    /// </summary>
                    public decimal Subtotal
                    {
                        get
                        {
                            // Rounds to a whole amount with halves away from zero: unit price
                            // 952.3810 × Qty 1 gives 952, and with Qty 2, 1904.7620 gives 1905.
                            return Math.Round(this.UnitPrice * this.Qty, MidpointRounding.AwayFromZero);
                        }
                    }

                    /// <summary>
                    /// 成交類型
                    /// </summary>
                    public int EN_BuyType { get; set; }

                    public String BuyTypeString
                    {
                        get
                        {
                            var buyType = (EnOrderDetail.BuyType)Enum.Parse(typeof(EnOrderDetail.BuyType), EN_BuyType.ToString());
                            // Keeps the part of the member name before the first underscore. A
                            // name without an underscore is returned whole, and an undefined code
                            // returns its digits.
                            return buyType.ToString().Split('_')[0];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 使用者報表
        /// </summary>
        public class User
        {
            /// <summary>
            /// User listing: filters for finding users and rows that carry each user's account
            /// summary.
            /// </summary>
            public class List
            {
                /// <summary>
                /// Status is a short code and UnClosedOnly an int flag. Both bind as 0 when
                /// omitted, so 0 is the no-filter value the search receives.
                /// </summary>
                public class Query
                {
                    public string Keyword { get; set; }
                    public short Status { get; set; }
                    public int UnClosedOnly { get; set; }
                    public int CurrentPage { get; set; }
                    public int PageSize { get; set; }
                }

                public class ResultItem
                {
                    public long Id { get; set; }
                    public short Type { get; set; }

                    public string TypeString
                    {
                        get
                        {
                            Core.Enums.User.Type type = (Core.Enums.User.Type)Enum.Parse(typeof(Core.Enums.User.Type), Type.ToString());
                            return type.ToString();
                        }
                    }

                    public string Username { get; set; }
                    public string Name { get; set; }

                    /// <summary>
                    /// Balance figures for the user, all computed by SummaryObj from the entity
                    /// lists loaded into it.
                    /// </summary>
                    public User.SummaryObj Summary { get; set; }
                }
            }

            /// <summary>
            /// Works out receivable, received, refundable and refunded amounts from raw order
            /// detail, other-charge and payment entities. The lists must be assigned before any
            /// amount is read, and every amount is recomputed on each read.
            /// </summary>
            public class SummaryObj
            {
                public List<ZendeVio.Core.Entities.OrderDetail> ltOrderDetailAll { get; set; }

                /// <summary>
                /// Maps every detail entity into a ChargeDetailItem through
                /// ConvertHelper.Reflection, so the fee rules of ChargeDetailItem apply. The
                /// mapping runs again on each access, and ReceivableAmt alone reads it five times.
                /// </summary>
                private List<OrderList.ChargeDetailItem> ltDetails
                {
                    get
                    {
                        // Select on a null ltOrderDetailAll throws ArgumentNullException, so every
                        // amount except ReceivedAmt needs this list set, even if only to an empty
                        // list.
                        return this.ltOrderDetailAll
                            .Select(obj => ZendeVio.Core.Helpers.ConvertHelper.Reflection<ZendeVio.Core.Entities.OrderDetail, User.OrderList.ChargeDetailItem>(obj)).ToList();
                    }
                }
                public List<ZendeVio.Core.Entities.OrderOther> ltOrderOtherAll { get; set; }
                public List<ZendeVio.Core.Entities.OrderPaymentRecord> ltOrderPaymentRecordAll { get; set; }

                /// <summary>
                /// 應收金額
                /// 不計損壞賠償
                /// </summary>
                public decimal ReceivableAmt
                {
                    get
                    {
                        decimal result = 0;

                        // Purchase rows (加購) are charged unit price × qty, with no period
                        // count. All other rows are charged rent as unit price × periods × qty.
                        // Consumables, deposits and freight are then added for every row. Damage
                        // compensation is not part of this total.
                        result += this.ltDetails.Where(o => o.BuyType != Core.Enums.OrderDetail.BuyType.加購).Sum(o => o.RentalFee);
                        // Purchases (加購) take BuyFee, which has no period count.
                        result += this.ltDetails.Where(o => o.BuyType == Core.Enums.OrderDetail.BuyType.加購).Sum(o => o.BuyFee);
                        // Consumable fees and deposits are stored per unit and multiplied by
                        // quantity: ConsumableFee 50, Qty 2 adds 100.
                        result += this.ltDetails.Sum(o => o.ConsumableFee * o.Qty);
                        result += this.ltDetails.Sum(o => o.Deposit * o.Qty);
                        // Freightage is delivery plus takeback freight per row and is added once,
                        // not multiplied by Qty.
                        result += this.ltDetails.Sum(o => o.Freightage);

                        // Other charges may be null and then add nothing. Their Fee is summed as
                        // stored, with no quantity.
                        result += this.ltOrderOtherAll != null ? this.ltOrderOtherAll.Sum(o => o.Fee) : 0;

                        return result;
                    }
                }

                /// <summary>
                /// 已收金額
                /// </summary>
                public decimal ReceivedAmt
                {
                    get
                    {
                        decimal result = 0;

                        // A null payment list counts as nothing received. Each record's
                        // PaymentAmount is added once.
                        if (this.ltOrderPaymentRecordAll != null)
                        {
                            result = this.ltOrderPaymentRecordAll.Sum(o => o.PaymentAmount);
                        }

                        return result;
                    }
                }

                /// <summary>
                /// 待收金額
                /// </summary>
                public decimal UnreceivedAmt
                {
                    get
                    {
                        // Receivable minus received. Paying more than is due makes this negative,
                        // and nothing clamps it at zero.
                        return this.ReceivableAmt - this.ReceivedAmt;
                    }
                }

                /// <summary>
                /// 退款總額
                /// </summary>
                public decimal RefundableAmt
                {
                    get
                    {
                        decimal result = 0;

                        // The guard sums Deposit without Qty, and the result then sums Deposit ×
                        // Qty. Deposits 1000 and 0 with quantities 2 and 3 pass the guard and give
                        // 2000. If the deposits sum to zero or less, 0 is returned.
                        if (ltDetails.Sum(o => o.Deposit) > 0)
                        {
                            result = this.ltDetails.Sum(o => o.Deposit * o.Qty);
                        }

                        return result;
                    }
                }

                /// <summary>
                /// 已退款
                /// </summary>
                public decimal RefundedAmt
                {
                    get
                    {
                        // Counts refunds by magnitude, so a stored −500 and a stored 500 both add
                        // 500 × Qty. With Qty 2 the row adds 1000.
                        return this.ltDetails.Where(o => o.DepositRefund != 0).Sum(o => Math.Abs(o.DepositRefund) * o.Qty);
                    }
                }

                /// <summary>
                /// 待退款金額
                /// </summary>
                public decimal PendingRefundAmt
                {
                    get
                    {
                        // Refundable minus refunded, which can go below zero when refunds exceed
                        // deposits.
                        return this.RefundableAmt - this.RefundedAmt;
                    }
                }
            }

            /// <summary>
            /// Per-user order listing: a query by user and order status, one result row per order
            /// with its details, renewal count and balance summary, plus the charge row type
            /// SummaryObj maps into.
            /// </summary>
            public class OrderList
            {
                public class Query
                {
                    public long UserId { get; set; }
                    public string Keyword { get; set; }
                    /// <summary>
                    /// Starts as an empty list, so a query built in code with no statuses set still
                    /// holds a list and not null.
                    /// </summary>
                    public List<int> Status { get; set; } = new List<int>();
                    public int CurrentPage { get; set; }
                    public int PageSize { get; set; }
                }

                public class ResultItem
                {
                    public long Id { get; set; }
                    public long UserId { get; set; }
                    public string OrderNum { get; set; }
                    public string TenantName { get; set; }
                    public string TenantMobile { get; set; }
                    public int EN_ShippingMethod { get; set; }

                    public String ShippingMethodString
                    {
                        get
                        {
                            EnOrderMain.ShippingMethod type = (EnOrderMain.ShippingMethod)Enum.Parse(typeof(EnOrderMain.ShippingMethod), EN_ShippingMethod.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_Status { get; set; }

                    public string StatusString
                    {
                        get
                        {
                            EnOrderMain.Status type = (EnOrderMain.Status)Enum.Parse(typeof(EnOrderMain.Status), EN_Status.ToString());
                            return type.ToString();
                        }
                    }
                    public string DeliveryReceiver { get; set; }
                    public string DeliveryMobile { get; set; }
                    public long? DeliveryStoreId { get; set; }
                    public string DeliveryZipCode { get; set; }
                    public string DeliveryCounty { get; set; }
                    public string DeliveryCity { get; set; }
                    public string DeliveryAddress { get; set; }
                    /// <summary>
                    /// Light detail rows for display only: code, image, quantity and dates. The fee
                    /// calculations use ChargeDetailItem instead.
                    /// </summary>
                    public List<User.OrderList.DetailItem> Details { get; set; }
                    /// <summary>
                    /// A count held with the order and not derived here, so it shows only what the
                    /// loader counted.
                    /// </summary>
                    public long RenewOrderCount { get; set; }
                    public User.SummaryObj Summary { get; set; }
                }

                public class DetailItem
                {
                    public string ProductCode { get; set; }
                    public string CoverImage { get; set; }
                    public int Qty { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                }

                /// <summary>
                /// Fee view of one order detail, filled by SummaryObj's mapping. Its computed
                /// properties supply the rent, purchase and freight figures that ReceivableAmt
                /// sums.
                /// </summary>
                public class ChargeDetailItem
                {
                    public long Id { get; set; }
                    public long OrderId { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                    /// <summary>
                    /// Day count from the two rental dates via OrderHelper.Days. It is separate
                    /// from PeriodQty, which also depends on the period type.
                    /// </summary>
                    public int Days
                    {
                        get
                        {
                            return OrderHelper.Days(this.StartDate, this.EndDate);
                        }
                    }
                    public int EN_PeriodType { get; set; }
                    public int UnitPrice { get; set; }
                    public int Qty { get; set; }
                    public int PeriodQty
                    {
                        get
                        {
                            return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                        }
                    }
                    public int ConsumableFee { get; set; }
                    public int Deposit { get; set; }
                    public decimal DeliveryFreightage { get; set; }
                    public decimal TakebackFreightage { get; set; }
                    /// <summary>
                    /// Delivery and takeback freight together: 150 + 150 gives 300.
                    /// </summary>
                    public decimal Freightage
                    {
                        get
                        {
                            return this.DeliveryFreightage + this.TakebackFreightage;
                        }
                    }
                    /// <summary>
                    /// The stored refund is signed. RefundedAmt takes its absolute value, so either
                    /// sign counts as money refunded.
                    /// </summary>
                    public int DepositRefund { get; set; }
                    public int EN_BuyType { get; set; }
                    /// <summary>
                    /// Parsed on each read. SummaryObj compares it with the 加購 member to route a
                    /// row to RentalFee or BuyFee.
                    /// </summary>
                    public EnOrderDetail.BuyType BuyType
                    {
                        get { return (EnOrderDetail.BuyType)Enum.Parse(typeof(EnOrderDetail.BuyType), EN_BuyType.ToString()); }
                    }
                    /// <summary>
                    /// Worked example: UnitPrice 500, PeriodQty 4, Qty 1 gives 2000. This is in
                    /// int, and SummaryObj adds it into a decimal total.
                    /// </summary>
                    public int RentalFee
                    {
                        get
                        {
                            return UnitPrice * PeriodQty * Qty;
                        }
                    }
                    public int BuyFee
                    {
                        get
                        {
                            // Used only for purchase (加購) rows in ReceivableAmt, so it has no period
                            // count.
                            return UnitPrice * Qty;
                        }
                    }
                }
            }

            /// <summary>
            /// Single-order view: the order header, its detail and other charges, the charge
            /// summary, invoices, receipts, payment records and contracts.
            /// </summary>
            public class Order
            {
                /// <summary>
                /// A container filled by the loader. It computes only its source, rented-for and
                /// shipping labels itself, and all totals sit in the nested Detail, Other and
                /// Summary objects.
                /// </summary>
                public class ResultItem
                {
                    public string OrderNum { get; set; }
                    public int EN_Source { get; set; }

                    public string SourceString
                    {
                        get
                        {
                            EnOrderMain.Source type = (EnOrderMain.Source)Enum.Parse(typeof(EnOrderMain.Source), EN_Source.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_RentedFor { get; set; }

                    public string RentedForString
                    {
                        get
                        {
                            EnOrderMain.RentedFor type = (EnOrderMain.RentedFor)Enum.Parse(typeof(EnOrderMain.RentedFor), EN_RentedFor.ToString());
                            return type.ToString();
                        }
                    }
                    public string TenantName { get; set; }
                    public string TenantPhone { get; set; }
                    public string TenantMobile { get; set; }
                    public string Email { get; set; }
                    public int EN_ShippingMethod { get; set; }

                    public string ShippingMethodString
                    {
                        get
                        {
                            return ((EnOrderMain.ShippingMethod)Enum.Parse(typeof(EnOrderMain.ShippingMethod), this.EN_ShippingMethod.ToString())).ToString();
                        }
                    }
                    public string Remark { get; set; }
                    public string Memo { get; set; }
                    public ZendeVio.Core.Models.Order.DeliveryObj Delivery { get; set; }
                    public ZendeVio.Core.Models.Order.DeliveryObj Takeback { get; set; }
                    public Order.DetailCharge Detail { get; set; }
                    public Order.OtherCharge Other { get; set; }
                    public Order.ChargeSummary Summary { get; set; }
                    public List<ZendeVio.Core.Models.Order.InvoiceObj> Invoice { get; set; }
                    public List<string> Receipts { get; set; }
                    public List<Order.PaymentRecord> PaymentRecords { get; set; }
                    public List<string> Contracts { get; set; }
                }

                /// <summary>
                /// Totals over the order's detail rows. Each total checks List for null and returns
                /// 0, so an order without details shows zeros and not an error.
                /// </summary>
                public class DetailCharge
                {
                    public List<Order.DetailItem> List { get; set; }
                    public decimal Freightage
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.Freightage);
                            }

                            return 0;
                        }
                    }
                    public int SubTotal
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.SubTotal);
                            }

                            return 0;
                        }
                    }
                    public int ConsumableFee
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.ConsumableFee * o.Qty);
                            }

                            return 0;
                        }
                    }
                    public int Deposit
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.Deposit * o.Qty);
                            }

                            return 0;
                        }
                    }
                    public int DepositRefund
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                // Sums the signed refund times quantity without taking the
                                // absolute value, so this total keeps the stored sign, unlike
                                // SummaryObj.RefundedAmt.
                                return this.List.Sum(o => o.DepositRefund * o.Qty);
                            }

                            return 0;
                        }
                    }
                    public int SuppliesTotal
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.SuppliesTotal);
                            }

                            return 0;
                        }
                    }
                    public int AdditionsTotal
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Sum(o => o.AdditionsTotal);
                            }

                            return 0;
                        }
                    }
                    public decimal Total
                    {
                        get
                        {
                            // Rent, consumables, deposits, freight, supplies and additions
                            // together. DepositRefund is not part of it, and int parts are widened
                            // to decimal because Freightage is decimal.
                            return this.SubTotal + this.ConsumableFee + this.Deposit + this.Freightage + this.SuppliesTotal + this.AdditionsTotal;
                        }
                    }
                }

                /// <summary>
                /// One detail row of the order view, with labels parsed from its codes, stock, and
                /// gift, bundle, supply and addition sub-items.
                /// </summary>
                public class DetailItem
                {
                    public int EN_Type { get; set; }

                    public String TypeString
                    {
                        get
                        {
                            EnOrderMain.Type type = (EnOrderMain.Type)Enum.Parse(typeof(EnOrderMain.Type), this.EN_Type.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_PayMethod { get; set; }

                    public String PayMethodString
                    {
                        get
                        {
                            EnOrderMain.PayMethod type = (EnOrderMain.PayMethod)Enum.Parse(typeof(EnOrderMain.PayMethod), this.EN_PayMethod.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_PaymentStatus { get; set; }

                    public String PaymentStatusString
                    {
                        get
                        {
                            EnOrderMain.PaymentStatus type = (EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), this.EN_PaymentStatus.ToString());
                            return type.ToString();
                        }
                    }
                    /// <summary>
                    /// Invoice data for this detail row, separate from the invoice list on
                    /// ResultItem.
                    /// </summary>
                    public ZendeVio.Core.Models.Order.InvoiceObj Invoice { get; set; }
                    public string ProductName { get; set; }
                    public string ProductCode { get; set; }
                    public string CoverImage { get; set; }
                    public long? SeatWidthAttrId { get; set; }
                    public string SeatWidthAttrName { get; set; }
                    public DateTime? StartDate { get; set; }
                    public DateTime? EndDate { get; set; }
                    public int Days
                    {
                        get
                        {
                            return OrderHelper.Days(StartDate, EndDate);
                        }
                    }
                    public int EN_PeriodType { get; set; }

                    public String PeriodTypeString
                    {
                        get
                        {
                            EnOrderDetail.PeriodType type = (EnOrderDetail.PeriodType)Enum.Parse(typeof(EnOrderDetail.PeriodType), this.EN_PeriodType.ToString());
                            return type.ToString();
                        }
                    }
                    public int UnitPrice { get; set; }
                    public int Qty { get; set; }
                    public int PeriodQty
                    {
                        get
                        {
                            return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate);
                        }
                    }
                    public int ConsumableFee { get; set; }
                    public int Deposit { get; set; }
                    public decimal DeliveryFreightage { get; set; }
                    public decimal TakebackFreightage { get; set; }
                    public decimal Freightage
                    {
                        get
                        {
                            return this.DeliveryFreightage + this.TakebackFreightage;
                        }
                    }
                    public int DepositRefund { get; set; }
                    public int EN_Status { get; set; }

                    public string StatusString
                    {
                        get
                        {
                            EnOrderDetail.Status type = (EnOrderDetail.Status)Enum.Parse(typeof(EnOrderDetail.Status), this.EN_Status.ToString());
                            return type.ToString();
                        }
                    }
                    public int EN_Verified { get; set; }

                    public string VerifiedString
                    {
                        get
                        {
                            return ((Core.Enums.Report.Verified)Enum.Parse(typeof(Core.Enums.Report.Verified), this.EN_Verified.ToString())).ToString();
                        }
                    }
                    /// <summary>
                    /// The same rent rule as elsewhere: UnitPrice × PeriodQty × Qty, computed in
                    /// int, for example 400 × 2 × 3 = 2400.
                    /// </summary>
                    public int SubTotal
                    {
                        get
                        {
                            return this.UnitPrice * this.PeriodQty * this.Qty;
                        }
                    }
                    public List<DetailStock> Stocks { get; set; }
                    public List<SubDetail> ltGifts { get; set; }
                    public List<SubDetail> ltBundles { get; set; }
                    public List<SubDetail> ltSupplies { get; set; }
                    public int SuppliesTotal
                    {
                        get
                        {
                            int result = 0;

                            if (this.ltSupplies != null && this.ltSupplies.Count > 0)
                            {
                                // Supplies use the parent row's PeriodQty with each supply's own
                                // price and quantity: a supply at 30 with Qty 2 on a row of 5
                                // periods adds 300.
                                result = this.ltSupplies.Sum(o => o.UnitPrice * this.PeriodQty * o.Qty);
                            }

                            return result;
                        }
                    }
                    public List<SubDetail> ltAdditions { get; set; }
                    public int AdditionsTotal
                    {
                        get
                        {
                            int result = 0;

                            if (this.ltAdditions != null && this.ltAdditions.Count > 0)
                            {
                                // Additions have no period count: an addition at 200 with Qty 2
                                // adds 400 whatever the row's dates.
                                result = this.ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                            }

                            return result;
                        }
                    }
                }

                /// <summary>
                /// Splits other charges by type code. Freightage and Repair take rows of codes 100
                /// and 200 only, while Total takes all rows, so other codes appear only in Total.
                /// </summary>
                public class OtherCharge
                {
                    public List<Order.OtherItem> List { get; set; }

                    public decimal Freightage
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                // Only EN_Type 100 rows count here. A null list returns 0, and so
                                // does a list with no such rows.
                                return this.List.Where(o => o.EN_Type == 100).Sum(o => o.Fee);
                            }

                            return 0;
                        }
                    }

                    public decimal Repair
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                return this.List.Where(o => o.EN_Type == 200).Sum(o => o.Fee);
                            }

                            return 0;
                        }
                    }

                    public decimal Total
                    {
                        get
                        {
                            if (this.List != null)
                            {
                                // Sums all other charges whatever their type, so it equals
                                // Freightage + Repair only when no other codes are present.
                                return this.List.Sum(o => o.Fee);
                            }

                            return 0;
                        }
                    }
                }

                /// <summary>
                /// One other charge with its payment, repair, shipping and confirmation details and
                /// an optional delivery record.
                /// </summary>
                public class OtherItem
                {
                    public int EN_Type { get; set; }
                    public EnOrderOther.Type Type
                    {
                        // Parsed again on every read. TypeString reads through this, so both show
                        // the same name.
                        get { return (EnOrderOther.Type)Enum.Parse(typeof(EnOrderOther.Type), EN_Type.ToString()); }
                    }
                    public string TypeString
                    {
                        get { return this.Type.ToString(); }
                    }
                    public decimal Fee { get; set; }
                    public string Description { get; set; }
                    public int EN_PaymentStatus { get; set; }
                    public string PaymentStatusString
                    {
                        get
                        {
                            return ((EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), this.EN_PaymentStatus.ToString())).ToString();
                        }
                    }
                    public DateTime? PaymentDatetime { get; set; }
                    public DateTime? RepaireDate { get; set; }
                    public int EN_ShippingMethod { get; set; }

                    public string ShippingMethodString
                    {
                        get
                        {
                            // This parses into EnOrderOther.ShippingMethod, not
                            // EnOrderMain.ShippingMethod, so the codes are read against the
                            // other-charge enum.
                            return ((EnOrderOther.ShippingMethod)Enum.Parse(typeof(EnOrderOther.ShippingMethod), this.EN_ShippingMethod.ToString())).ToString();
                        }
                    }
                    public int EN_Verified { get; set; }

                    public string VerifiedString
                    {
                        get
                        {
                            return ((Core.Enums.Report.Verified)Enum.Parse(typeof(Core.Enums.Report.Verified), this.EN_Verified.ToString())).ToString();
                        }
                    }
                    public ZendeVio.Core.Models.Order.DeliveryObj Delivery { get; set; }
                }

                /// <summary>
                /// Holds amounts already worked out by the caller. Only the unreceived and pending
                /// refund figures are derived here.
                /// </summary>
                public class ChargeSummary
                {
                    public Order.ChargeObj Charge { get; set; }
                    public Order.ChargeObj Refund { get; set; }
                    public decimal ReceivableAmt { get; set; }
                    public decimal ReceivedAmt { get; set; }
                    public decimal UnreceivedAmt
                    {
                        get
                        {
                            // Worked example: receivable 5000 and received 3200 leave 1800. An
                            // overpayment gives a negative value.
                            return this.ReceivableAmt - this.ReceivedAmt;
                        }
                    }
                    public decimal RefundableAmt { get; set; }
                    public decimal RefundedAmt { get; set; }
                    public decimal PendingRefundAmt
                    {
                        get
                        {
                            return this.RefundableAmt - this.RefundedAmt;
                        }
                    }
                }

                /// <summary>
                /// A list of typed amounts, used for both the charge side and the refund side of
                /// ChargeSummary.
                /// </summary>
                public class ChargeObj
                {
                    public List<Order.ChargeItem> List { get; set; }
                }

                public class ChargeItem
                {
                    /// <summary>
                    /// The enum is stored directly, not as an int code, so ChargeTypeString needs
                    /// no parsing and cannot meet an undefined-number string unless an out-of-range
                    /// value was cast in.
                    /// </summary>
                    public ZendeVio.Core.Enums.Report.UserOrder.ChargeType enChargeType { get; set; }
                    public string ChargeTypeString
                    {
                        get
                        {
                            return this.enChargeType.ToString();
                        }
                    }
                    public decimal Amount { get; set; }
                }

                /// <summary>
                /// One payment record with its invoice details and image. Amounts are whole-number
                /// ints.
                /// </summary>
                public class PaymentRecord
                {
                    //總計請走 ChargeSummary.ReceivedAmt

                    public long OrderId { get; set; }

                    /// <summary>
                    /// Held as int here, while SummaryObj reads PaymentAmount from the core entity
                    /// into a decimal sum.
                    /// </summary>
                    public int PaymentAmount { get; set; }

                    public DateTime PaymentDate { get; set; }

                    public int InvoiceAmount { get; set; }

                    public DateTime? InvoiceDate { get; set; }

                    public string InvoiceNum { get; set; }

                    public string ImgSrc { get; set; }

                    public string Memo { get; set; }
                }
            }
        }

        /// <summary>
        /// 營運報表
        /// </summary>
        public class Operating
        {
            /// <summary>
            /// Monthly operating report filter: market and store, a month range, and lists of
            /// sources, pay methods and payment statuses.
            /// </summary>
            public class Query
            {
                [Display(Name = "市場")]
                public long MarketId { get; set; }

                [Display(Name = "門市")]
                public long StoreId { get; set; }

                /// <summary>
                /// The month range bounds are non-nullable, so an omitted value binds as
                /// DateTime.MinValue.
                /// </summary>
                public DateTime StartMonth { get; set; }

                public DateTime EndMonth { get; set; }

                [Display(Name = "訂單來源")]
                public List<int> Sources { get; set; }

                [Display(Name = "付款方式")]
                public List<int> PayMethods { get; set; }

                [Display(Name = "付款狀態")]
                public List<int> PaymentStatuss { get; set; }
            }

            /// <summary>
            /// Per-month totals in Summary and the revenue rows behind them in List.
            /// </summary>
            public class Result
            {
                public List<Report.Operating.SummaryItem> Summary { get; set; }
                public List<Report.Operating.Resultltem> List { get; set; }
            }

            /// <summary>
            /// Month key as text with the rent, freight, repair and purchase totals for that month.
            /// It is filled by the caller and not summed from the rows here.
            /// </summary>
            public class SummaryItem
            {
                public string yymm { get; set; }
                public int TotalRent { get; set; }
                public decimal TotalFreightage { get; set; }
                public decimal TotalRepaireFee { get; set; }
                public int TotalPurchase { get; set; }
            }

            /// <summary>
            /// One revenue row. A row may come from an order detail or from another charge, so the
            /// labels below return "--" for a zero code instead of parsing it.
            /// </summary>
            public class Resultltem
            {
                public long Idx { get; set; }
                public string RevenueMonth { get; set; }
                /// <summary>
                /// Typed category of the row, stored directly as the enum.
                /// </summary>
                public Core.Enums.Report.Operating.ResultType enResultType { get; set; }
                public long OrderId { get; set; }
                public string OrderNum { get; set; }
                public int EN_Type { get; set; }

                public String TypeString
                {
                    get
                    {
                        EnOrderMain.Type type = (EnOrderMain.Type)Enum.Parse(typeof(EnOrderMain.Type), EN_Type.ToString());
                        return type.ToString();
                    }
                }
                public string TenantName { get; set; }
                public string DeliveryReceiver { get; set; }
                public int EN_Source { get; set; }

                public String SourceString
                {
                    get
                    {
                        EnOrderMain.Source type = (EnOrderMain.Source)Enum.Parse(typeof(EnOrderMain.Source), EN_Source.ToString());
                        return type.ToString();
                    }
                }
                public int EN_PayMethod { get; set; }

                public String PayMethodString
                {
                    get
                    {
                        // A zero or negative code gives "--". The same guard is used for shipping,
                        // payment status, period type, buy type and status, so rows without those
                        // values still show text.
                        if (EN_PayMethod > 0 )
                        {
                            EnOrderMain.PayMethod type = (EnOrderMain.PayMethod)Enum.Parse(typeof(EnOrderMain.PayMethod), EN_PayMethod.ToString());
                            return type.ToString();
                        }
                        return "--";

                    }
                }
                public int EN_ShippingMethod { get; set; }

                public String ShippingMethodString
                {
                    get
                    {
                        if (EN_ShippingMethod> 0 )
                        {
                            EnOrderMain.ShippingMethod type = (EnOrderMain.ShippingMethod)Enum.Parse(typeof(EnOrderMain.ShippingMethod), EN_ShippingMethod.ToString());
                            return type.ToString();
                        }
                        return "--";
                    }
                }
                public long OwnerStoreId { get; set; }
                public string OwnerStoreName { get; set; }
                public string OwnerStoreShortName { get; set; }
                public int EN_PaymentStatus { get; set; }

                public String PaymentStatusString
                {
                    get
                    {
                        if (EN_PaymentStatus > 0)
                        {
                            EnOrderMain.PaymentStatus type = (EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), EN_PaymentStatus.ToString());
                            return type.ToString();
                        }
                        return "--";
                    }
                }
                public DateTime? PaymentDatetime { get; set; }
                public string Remark { get; set; }
                public string Memo { get; set; }
                public long DetailId { get; set; }
                public long ProductId { get; set; }
                public string ModelNo { get; set; }
                public string SeatWidthAttrName { get; set; }
                public string ProductCode { get; set; }
                public int EN_PeriodType { get; set; }

                public String PeriodTypeString
                {
                    get
                    {
                        if (EN_PeriodType > 0)
                        {
                            EnOrderDetail.PeriodType type = (EnOrderDetail.PeriodType)Enum.Parse(typeof(EnOrderDetail.PeriodType), EN_PeriodType.ToString());
                            return type.ToString();
                        }
                        return "--";
                    }
                }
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
                public int Cost { get; set; }
                public decimal DeliveryFreightage { get; set; }
                public decimal TakebackFreightage { get; set; }
                public decimal OtherFreightage { get; set; }
                public decimal RepaireFee { get; set; }
                public int EN_BuyType { get; set; }

                public String BuyTypeString
                {
                    get
                    {
                        if (EN_BuyType > 0)
                        {
                            return EnumHelper<EnOrderDetail.BuyType>.GetDisplayValue((EnOrderDetail.BuyType)EN_BuyType);
                        }
                        return "--";
                    }
                }
                public int EN_Status { get; set; }

                public String StatusString
                {
                    get
                    {
                        if (EN_Status > 0)
                        {
                            EnOrderDetail.Status type = (EnOrderDetail.Status)Enum.Parse(typeof(EnOrderDetail.Status), EN_Status.ToString());
                            return type.ToString();
                        }
                        return "--";
                    }
                }
                public int EN_Verified { get; set; }

                public String VerifiedString
                {
                    get
                    {
                        // Unlike the other labels this one has no "--" guard, so a code of 0 is
                        // parsed, and gives either a member name or "0".
                        Core.Enums.Report.Verified type = (Core.Enums.Report.Verified)Enum.Parse(typeof(Core.Enums.Report.Verified), EN_Verified.ToString());
                        return type.ToString();
                    }
                }
                public int TotalPrice
                {
                    get
                    {
                        // Buy type 500 rows contribute nothing to price or cost; their amount goes
                        // to TotalPurchase instead, so no row counts in both.
                        if (EN_BuyType == 500)
                            return 0;

                        return UnitPrice * PeriodQty * Qty;
                    }
                }
                public int TotalCost
                {
                    get
                    {
                        if (EN_BuyType == 500)
                            return 0;

                        return Cost * PeriodQty * Qty;
                    }
                }
                public int TotalRent
                {
                    get
                    {
                        // For renewal orders (order type 續租), a buy type 100 row reports its
                        // cost as rent rather than its price. All other rows report TotalPrice.
                        if (EN_Type == (int)EnOrderMain.Type.續租)
                        {
                            // Example: a renewal row with buy type 100, Cost 200, PeriodQty 3 and
                            // Qty 1 reports 600 as rent even if its UnitPrice would give more.
                            if (EN_BuyType == 100)
                                return TotalCost;
                        }

                        return TotalPrice;
                    }
                }
                public decimal TotalFreightage
                {
                    get
                    {
                        // All three freight parts added together: 100 delivery, 100 takeback and
                        // 50 other give 250.
                        return DeliveryFreightage + TakebackFreightage + OtherFreightage;
                    }
                }
                public int TotalPurchase
                {
                    get
                    {
                        // Only buy type 500 rows have a purchase amount, with no period count:
                        // UnitPrice 1200, Qty 2 gives 2400. Every other row gives 0.
                        if (EN_BuyType == 500)
                            return UnitPrice * Qty;
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// 銷貨單報表
        /// </summary>
        public class SaleOrder
        {

            /// <summary>
            /// 查詢條件
            /// </summary>
            public class Query
            {
                /// <summary>
                /// Dates are non-nullable and carry no Required attribute, so an omitted bound
                /// binds as DateTime.MinValue. Verified is an int flag that binds as 0 when
                /// omitted.
                /// </summary>
                [Display(Name = "交期日起")]
                public DateTime StartDate { get; set; }

                [Display(Name = "交期日迄")]
                public DateTime EndDate { get; set; }

                [Display(Name = "是否已確認")]
                public int Verified { get; set; }
            }

            /// <summary>
            /// 結果集
            /// </summary>
            public class Resultltem
            {
                /// <summary>
                /// One sales line of a packing document, with its payment and delivery details and
                /// the product sold.
                /// </summary>
                public int Idx { get; set; }
                public string PackingNum { get; set; }
                public DateTime? ShippingDate { get; set; }
                public int EN_PayMethod { get; set; }

                public String PayMethodString
                {
                    get
                    {
                        EnOrderMain.PayMethod type = (EnOrderMain.PayMethod)Enum.Parse(typeof(EnOrderMain.PayMethod), EN_PayMethod.ToString());
                        return type.ToString();
                    }
                }
                public int EN_PaymentStatus { get; set; }

                public String PaymentStatusString
                {
                    get
                    {
                        EnOrderMain.PaymentStatus type = (EnOrderMain.PaymentStatus)Enum.Parse(typeof(EnOrderMain.PaymentStatus), EN_PaymentStatus.ToString());
                        return type.ToString();
                    }
                }
                public DateTime? PaymentDatetime { get; set; }
                public int EN_Verified { get; set; }
                public string Memo { get; set; }
                public string DeliveryReceiver { get; set; }
                public string DeliveryMobile { get; set; }
                public string DeliveryZipCode { get; set; }
                public string DeliveryCounty { get; set; }
                public string DeliveryCity { get; set; }
                public string DeliveryAddress { get; set; }
                public long OrderDetailId { get; set; }
                public long OrderMainId { get; set; }
                public long ProductId { get; set; }
                public long SeatWidthAttrId { get; set; }
                public string ProductName { get; set; }
                public string ProductCode { get; set; }
                public string CoverImage { get; set; }
                public string SeatWidthAttrName { get; set; }
                public int UnitPrice { get; set; }
                public int Qty { get; set; }
                /// <summary>
                /// No period count applies to a sale: UnitPrice 350, Qty 3 gives 1050, computed in
                /// int.
                /// </summary>
                public int Subtotal
                {
                    get
                    {
                        return UnitPrice * Qty;
                    }
                }

                /// <summary>
                /// Selection state for the screen. It starts false and nothing here sets it.
                /// </summary>
                public bool IsChecked { get; set; }
            }
        }
    }
}
