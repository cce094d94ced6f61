/*
 * Nested data shapes for order mail. OrderMain.Item holds the order header and tenant contact
 * details, and OrderDetail.Item holds one rented product with its dates and its gift, supply and
 * add-on sub-items. OrderMain.DetailItemCharge rolls a list of those items up into order totals.
 * Every charge is a get-only property worked out on each read, so totals follow whatever item
 * values and flags are set at that moment. OrderOther.Item carries a separate fee with a type
 * code.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Models
{
    public class Mail
    {
        #region 訂單Email

        #region 訂單主檔
        public class OrderMain
        {
            public class Item
            {
                public long Id { get; set; }
                public string OrderNum { get; set; }
                public string TenantName { get; set; }
                public string TenantPhone { get; set; }
                public string TenantMobile { get; set; }
                public string TenantZipCode { get; set; }
                public string TenantCounty { get; set; }
                public string TenantCity { get; set; }
                public string TenantAddress { get; set; }
                public string Remark { get; set; }
                public int EN_PayMethod { get; set; }
                public int EN_ShippingMethod { get; set; }
                public DateTime CreateDatetime { get; set; }
            }

            #region 收租明細與計費
            /// <summary>
            /// Adds up the charges of the detail items in List by reading each item's computed
            /// properties. A null List makes every sum zero, and an empty list also sums to zero.
            /// </summary>
            public class DetailItemCharge
            {
                public List<OrderDetail.Item> List { get; set; }
                public decimal Freightage  // 總運費
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.Freightage); }
                        return decimal.Zero;
                    }
                }
                public int SubTotal  // 小計
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.SubTotal); }
                        return 0;
                    }
                }
                /// <summary>
                /// On the item, ConsumableFee is per unit, so it is multiplied by that item's Qty
                /// here, and Deposit below is handled the same way. SubTotal, SuppliesTotal and
                /// AdditionsTotal already include quantity on the item.
                /// </summary>
                public int ConsumableFee  // 備品費用
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.ConsumableFee * o.Qty); }
                        return 0;
                    }
                }
                public int Deposit  // 約定金
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.Deposit * o.Qty); }
                        return 0;
                    }
                }
                public int SuppliesTotal  // 加租品項總計
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.SuppliesTotal); }
                        return 0;
                    }
                }
                public int AdditionsTotal  // 加購品項總計
                {
                    get
                    {
                        if (List != null) { return List.Sum(o => o.AdditionsTotal); }
                        return 0;
                    }
                }
                /// <summary>
                /// When a flag is set, Total leaves out the matching amount. When it is false,
                /// which is the default, the amount is included.
                /// </summary>
                public bool IsCodConsumableFee { get; set; }
                public bool IsCodFreight { get; set; }
                /// <summary>
                /// Example: SubTotal 1000, Deposit 500, SuppliesTotal 0 and AdditionsTotal 200,
                /// with ConsumableFee 100, Freightage 150, IsCodConsumableFee false and
                /// IsCodFreight true. This gives 1000 + 500 + 0 + 200 + 100 = 1800, with the
                /// freight left out.
                /// </summary>
                public decimal Total  // 應付總額
                {
                    get
                    {
                        decimal decTotal = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
                        if (!IsCodConsumableFee) { decTotal += ConsumableFee; }
                        if (!IsCodFreight) { decTotal += Freightage; }
                        return decTotal;
                    }
                }
            }
            #endregion
        }
        #endregion

        #region 租賃訂單明細
        public class OrderDetail
        {
            public class Item
            {
                public long ProductId { get; set; }
                public string ProductName { get; set; }
                public string CoverImage { get; set; }
                public int EN_PeriodType { get; set; }
                public int UnitPrice { get; set; }
                public int Qty { get; set; }
                public string SeatWidthAttrName { get; set; }
                public DateTime? StartDate { get; set; }
                /// <summary>
                /// Empty string, not null, when no date is set.
                /// </summary>
                public string StartDateString { get { return StartDate.HasValue? StartDate.Value.ToString("yyyy-MM-dd"):""; } }
                public DateTime? EndDate { get; set; }
                public string EndDateString { get { return EndDate.HasValue ? EndDate.Value.ToString("yyyy-MM-dd"):""; } }
                /// <summary>
                /// Days and PeriodQty are delegated to OrderHelper with the period type and both
                /// dates. PeriodQty drives both the rental price and the supply prices below.
                /// </summary>
                public int Days { get { return OrderHelper.Days(StartDate, EndDate); } }
                public int PeriodQty { get { return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); } }
                public int ConsumableFee { get; set; }
                public int Deposit { get; set; }
                public decimal DeliveryFreightage { get; set; }
                public decimal TakebackFreightage { get; set; }
                public decimal Freightage { get { return DeliveryFreightage + TakebackFreightage; } }
                /// <summary>
                /// Rental charge for the line, for example UnitPrice 300, PeriodQty 2 and Qty 3
                /// give 1800.
                /// </summary>
                public int SubTotal { get { return UnitPrice * PeriodQty * Qty; } }
                /// <summary>
                /// Adds the per-unit consumable fee and deposit times Qty, plus the sub-item
                /// totals. Freight is not included, and unlike DetailItemCharge.Total no flag
                /// removes anything.
                /// </summary>
                public int Total { get { return SubTotal + (ConsumableFee * Qty) + (Deposit * Qty) + SuppliesTotal + AdditionsTotal; } }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltGifts { get; set; }
                /// <summary>
                /// Lists names with quantities only and no price, or gives an empty string when
                /// there are none.
                /// </summary>
                public string Gifts { get { return ltGifts != null && ltGifts.Count > 0 ? ("包含品項： " + string.Join("、", ltGifts.Select(o => o.ProductName + " x " + o.Qty).ToList())) : ""; } }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltSupplies { get; set; }
                /// <summary>
                /// A supply's shown price is multiplied by the line's PeriodQty, so UnitPrice 50
                /// with PeriodQty 2 shows " $100". A UnitPrice of zero or less shows no price.
                /// </summary>
                public string Supplies { get { return ltSupplies != null && ltSupplies.Count > 0 ? ("加租品項：" + string.Join("、", ltSupplies.Select(o => o.ProductName + (o.UnitPrice>0?" $" + (o.UnitPrice * PeriodQty):"") + " x " + o.Qty).ToList())) : ""; } }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltAdditions { get; set; }
                public string Additions { get { return ltAdditions != null && ltAdditions.Count > 0 ? ("加購品項：" + string.Join("、", ltAdditions.Select(o => o.ProductName +" $"+(o.UnitPrice)+ " x " + o.Qty).ToList())) : ""; } }
                /// <summary>
                /// Sums UnitPrice × PeriodQty × the supply's own Qty, and the line's Qty does not
                /// multiply it. Additions below are priced once per unit with no period factor.
                /// </summary>
                public int SuppliesTotal { get { return ltSupplies != null && ltSupplies.Count > 0 ? ltSupplies.Sum(o => (o.UnitPrice * PeriodQty) * o.Qty) : 0; } }
                public int AdditionsTotal { get { return ltAdditions != null && ltAdditions.Count > 0 ? ltAdditions.Sum(o => (o.UnitPrice) * o.Qty) : 0; } }
            }
        }
        #endregion

        #region 訂單其他費用設定
        public class OrderOther
        {
            public class Item
            {
                public long Id { get; set; }
                public decimal Fee { get; set; }
                public int EN_Type { get; set; }
            }
        }
        #endregion

        #endregion
    }
}
