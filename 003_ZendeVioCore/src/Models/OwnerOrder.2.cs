/*
 * Shapes orders for a per-store list and works out their money figures on read. ListItem carries
 * the order's key fields, typed enum views of its EN_ codes, Delivery, the stock list, and two
 * charge groups: DetailCharge over DetailItem rows and OtherCharge over OtherItem fees. Each
 * DetailItem folds the renewal rows in ltRenews into its own rent, freight, supplies and
 * additions, one level deep, and DetailCharge sums those per-item figures. The flags on
 * DetailCharge keep the consumable fee and freight out of Total, while ListItem.CodFee adds them
 * up using ListItem's own flags.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Models
{
    /// <summary>
    /// 訂單-核銷單位
    /// </summary>
    public class OwnerOrder
    {
        /// <summary>
        /// The outer class has no fields; the nested types are used on their own.
        /// </summary>
        public OwnerOrder() { }

        /// <summary>
        /// 訂單列表項目
        /// </summary>
        public class ListItem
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
            /// 輔具承租人名稱
            /// </summary>
            public string TenantName { get; set; }

            /// <summary>
            /// 手機
            /// </summary>
            public string TenantMobile { get; set; }

            /// <summary>
            /// 配送方式
            /// </summary>
            public int EN_ShippingMethod { get; set; }
            /// <summary>
            /// Parses EN_ShippingMethod into the enum itself so callers can compare values; the
            /// string property below is built from it, so both parse again on every read.
            /// </summary>
            public Enums.OrderMain.ShippingMethod ShippingMethod { get => (Enums.OrderMain.ShippingMethod)Enum.Parse(typeof(Enums.OrderMain.ShippingMethod), EN_ShippingMethod.ToString()); }
            public string ShippingMethodString { get => ShippingMethod.ToString(); }

            /// <summary>
            /// 核銷單位的流水號
            /// </summary>
            public long OwnerStoreId { get; set; }

            /// <summary>
            /// 核銷單位名稱
            /// </summary>
            public string OwnerStoreName { get; set; }

            /// <summary>
            /// 訂單狀態
            /// </summary>
            public int EN_Status { get; set; }
            /// <summary>
            /// Typed order status from EN_Status; a number with no matching member still parses and
            /// prints as digits.
            /// </summary>
            public Enums.OrderMain.Status Status { get => (Enums.OrderMain.Status)Enum.Parse(typeof(Enums.OrderMain.Status), EN_Status.ToString()); }
            public string StatusString { get => Status.ToString(); }

            /// <summary>
            /// 租用類型
            /// </summary>
            public int EN_RentedFor { get; set; }
            /// <summary>
            /// Typed rental type, parsed on each read like the other enum views.
            /// </summary>
            public Enums.OrderMain.RentedFor RentedFor { get => (Enums.OrderMain.RentedFor)Enum.Parse(typeof(Enums.OrderMain.RentedFor), EN_RentedFor.ToString()); }
            public string RentedForString { get => RentedFor.ToString(); }

            /// <summary>
            /// 付費方式
            /// </summary>
            public int EN_PayMethod { get; set; }
            public Enums.OrderMain.PayMethod PayMethod { get => (Enums.OrderMain.PayMethod)Enum.Parse(typeof(Enums.OrderMain.PayMethod), EN_PayMethod.ToString()); }
            public string PayMethodString { get => PayMethod.ToString(); }

            /// <summary>
            /// 付款狀態
            /// </summary>
            public int EN_PaymentStatus { get; set; }
            /// <summary>
            /// Typed payment status; PaymentStatusString is built from it.
            /// </summary>
            public Enums.OrderMain.PaymentStatus PaymentStatus { get => (Enums.OrderMain.PaymentStatus)Enum.Parse(typeof(Enums.OrderMain.PaymentStatus), EN_PaymentStatus.ToString()); }
            public string PaymentStatusString { get => PaymentStatus.ToString(); }

            /// <summary>
            /// 訂單建立時間
            /// </summary>
            public DateTime CreateDatetime { get; set; }

            /// <summary>
            /// 續約訂單數量
            /// </summary>
            public int RenewOrderCount { get; set; }

            /// <summary>
            /// 耗材費是否為貨到付款
            /// </summary>
            public bool IsCodConsumableFee { get; set; }

            /// <summary>
            /// 運費是否為貨到付款
            /// </summary>
            public bool IsCodFreight { get; set; }

            /// <summary>
            /// 出貨
            /// </summary>
            public Order.DeliveryObj Delivery { get; set; }

            /// <summary>
            /// 明細費用
            /// </summary>
            public OwnerOrder.DetailCharge Details { get; set; }

            /// <summary>
            /// 其它服務費用
            /// </summary>
            public OwnerOrder.OtherCharge Others { get; set; }

            /// <summary>
            /// 總計
            /// </summary>
            public decimal Total { get => Details.Total + Others.Total; }

            /// <summary>
            /// 總耗材費
            /// </summary>
            public int ConsumableFee
            {
                // The consumable fee, summed per unit times quantity in DetailCharge, or 0 when
                // Details is null.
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
                // Freight from Details, which already includes each item's renewal freight; 0 when
                // Details is null.
                get
                {
                    if (Details != null) return Details.Freightage;
                    return 0;
                }
            }

            /// <summary>
            /// 貨到付款需繳交的費用金額
            /// </summary>
            public decimal CodFee
            {
                // The amount collected on delivery, built from ListItem's flags. Example:
                // ConsumableFee 80, Freightage 120 and both flags set give 200. DetailCharge has
                // its own pair of flags, and Total drops these fees only when that pair is set
                // too.
                get
                {
                    decimal amount = 0;
                    if (IsCodConsumableFee) amount += ConsumableFee;
                    if (IsCodFreight) amount += Freightage;
                    return amount;
                }
            }

            /// <summary>
            /// 訂單的產品庫存清單
            /// </summary>
            public List<Models.Stock.ListItem> ltStocks { get; set; }
            /// <summary>
            /// Joins each stock row's PropertyNo with commas, e.g. "P1,P2"; ltStocks must be
            /// assigned, and an empty list gives an empty string.
            /// </summary>
            public string StockPropertyNos { get => string.Join(",", ltStocks.Select(o => o.PropertyNo).ToList()); }
        }
        /// <summary>
        /// The same roll-up as OrderMain.DetailCharge, but over OwnerOrder.DetailItem and without a
        /// deposit refund total; every figure is recomputed from List on each read and is 0 when
        /// List is null.
        /// </summary>
        public class DetailCharge
        {
            /// <summary>
            /// 訂單明細
            /// </summary>
            public List<OwnerOrder.DetailItem> List { get; set; }

            /// <summary>
            /// 總運費
            /// </summary>
            public decimal Freightage
            {
                get
                {
                    // Each item's Freightage already includes its renewals' delivery and takeback
                    // freight.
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
                    // Each item's SubTotal covers the item and its renewals, so renewals are not
                    // counted a second time here.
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
                    // Per-unit consumable fee times Qty, taken from the top-level items only;
                    // renewal rows add nothing to this figure.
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
                    // Per-unit deposit times Qty, again from the top-level items only.
                    if (List != null) return List.Sum(o => o.Deposit * o.Qty);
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
                    // Supplies total per item, renewals included.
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
                    // Additions total per item, renewals included.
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
                // The upfront amount: rent, deposit, supplies and additions, plus the consumable
                // fee and freight unless they are flagged as cash on delivery.
                get
                {
                    // Example: SubTotal 900, Deposit 2000, SuppliesTotal 60 and AdditionsTotal 150
                    // start at 3110.
                    decimal total = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
                    // Adding a consumable fee of 80 that is not paid on delivery makes 3190.
                    if (!IsCodConsumableFee) total += ConsumableFee;
                    // A freight of 120 paid on delivery is skipped, so 3190 is returned.
                    if (!IsCodFreight) total += Freightage;
                    return total;
                }
            }
        }

        /// <summary>
        /// 訂單租用項目
        /// </summary>
        public class DetailItem
        {
            /// <summary>
            /// 產品編號
            /// </summary>
            public string ProductCode { get; set; }

            /// <summary>
            /// 產品封面圖
            /// </summary>
            public string? CoverImage { get; set; }

            /// <summary>
            /// 租期類型
            /// </summary>
            public int EN_PeriodType { get; set; }

            /// <summary>
            /// 單價
            /// </summary>
            public int UnitPrice { get; set; }

            /// <summary>
            /// 數量
            /// </summary>
            public int Qty { get; set; }

            /// <summary>
            /// 起始日
            /// </summary>
            public DateTime? StartDate { get; set; }

            /// <summary>
            /// 到期日(商業邏輯決定的實際到期日)
            /// </summary>
            public DateTime? EndDate { get; set; }

            /// <summary>
            /// 針對歸還時間的最後實際到期日
            /// </summary>
            public DateTime? FinalEndDate { get; set; }

            /// <summary>
            /// 租期度數
            /// </summary>
            public int PeriodQty { get => OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); }

            /// <summary>
            /// 耗材費
            /// </summary>
            public int ConsumableFee { get; set; }

            /// <summary>
            /// 押金
            /// </summary>
            public int Deposit { get; set; }

            /// <summary>
            /// 輔具配送到承租人指定地點的運費
            /// </summary>
            public decimal DeliveryFreightage { get; set; }

            /// <summary>
            /// 輔具從承租人指定地點取回的運費
            /// </summary>
            public decimal TakebackFreightage { get; set; }

            /// <summary>
            /// 總運費(租借、延租)
            /// </summary>
            public decimal Freightage
            {
                // Freight for the item and each direct renewal; only a renewal's own delivery and
                // takeback amounts are read, so renewals nested inside a renewal are not counted.
                get
                {
                    decimal totalFrgt = DeliveryFreightage + TakebackFreightage;
                    // Example: 100 delivery plus 100 takeback, with one renewal charging 50
                    // delivery and 0 takeback, gives 250.
                    if (ltRenews != null && ltRenews.Count > 0) totalFrgt += ltRenews.Sum(o => o.DeliveryFreightage + o.TakebackFreightage);
                    return totalFrgt;
                }
            }

            /// <summary>
            /// 核銷單位處理狀態
            /// </summary>
            public int EN_Status { get; set; }
            /// <summary>
            /// Typed item status from Enums.OrderDetail.Status, parsed on each read.
            /// </summary>
            public Enums.OrderDetail.Status Status { get => (Enums.OrderDetail.Status)Enum.Parse(typeof(Enums.OrderDetail.Status), EN_Status.ToString()); }
            public string StatusString { get => Status.ToString(); }

            /// <summary>
            /// 贈品
            /// </summary>
            public List<OrderDetail.SubDetail> ltGifts { get; set; }

            /// <summary>
            /// 配件商品
            /// </summary>
            public List<OrderDetail.SubDetail> ltBundles { get; set; }

            /// <summary>
            /// 加購商品
            /// </summary>
            public List<OrderDetail.SubDetail> ltSupplies { get; set; }

            /// <summary>
            /// 選購商品
            /// </summary>
            public List<OrderDetail.SubDetail> ltAdditions { get; set; }

            /// <summary>
            /// 續約租用項目
            /// </summary>
            public List<Models.OwnerOrder.DetailItem> ltRenews { get; set; }

            /// <summary>
            /// 租金合計(租借、延租)
            /// </summary>
            public int SubTotal
            {
                // Rent is unit price times the number of periods times quantity, for the item and
                // for each direct renewal.
                get
                {
                    // Example: UnitPrice 300, PeriodQty 2 and Qty 1 give 600; a renewal at 300 for
                    // 1 period and 1 unit adds 300, for 900.
                    int total = UnitPrice * PeriodQty * Qty;
                    if (ltRenews != null && ltRenews.Count > 0) total += ltRenews.Sum(o => o.UnitPrice * o.PeriodQty * o.Qty);
                    return total;
                }
            }

            /// <summary>
            /// 加購商品總計(租借、延租)
            /// </summary>
            public int SuppliesTotal
            {
                // Supplies are priced per period: each supply's UnitPrice times its Qty times the
                // owning row's PeriodQty. The item's supplies use the item's periods, and a
                // renewal's supplies use that renewal's periods.
                get
                {
                    // Starts at 0, so an item with no supplies and no renewals returns 0.
                    int total = 0;

                    //加購
                    if (ltSupplies != null && ltSupplies.Count > 0) total = ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);

                    //續約
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (OwnerOrder.DetailItem item in ltRenews)
                        {
                            // Example: a renewal with PeriodQty 3 and one supply at 20 for 1 unit
                            // adds 60.
                            if (item.ltSupplies != null && item.ltSupplies.Count > 0) total += item.ltSupplies.Sum(o => o.UnitPrice * item.PeriodQty * o.Qty);
                        }
                    }

                    //返回
                    return total;
                }
            }

            /// <summary>
            /// 選購商品總計(租借、延租)
            /// </summary>
            public int AdditionsTotal
            {
                // Additions are one-off charges: UnitPrice times Qty with no period factor, for
                // the item and each direct renewal.
                get
                {
                    int total = 0;

                    //選購
                    if (ltAdditions != null && ltAdditions.Count > 0) total = ltAdditions.Sum(o => o.UnitPrice * o.Qty);

                    //續約
                    if (ltRenews != null && ltRenews.Count > 0)
                    {
                        foreach (OwnerOrder.DetailItem item in ltRenews)
                        {
                            // Example: a renewal with one addition at 150 for 1 unit adds 150,
                            // whatever its period.
                            if (item.ltAdditions != null && item.ltAdditions.Count > 0) total += item.ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                        }
                    }

                    //返回
                    return total;
                }
            }

            /// <summary>
            /// 總計
            /// </summary>
            public int Total { get => SubTotal + (ConsumableFee * Qty) + (Deposit * Qty) + SuppliesTotal + AdditionsTotal; }
        }

        /// <summary>
        /// 訂單其它服務費用項目
        /// </summary>
        public class OtherCharge
        {
            /// <summary>
            /// 其它服務
            /// </summary>
            public List<OwnerOrder.OtherItem> List { get; set; }

            /// <summary>
            /// 總計
            /// </summary>
            public decimal Total
            {
                // Sums every fee whatever its type, or 0 when List is null.
                get
                {
                    if (List != null) return List.Sum(o => o.Fee);
                    return 0;
                }
            }
        }
        /// <summary>
        /// A minimal service fee row that holds only Fee and the service type; OtherCharge sums Fee
        /// without looking at the type.
        /// </summary>
        public class OtherItem
        {
            /// <summary>
            /// 費用
            /// </summary>
            public decimal Fee { get; set; }

            /// <summary>
            /// 服務類型
            /// </summary>
            public int EN_Type { get; set; }
            /// <summary>
            /// Typed service type, parsed from EN_Type on each read.
            /// </summary>
            public Enums.OrderOther.Type Type { get => (Enums.OrderOther.Type)Enum.Parse(typeof(Enums.OrderOther.Type), EN_Type.ToString()); }
        }
    }
}
