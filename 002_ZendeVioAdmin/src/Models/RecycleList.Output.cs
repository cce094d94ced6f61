/*
 * Output models for the recycle list, QC list and recycle detail screens, holding numeric enum
 * fields next to read-only properties that turn them into enum names on every read.
 * RecycleListItem flattens one recycle record with its order data and derives deposit, refund and
 * signed total amounts from its order lines. QcListItem is one stock unit under inspection, and
 * CashOnDelivery pairs a text with a signed charge. RecycleItem is the detail view that hangs an
 * OrderMainItem or an OemMainItem off the recycle record; OemMainItem groups OEM lines with their
 * stock units.
 */
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.OrderMain;
using static ZendeVio.Core.Enums.Recycle;
using static ZendeVio.Core.Enums.Stock;
using static ZendeVio.Core.Models.OrderDetail;

namespace ZendeVio.Admin.Models;

public partial class Recycle
{
    public partial class Output
    {
        /// <summary>
        /// Computed string properties are evaluated each time they are read, so every serialization
        /// of a row calls Enum.Parse again.
        /// </summary>
        public class RecycleListItem
        {
            public long Id { get; set; }
            public int EN_RecycleType { get; set; }
            public string RecycleTypeString
            {
                get
                {
                    // EN_RecycleType is formatted as a decimal string, parsed into
                    // Core.Enums.Recycle.Type, then named: 2 becomes "2", then the member with
                    // value 2, then that member's name. A value with no member still parses, and
                    // the name falls back to the digits; the other String properties below follow
                    // the same steps with their own enum.
                    return ((Core.Enums.Recycle.Type)Enum
                            .Parse(typeof(Core.Enums.Recycle.Type),
                                EN_RecycleType.ToString()))
                            .ToString();
                }
            }
            public long OrderMainId { get; set; }
            public string RecycleNum { get; set; }
            public DateTime ApplyDate { get; set; }
            public DateTime? ScheduleDate { get; set; }
            public DateTime? QcDate { get; set; }
            /// <summary>
            /// Is_Refund, Is_CarryBed and Is_BeginClean are integer flags, each kept beside its own
            /// nullable date.
            /// </summary>
            public int Is_Refund { get; set; }
            public DateTime? RefundDate { get; set; }
            public int EN_Status { get; set; }
            public string StatusString
            {
                get
                {
                    return ((Core.Enums.Recycle.Status)Enum
                            .Parse(typeof(Core.Enums.Recycle.Status),
                                EN_Status.ToString()))
                            .ToString();
                }
            }
            public int Is_CarryBed { get; set; }
            public decimal Freightage { get; set; }
            public string Receipts { get; set; }
            public DateTime? ReceivedDate { get; set; }
            public int Is_BeginClean { get; set; }
            public DateTime? BeginCleanDate { get; set; }
            public string Memo { get; set; }
            /// <summary>
            /// Cancellation is recorded as an apply step and a confirm step, each with a nullable
            /// market id and a nullable time.
            /// </summary>
            public long? CancelApplyMarketId { get; set; }
            public DateTime? CancelApplyDatetime { get; set; }
            public long? CancelConfirmMarketId { get; set; }
            public DateTime? CancelConfirmDatetime { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public long? RecycleStoreId { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public long? OriginalId { get; set; }
            public string OriginalOrderNum { get; set; }

            public string OrderNum { get; set; }
            public string TenantName { get; set; }
            public string TenantMobile { get; set; }
            public int EN_RentedFor { get; set; }
            public string RentedForString
            {
                get
                {
                    return ((Core.Enums.OrderMain.RentedFor)Enum
                            .Parse(typeof(Core.Enums.OrderMain.RentedFor),
                                EN_RentedFor.ToString()))
                            .ToString();
                }
            }
            public int EN_Source { get; set; }
            public string SourceString
            {
                get
                {
                    return ((Core.Enums.OrderMain.Source)Enum
                            .Parse(typeof(Core.Enums.OrderMain.Source),
                                EN_Source.ToString()))
                            .ToString();
                }
            }
            public long? OwnerStoreId { get; set; }
            public string Remark { get; set; }
            /// <summary>
            /// OrderDetails feeds Deposit and DepositRefund; only each entry's Deposit,
            /// DepositRefund and Qty are read here.
            /// </summary>
            public List<DetailItem> OrderDetails { get; set; }
            //儀控額外取出 包含OEM
            public List<OemDetailItem> OemOrderDetails { get; set; }
            /// <summary>
            /// 是否是直接消費者
            /// </summary>
            public bool IsCustomer
            {
                get
                {
                    // Only source values 100 and 300 count as customer; any other EN_Source makes
                    // Deposit and DepositRefund 0.
                    return EN_Source == 100 || EN_Source == 300;
                }
            }
            /// <summary>
            /// 押金金額
            /// </summary>

            public int Deposit
            {
                get
                {
                    // Deposit multiplies each line's deposit by its quantity and sums them: lines
                    // of 500×2 and 300×1 give 1300. It is 0 when the source is not a customer one
                    // or OrderDetails is null, and also 0 for an empty list.
                    if (IsCustomer && OrderDetails != null)
                    {
                        return OrderDetails.Sum(o => o.Deposit * o.Qty);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            /// <summary>
            /// 押金退還金額
            /// </summary>
            public int DepositRefund
            {
                get
                {
                    if (IsCustomer && OrderDetails != null)
                    {
                        // DepositRefund follows the same rule with each line's DepositRefund, so
                        // for the lines above with refunds of 400 and 300 it gives 400×2 + 300×1 =
                        // 1100.
                        return OrderDetails.Sum(o => o.DepositRefund * o.Qty);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            public long? OemMarketId { get; set; }
            /// <summary>
            /// OemDetails uses the Oem.OrderDetail output item type, separate from OemOrderDetails,
            /// which holds this file's OemDetailItem rows.
            /// </summary>
            public List<Oem.OrderDetail.Output.Item> OemDetails { get; set; }
            public int EN_ShippingMethod { get; set; }
            public string ShippingMethodString
            {
                get
                {
                    return ((ShippingMethod)Enum
                            .Parse(typeof(ShippingMethod),
                                EN_ShippingMethod.ToString()))
                            .ToString();
                }
            }
            public decimal OtherFee { get; set; }
            public decimal Total
            {
                get
                {
                    // Total subtracts Deposit from OtherFee and ignores DepositRefund: a deposit
                    // of 1300 with OtherFee 200 gives -1100, and a non-customer row gives just
                    // OtherFee.
                    return (decimal)(-this.Deposit) + OtherFee;
                }
            }
            public decimal TotalAbs
            {
                get
                {
                    // TotalAbs drops the sign, so the -1100 above reads 1100.
                    return Math.Abs(Total);
                }
            }
        }
        /// <summary>
        /// QcListItem shares StockId, EN_RecycleType and IsChecked with Input.QcItem, and adds
        /// product, owner store and order link details for display.
        /// </summary>
        public class QcListItem
        {
            public long StockId { get; set; }
            public int EN_RecycleType { get; set; }
            /// <summary>
            /// RecycleType parses EN_RecycleType like the other enum properties, and
            /// RecycleTypeString names it; StockStatus does the same for the short EN_StockStatus.
            /// </summary>
            public Core.Enums.Recycle.Type RecycleType => (Core.Enums.Recycle.Type)Enum.Parse(typeof(Core.Enums.Recycle.Type), EN_RecycleType.ToString());
            public string RecycleTypeString => RecycleType.ToString();
            public long ProductId { get; set; }
            public string PropertyNo { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string SeatWidthAttrName { get; set; }
            public short EN_StockStatus { get; set; }
            public Core.Enums.Stock.Status StockStatus => (Core.Enums.Stock.Status)Enum.Parse(typeof(Core.Enums.Stock.Status), EN_StockStatus.ToString());
            public string StockStatusString => StockStatus.ToString();
            public long StoreId { get; set; }
            /// <summary>
            /// The order, order line and recycle links are nullable, so a stock unit can appear
            /// with none of them set.
            /// </summary>
            public long? OrderMainId { get; set; }
            public long? OrderDetailId { get; set; }
            public long? RecycleMainId { get; set; }
            public string RecycleNum { get; set; }
            public string ProductName { get; set; }
            public string ProductCode { get; set; }
            public string CoverImage { get; set; }
            public int EN_Source { get; set; }
            public string OrderNum { get; set; }
            public long OwnerStoreId { get; set; }
            public string OwnerStoreName { get; set; }
            public bool IsChecked { get; set; }
        }
        public class CashOnDelivery
        {
            public string Info { get; set; }
            public decimal Charge { get; set; }

            /// <summary>
            /// ChargeAbs is Charge without its sign: -300 gives 300, and 300 stays 300.
            /// </summary>
            public decimal ChargeAbs
            {
                get
                {
                    return Math.Abs(Charge);
                }
            }
        }
    }
    public partial class Output
    {
        /// <summary>
        /// RecycleItem holds the recycle record with its creator and modifier names; order data
        /// hangs off it as an OrderMainItem in OrderObj and an OemMainItem in OemOrderObj.
        /// </summary>
        public class RecycleItem
        {
            public long Id { get; set; }
            public int EN_RecycleType { get; set; }
            public long OrderMainId { get; set; }
            public string RecycleNum { get; set; }
            public DateTime ApplyDate { get; set; }
            public DateTime? ScheduleDate { get; set; }
            public int EN_Status { get; set; }
            public string StatusString
            {
                get
                {
                    return ((Core.Enums.Recycle.Status)Enum
                            .Parse(typeof(Core.Enums.Recycle.Status),
                                EN_Status.ToString()))
                            .ToString();
                }
            }
            public decimal Freightage { get; set; }
            public string Memo { get; set; }
            public DateTime CreateDatetime { get; set; }
            public DateTime? ModifyDatetime { get; set; }
            public string CreatorName { get; set; }
            public string ModifierName { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public long? RecycleStoreId { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public int EN_ShippingMethod { get; set; }
            public string ShippingMethodString
            {
                get
                {
                    return ((ShippingMethod)Enum
                            .Parse(typeof(ShippingMethod),
                                EN_ShippingMethod.ToString()))
                            .ToString();
                }
            }
            public OrderMainItem OrderObj { get; set; }
            public OemMainItem OemOrderObj { get; set; }
            public string PageCss { get; set; }
        }

        /// <summary>
        /// OrderMainItem carries the order header with its owner store and the charge breakdowns in
        /// Details and Others.
        /// </summary>
        public class OrderMainItem
        {
            public int EN_Type { get; set; }
            public string OrderNum { get; set; }
            public string TenantName { get; set; }
            public string TenantMobile { get; set; }
            public int EN_RentedFor { get; set; }
            public string RentedForString
            {
                get
                {
                    return ((Core.Enums.OrderMain.RentedFor)Enum
                            .Parse(typeof(Core.Enums.OrderMain.RentedFor),
                                EN_RentedFor.ToString()))
                            .ToString();
                }
            }
            public int EN_Source { get; set; }
            public string SourceString
            {
                get
                {
                    return ((Core.Enums.OrderMain.Source)Enum
                            .Parse(typeof(Core.Enums.OrderMain.Source),
                                EN_Source.ToString()))
                            .ToString();
                }
            }
            public long OwnerStoreId { get; set; }
            public string OwnerStoreName { get; set; }
            public string OwnerStoreShortName { get; set; }
            public Core.Models.OrderMain.DetailCharge Details { get; set; }
            public Core.Models.OrderMain.OtherCharge Others { get; set; }
            public decimal Total
            {
                get
                {
                    // Total reads Others.Total directly, so Details does not enter it, and reading
                    // Total while Others is null throws NullReferenceException.
                    return Others.Total;
                }
            }
            public string Remark { get; set; }
        }
        /// <summary>
        /// OemMainItem groups OEM lines under one OemMarketId.
        /// </summary>
        public class OemMainItem
        {
            public long OemMarketId { get; set; }
            public List<OemDetailItem> List { get; set; }
        }
        /// <summary>
        /// Each OemDetailItem is one OEM order line with its product and seat width attribute, and
        /// Stocks lists the stock units tied to it.
        /// </summary>
        public class OemDetailItem
        {
            public long Id { get; set; }
            public long OrderDetailId { get; set; }
            public long ProductId { get; set; }
            public int Qty { get; set; }
            public long? SeatWidthAttrId { get; set; }
            public string SeatWidthAttrName { get; set; }
            public string ProductName { get; set; }
            public string ProductCode { get; set; }
            public string CoverImage { get; set; }
            public List<OemDetailStock> Stocks { get; set; }
        }
        public class OemDetailStock
        {
            public long StockId { get; set; }
            public string PropertyNo { get; set; }
            /// <summary>
            /// The order and order line the unit is currently assigned to, if any.
            /// </summary>
            public long? OrderMainId { get; set; }
            public long? OrderDetailId { get; set; }
            public short EN_Status { get; set; }
            /// <summary>
            /// StatusString parses the short EN_Status into Core.Enums.Stock.Status and returns the
            /// member name, or digits for an undefined value.
            /// </summary>
            public string StatusString { get => ((ZendeVio.Core.Enums.Stock.Status)Enum.Parse(typeof(ZendeVio.Core.Enums.Stock.Status), EN_Status.ToString())).ToString(); }
        }
    }
}
