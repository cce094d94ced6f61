/*
 * Holds the read-side shape of an order and works out its money figures on demand. FullItem
 * carries order, tenant, status and audit fields, plus Delivery, Takeback and Invoice records from
 * Order and two charge groups: DetailCharge over rented line items and OtherCharge over extra
 * service fees. Every total is a getter that is recomputed from the current lists on each read, so
 * nothing is cached and a change to a list shows at the next read. The cash-on-delivery flags
 * decide which fees are left out of Total and collected as CodFee instead. The integer EN_ fields
 * are turned into enum names for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using static ZendeVio.Core.Enums.OrderMain;

namespace ZendeVio.Core.Models
{
    /// <summary>
    /// 訂單
    /// </summary>
    public class OrderMain
    {
        /// <summary>
        /// The outer class declares no fields; its nested types are created directly, e.g. new
        /// OrderMain.FullItem().
        /// </summary>
        public OrderMain() { }

        /// <summary>
        /// 訂單 - 完整
        /// </summary>
        public class FullItem
        {
            /// <summary>
            /// 流水號
            /// </summary>
            public long Id { get; set; }

            /// <summary>
            /// 訂單編號
            /// </summary>
            public string OrderNum { get; set; }

            /// <summary>
            /// 原出貨訂單的流水號
            /// </summary>
            public long? OriginalId { get; set; }

            /// <summary>
            /// 訂單類型
            /// </summary>
            public int EN_Type { get; set; }
            /// <summary>
            /// Enum.Parse receives the numeric text of EN_Type, e.g. "2", so it returns the member
            /// with that value and ToString gives its name; a number with no matching member comes
            /// back as its digits. The same pattern backs every *String property in this file.
            /// </summary>
            public string TypeString { get => ((Enums.OrderMain.Type)Enum.Parse(typeof(Enums.OrderMain.Type), EN_Type.ToString())).ToString(); }

            /// <summary>
            /// 會員的流水號
            /// </summary>
            public long UserId { get; set; }

            /// <summary>
            /// 訂單收件人
            /// </summary>
            public string DeliveryReceiver { get; set; }

            /// <summary>
            /// 輔具承租人名稱
            /// </summary>
            public string TenantName { get; set; }

            /// <summary>
            /// 電子郵件
            /// </summary>
            public string Email { get; set; }

            /// <summary>
            /// 市話
            /// </summary>
            public string TenantPhone { get; set; }

            /// <summary>
            /// 手機
            /// </summary>
            public string TenantMobile { get; set; }

            /// <summary>
            /// 輔具承租人郵遞區號
            /// </summary>
            public string TenantZipCode { get; set; }

            /// <summary>
            /// 輔具承租人縣(巿)
            /// </summary>
            public string TenantCounty { get; set; }

            /// <summary>
            /// 輔具承租人鄉(鎮 、市、區)
            /// </summary>
            public string TenantCity { get; set; }

            /// <summary>
            /// 輔具承租人地址
            /// </summary>
            public string TenantAddress { get; set; }

            /// <summary>
            /// 輔具承租人與聯絡人關係
            /// </summary>
            public string TenantRelation { get; set; }

            /// <summary>
            /// 租用類型
            /// </summary>
            public int EN_RentedFor { get; set; }
            /// <summary>
            /// Display name for EN_RentedFor, computed on each read the same way as TypeString.
            /// </summary>
            public string RentedForString { get => ((Enums.OrderMain.RentedFor)Enum.Parse(typeof(Enums.OrderMain.RentedFor), EN_RentedFor.ToString())).ToString(); }

            /// <summary>
            /// 付費方式
            /// </summary>
            public int EN_PayMethod { get; set; }
            /// <summary>
            /// Display name for EN_PayMethod, parsed afresh on each read.
            /// </summary>
            public string PayMethodString { get => ((Enums.OrderMain.PayMethod)Enum.Parse(typeof(Enums.OrderMain.PayMethod), EN_PayMethod.ToString())).ToString(); }

            /// <summary>
            /// 原始配送方式
            /// </summary>
            public int EN_OriginalShippingMethod { get; set; }

            /// <summary>
            /// 配送方式
            /// </summary>
            public int EN_ShippingMethod { get; set; }
            /// <summary>
            /// Names EN_ShippingMethod only; EN_OriginalShippingMethod has no display property, so
            /// showing it needs its own conversion.
            /// </summary>
            public string ShippingMethodString { get => ((Enums.OrderMain.ShippingMethod)Enum.Parse(typeof(Enums.OrderMain.ShippingMethod), EN_ShippingMethod.ToString())).ToString(); }

            /// <summary>
            /// 核銷單位的流水號
            /// </summary>
            public long OwnerStoreId { get; set; }

            /// <summary>
            /// 訂單狀態
            /// </summary>
            public int EN_Status { get; set; }
            /// <summary>
            /// Display name for EN_Status from the order Status enum.
            /// </summary>
            public string StatusString { get => ((Enums.OrderMain.Status)Enum.Parse(typeof(Enums.OrderMain.Status), EN_Status.ToString())).ToString(); }

            /// <summary>
            /// 付款狀態
            /// </summary>
            public int EN_PaymentStatus { get; set; }
            /// <summary>
            /// Display name for EN_PaymentStatus; OrderOther.OtherItem uses the same enum for its
            /// own payment status.
            /// </summary>
            public string PaymentStatusString { get => ((Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString())).ToString(); }

            /// <summary>
            /// 付款時間
            /// </summary>
            public DateTime? PaymentDatetime { get; set; }

            /// <summary>
            /// 訂單來源
            /// </summary>
            public int EN_Source { get; set; }
            /// <summary>
            /// Display name for EN_Source, computed on each read.
            /// </summary>
            public string SourceString { get => ((Enums.OrderMain.Source)Enum.Parse(typeof(Enums.OrderMain.Source), EN_Source.ToString())).ToString(); }

            /// <summary>
            /// 備註
            /// </summary>
            public string Remark { get; set; }

            /// <summary>
            /// 管理者備註
            /// </summary>
            public string? Memo { get; set; }

            /// <summary>
            /// 建立人的流水號
            /// </summary>
            public long CreatorId { get; set; }

            /// <summary>
            /// 建立人名稱
            /// </summary>
            public string CreatorName { get; set; }

            /// <summary>
            /// 建立時間
            /// </summary>
            public DateTime CreateDatetime { get; set; }

            /// <summary>
            /// 修改人的流水號
            /// </summary>
            public long? ModifierId { get; set; }

            /// <summary>
            /// 修改人名稱
            /// </summary>
            public string ModifierName { get; set; }

            /// <summary>
            /// 修改時間
            /// </summary>
            public DateTime? ModifyDatetime { get; set; }

            /// <summary>
            /// 刪除時間
            /// </summary>
            public DateTime? DeleteDatetime { get; set; }

            /// <summary>
            /// 出貨
            /// </summary>
            public Order.DeliveryObj Delivery { get; set; }

            /// <summary>
            /// 取回
            /// </summary>
            public Order.DeliveryObj Takeback { get; set; }

            /// <summary>
            /// 發票
            /// </summary>
            public Order.InvoiceObj Invoice { get; set; }

            /// <summary>
            /// 是否已全部收到出貨物品
            /// </summary>
            public bool AllPackingReceived { get; set; }

            /// <summary>
            /// 耗材費是否為貨到付款
            /// </summary>
            public bool IsCodConsumableFee { get; set; }

            /// <summary>
            /// 運費是否為貨到付款
            /// </summary>
            public bool IsCodFreight { get; set; }

            /// <summary>
            /// 明細費用
            /// </summary>
            public OrderMain.DetailCharge Details { get; set; }

            /// <summary>
            /// 其它服務費用
            /// </summary>
            public OrderMain.OtherCharge Others { get; set; }

            /// <summary>
            /// 總計
            /// </summary>
            public decimal Total
            {
                // Adds the order's rental charges and any extra service fees; cash-on-delivery
                // fees are already left out inside Details.Total.
                get
                {
                    // Details is read without a null check, so it must be assigned before Total is
                    // read, unlike ConsumableFee and Freightage, which fall back to 0.
                    decimal total = Details.Total;
                    // Others may be null, meaning no extra services, and Total then equals
                    // Details.Total. Example: Details.Total 1800 and Others.Total 250 give 2050.
                    if (Others != null) total += Others.Total;
                    return total;
                }
            }

            /// <summary>
            /// 總耗材費
            /// </summary>
            public int ConsumableFee
            {
                // Forwards the consumable fee total, already multiplied by quantity in
                // DetailCharge, or 0 when Details is missing.
                get
                {
                    if (Details != null) return Details.ConsumableFee;
                    return 0;
                }
            }

            /// <summary>
            /// 總運費
            /// </summary>
            public decimal Freightage
            {
                // Forwards total freight from Details, or 0 when Details is null; this amount
                // includes every line's freight whatever the cash-on-delivery flags say.
                get
                {
                    if (Details != null) return Details.Freightage;
                    return 0;
                }
            }

            /// <summary>
            /// 貨到付款費用類型資訊
            /// </summary>
            public string CodInfo
            {
                // Builds a label naming which fees are paid on delivery; a fee counts only when
                // its flag is set and its amount is above zero.
                get
                {
                    // Checked first because, when both fees are flagged and non-zero, the
                    // single-fee checks below would also match.
                    if (IsCodConsumableFee && ConsumableFee > 0 && IsCodFreight && Freightage > 0) return "(耗材費 + 運費)";
                    // Only the consumable fee qualifies here; e.g. IsCodFreight true with
                    // Freightage 0 still lands on this line.
                    if (IsCodConsumableFee && ConsumableFee > 0) return "(耗材費)";
                    if (IsCodFreight && Freightage > 0) return "(運費)";
                    // When no fee qualifies, including both flags set but both amounts 0, the
                    // label is empty.
                    return "";
                }
            }

            /// <summary>
            /// 貨到付款需繳交的費用金額
            /// </summary>
            public decimal CodFee
            {
                // Sums the fees collected on delivery using this item's flags, while Details.Total
                // leaves them out using DetailCharge's own flags; the two pairs must match for
                // Total plus CodFee to cover every charge. Example: ConsumableFee 100, Freightage
                // 150, only IsCodFreight set gives 150.
                get
                {
                    decimal amount = 0;
                    // Unlike CodInfo, there is no positive-amount check; a zero fee simply adds
                    // nothing.
                    if (IsCodConsumableFee) amount += ConsumableFee;
                    if (IsCodFreight) amount += Freightage;
                    return amount;
                }
            }
        }
        /// <summary>
        /// Groups the order's rented line items and rolls them up into category totals; each total
        /// is recomputed from List on every read and is 0 when List is null.
        /// </summary>
        public class DetailCharge
        {
            /// <summary>
            /// 訂單明細
            /// </summary>
            public List<OrderDetail.DetailItem> List { get; set; }

            /// <summary>
            /// 總運費
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    // Takes each item's Freightage as it stands, with no quantity factor.
                    if (List != null) return List.Sum(o => o.Freightage);
                    return 0;
                }
            }

            /// <summary>
            /// 租金總計
            /// </summary>
            public int SubTotal
            {
                get
                {
                    // Each item's SubTotal is summed as given; Enumerable.Sum on int throws
                    // OverflowException if the total leaves the int range.
                    if (List != null) return List.Sum(o => o.SubTotal);
                    return 0;
                }
            }

            /// <summary>
            /// 耗材費總計
            /// </summary>
            public int ConsumableFee
            {
                get
                {
                    // The consumable fee is per unit, so it is multiplied by Qty: 2 units at 50
                    // give 100.
                    if (List != null) return List.Sum(o => (o.ConsumableFee * o.Qty));
                    return 0;
                }
            }

            /// <summary>
            /// 押金總計
            /// </summary>
            public int Deposit
            {
                get
                {
                    // The deposit is also per unit: Qty 3 with Deposit 1000 adds 3000.
                    if (List != null) return List.Sum(o => o.Deposit * o.Qty);
                    return 0;
                }
            }

            /// <summary>
            /// 押金退款總計
            /// </summary>
            public int DepositRefund
            {
                get
                {
                    // Refunds are summed for reporting only; Total below does not subtract them.
                    if (List != null) return List.Sum(o => o.DepositRefund);
                    return 0;
                }
            }

            /// <summary>
            /// 加購商品總計
            /// </summary>
            public int SuppliesTotal
            {
                get
                {
                    // Each item's supplies total is taken unchanged, with no quantity factor added
                    // here.
                    if (List != null) return List.Sum(o => o.SuppliesTotal);
                    return 0;
                }
            }

            /// <summary>
            /// 選購商品總計
            /// </summary>
            public int AdditionsTotal
            {
                get
                {
                    // Each item's additions total is taken unchanged.
                    if (List != null) return List.Sum(o => o.AdditionsTotal);
                    return 0;
                }
            }

            /// <summary>
            /// 耗材費是否為貨到付款
            /// </summary>
            public bool IsCodConsumableFee { get; set; }

            /// <summary>
            /// 運費是否為貨到付款
            /// </summary>
            public bool IsCodFreight { get; set; }

            /// <summary>
            /// 總計
            /// </summary>
            public decimal Total
            {
                // The amount charged up front: rent, deposit, supplies and additions always, plus
                // the consumable fee and freight only when they are not collected on delivery.
                get
                {
                    // Example: SubTotal 1000, Deposit 500, SuppliesTotal 200 and AdditionsTotal 0
                    // start the total at 1700.
                    decimal total = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
                    // With ConsumableFee 100 and IsCodConsumableFee false, the total becomes 1800.
                    if (!IsCodConsumableFee) total += ConsumableFee;
                    // With Freightage 150 and IsCodFreight true, freight is left out and 1800 is
                    // returned; FullItem.CodFee picks up the 150 instead.
                    if (!IsCodFreight) total += Freightage;
                    return total;
                }
            }
        }
        /// <summary>
        /// Wraps the extra service items and splits their fees by who pays; UserBilling and
        /// StoreBilling each build a new BillingTarget on every read.
        /// </summary>
        public class OtherCharge
        {
            /// <summary>
            /// 其它服務
            /// </summary>
            public List<OrderOther.OtherItem> List { get; set; }

            /// <summary>
            /// 客戶需支付的其它服務費用
            /// </summary>
            public OrderMain.OtherCharge.BillingTarget UserBilling
            {
                // Filters to items billed to the user, then sums their freight-type fees, their
                // repair-type fees and all their fees. Total can therefore be more than Freightage
                // plus Repair when other service types exist. Example: user fees of 100 freight,
                // 300 repair and 50 of another type give 100, 300 and 450.
                get
                {
                    if (List != null)
                    {
                        var ltFltgs = List.Where(o => o.EN_BillingTarget == (int)Enums.OrderOther.BillingTarget.User);
                        if (ltFltgs != null)
                        {
                            // The Where query is deferred, so each of the three sums walks List
                            // again.
                            return new OrderMain.OtherCharge.BillingTarget()
                            {
                                Freightage = ltFltgs.Where(o => o.EN_Type == (int)Enums.OrderOther.Type.Freightage).Sum(o => o.Fee),
                                Repair = ltFltgs.Where(o => o.EN_Type == (int)Enums.OrderOther.Type.Repair).Sum(o => o.Fee),
                                Total = ltFltgs.Sum(o => o.Fee)
                            };
                        }
                    }

                    // With no List, every amount in the returned object keeps the decimal default
                    // of 0.
                    return new OrderMain.OtherCharge.BillingTarget();
                }
            }

            /// <summary>
            /// 廠商需支付的其它服務費用
            /// </summary>
            public OrderMain.OtherCharge.BillingTarget StoreBilling
            {
                // Same computation as UserBilling, limited to items whose billing target is Store.
                get
                {
                    if (List != null)
                    {
                        var ltFltgs = List.Where(o => o.EN_BillingTarget == (int)Enums.OrderOther.BillingTarget.Store);
                        if (ltFltgs != null)
                        {
                            return new OrderMain.OtherCharge.BillingTarget()
                            {
                                Freightage = ltFltgs.Where(o => o.EN_Type == (int)Enums.OrderOther.Type.Freightage).Sum(o => o.Fee),
                                Repair = ltFltgs.Where(o => o.EN_Type == (int)Enums.OrderOther.Type.Repair).Sum(o => o.Fee),
                                Total = ltFltgs.Sum(o => o.Fee)
                            };
                        }
                    }

                    // Zero-filled result when List is null.
                    return new OrderMain.OtherCharge.BillingTarget();
                }
            }

            /// <summary>
            /// 總計
            /// </summary>
            public decimal Total
            {
                // Sums every fee whatever its billing target, so it equals UserBilling.Total plus
                // StoreBilling.Total only when each item targets User or Store.
                get
                {
                    if (List != null) return List.Sum(o => o.Fee);
                    return 0;
                }
            }

            /// <summary>
            /// 應支付和總計
            /// </summary>
            public class BillingTarget
            {
                /// <summary>
                /// 運費
                /// </summary>
                public decimal Freightage { get; set; }

                /// <summary>
                /// 維修包修費用
                /// </summary>
                public decimal Repair { get; set; }

                /// <summary>
                /// 總計
                /// </summary>
                public decimal Total { get; set; }
            }
        }
    }

    /// <summary>
    /// 訂單配送與發票資料
    /// </summary>
    public class Order
    {
        /// <summary>
        /// Like OrderMain, Order has no fields; DeliveryObj and InvoiceObj serve as the Delivery,
        /// Takeback and Invoice records of FullItem and as OrderOther.OtherItem.Delivery.
        /// </summary>
        public Order() { }

        /// <summary>
        /// 配送資料
        /// </summary>
        public class DeliveryObj
        {
            /// <summary>
            /// 流水號
            /// </summary>
            public long Id { get; set; }

            /// <summary>
            /// 訂單的流水號
            /// </summary>
            public long OrderId { get; set; }

            /// <summary>
            /// 類型
            /// </summary>
            public int EN_Type { get; set; }

            /// <summary>
            /// 收件人
            /// </summary>
            public string Receiver { get; set; }

            /// <summary>
            /// 手機
            /// </summary>
            public string Mobile { get; set; }

            /// <summary>
            /// 市話
            /// </summary>
            public string Phone { get; set; }

            /// <summary>
            /// MarketId and StoreId are non-nullable ids, so an unset value reads as 0.
            /// </summary>
            public long MarketId { get; set; }

            public long StoreId { get; set; }

            /// <summary>
            /// 郵遞區號
            /// </summary>
            public string ZipCode { get; set; }

            /// <summary>
            /// 縣(巿)
            /// </summary>
            public string County { get; set; }

            /// <summary>
            /// 鄉(鎮 、市、區)
            /// </summary>
            public string City { get; set; }

            /// <summary>
            /// 地址
            /// </summary>
            public string Address { get; set; }

            /// <summary>
            /// Nullable, so a delivery can carry no freight area id at all.
            /// </summary>
            public long? FreightAreaId { get; set; }

            /// <summary>
            /// 備註
            /// </summary>
            public string Memo { get; set; }
        }

        /// <summary>
        /// 發票資料
        /// </summary>
        public class InvoiceObj
        {
            /// <summary>
            /// 發票類型
            /// </summary>
            public int EN_InvoiceType { get; set; }
            /// <summary>
            /// Display name for EN_InvoiceType, parsed the same way as the order's status names.
            /// </summary>
            public string InvoiceTypeString { get => ((Enums.OrderMain.InvoiceType)Enum.Parse(typeof(Enums.OrderMain.InvoiceType), EN_InvoiceType.ToString())).ToString(); }

            /// <summary>
            /// The tax number and title are held as given; nothing in this class checks their
            /// format.
            /// </summary>
            public string InvoiceTaxNo { get; set; }

            public string InvoiceTitle { get; set; }

            /// <summary>
            /// Numeric bill type; BillTypeString below turns it into its enum name on each read.
            /// </summary>
            public int EN_BillType { get; set; }
            public string BillTypeString { get => ((Enums.OrderMain.BillType)Enum.Parse(typeof(Enums.OrderMain.BillType), EN_BillType.ToString())).ToString(); }

            /// <summary>
            /// 收件人
            /// </summary>
            public string Receiver { get; set; }

            /// <summary>
            /// 手機
            /// </summary>
            public string Mobile { get; set; }

            /// <summary>
            /// 郵遞區號
            /// </summary>
            public string ZipCode { get; set; }

            /// <summary>
            /// 縣(巿)
            /// </summary>
            public string County { get; set; }

            /// <summary>
            /// 鄉(鎮 、市、區)
            /// </summary>
            public string City { get; set; }

            /// <summary>
            /// 地址
            /// </summary>
            public string Address { get; set; }

            /// <summary>
            /// Held as plain text, with no format check in this class.
            /// </summary>
            public string MobileBarcode { get; set; }
        }
    }
}
