/*
 * Holds an order's header data and works out its charges. FullItem stores enum fields as integer
 * codes and turns them back into member names on read. It takes its totals from a DetailCharge,
 * which covers the per-item rental lines, and an OtherCharge, which covers extra fees split by
 * billing target. Every amount is computed from the nested lists each time it is read and is never
 * stored, so editing a list or a flag changes the results at once. FullItem and DetailCharge each
 * keep their own cash-on-delivery flags, and this code does not keep them in sync.
 */
using ZendeVio.Core.Enums;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Text.Json.Serialization;
using OrderMainEnums = ZendeVio.Core.Enums.OrderMain;
using OrderDetailEnums = ZendeVio.Core.Enums.OrderDetail;
using OrderOtherEnums = ZendeVio.Core.Enums.OrderOther;

namespace ZendeVio.Core.Models
{
    public class OrderMain
    {
        public class FullItem
        {
            public long Id { get; set; }
            public string OrderNum { get; set; } = null!;
            public long? OriginalId { get; set; } = null!;

            // 為verifyOrder倉移產生的訂單
            public bool IsStoreTransfer { get; set; } = false;

            public int EN_Type { get; set; }
            /// <summary>
            /// Enum.Parse reads the numeric string, so a code with no named member in the enum
            /// comes back as its digits instead of a name; the other *String properties below work
            /// the same way.
            /// </summary>
            public string TypeString { get { return ((OrderMainEnums.Type)Enum.Parse(typeof(OrderMainEnums.Type), EN_Type.ToString())).ToString(); } }
            public long UserId { get; set; } = 0;
            public string DeliveryReceiver { get; set; } = null!;
            public string TenantName { get; set; } = null!;
            public string? Email { get; set; } = null!;
            public string? TenantPhone { get; set; } = null!;
            public string TenantMobile { get; set; } = null!;
            public string TenantZipCode { get; set; } = null!;
            public string TenantCounty { get; set; } = null!;
            public string TenantCity { get; set; } = null!;
            public string TenantAddress { get; set; } = null!;
            public string TenantRelation { get; set; } = null!;
            public int EN_RentedFor { get; set; }
            public string RentedForString { get { return ((OrderMainEnums.RentedFor)Enum.Parse(typeof(OrderMainEnums.RentedFor), EN_RentedFor.ToString())).ToString(); } }
            public int EN_ShipPlace { get; set; }
            /// <summary>
            /// A code of zero or below gives an empty string instead of being parsed, so an order
            /// with no ship place shows nothing.
            /// </summary>
            public string ShipPlaceString { get { return EN_ShipPlace <= 0 ? "" : ((OrderDetailEnums.ShipPlace)Enum.Parse(typeof(OrderDetailEnums.ShipPlace), EN_ShipPlace.ToString())).ToString(); } }
            public int EN_PayMethod { get; set; }
            public string PayMethodString { get { return ((OrderMainEnums.PayMethod)Enum.Parse(typeof(OrderMainEnums.PayMethod), EN_PayMethod.ToString())).ToString(); } }
            public int EN_OriginalShippingMethod { get; set; }
            public int EN_ShippingMethod { get; set; }
            public string ShippingMethodString { get { return ((OrderMainEnums.ShippingMethod)Enum.Parse(typeof(OrderMainEnums.ShippingMethod), EN_ShippingMethod.ToString())).ToString(); } }
            public long OwnerStoreId { get; set; }
            public int EN_Status { get; set; }
            public string StatusString { get { return ((OrderMainEnums.Status)Enum.Parse(typeof(OrderMainEnums.Status), EN_Status.ToString())).ToString(); } }
            public int EN_PaymentStatus { get; set; }
            public string PaymentStatusString { get { return ((OrderMainEnums.PaymentStatus)Enum.Parse(typeof(OrderMainEnums.PaymentStatus), EN_PaymentStatus.ToString())).ToString(); } }
            public DateTime? PaymentDatetime { get; set; }
            public int EN_Source { get; set; }
            public string SourceString { get { return ((OrderMainEnums.Source)Enum.Parse(typeof(OrderMainEnums.Source), EN_Source.ToString())).ToString(); } }
            public string? Remark { get; set; }
            public string? Memo { get; set; }
            public long CreatorId { get; set; }
            public string CreatorName { get; set; } = null!;
            public DateTime CreateDatetime { get; set; }
            public long? ModifierId { get; set; }
            public string ModifierName { get; set; } = null!;
            public DateTime? ModifyDatetime { get; set; }
            public DateTime? DeleteDatetime { get; set; }

            public Order.DeliveryObj? Delivery { get; set; }
            public Order.DeliveryObj? Takeback { get; set; }

            public Order.InvoiceObj Invoice { get; set; } = null!;
            public bool AllPackingReceived { get; set; } = false;
            public bool IsCodConsumableFee { get; set; } = false;
            public bool IsCodFreight { get; set; } = false;
            public OrderMain.DetailCharge Details { get; set; } = null!;
            public OrderMain.OtherCharge Others { get; set; } = null!;
            /// <summary>
            /// A null Details or Others counts as 0; for example, a Details.Total of 1200 and an
            /// Others.Total of 300 give 1500.
            /// </summary>
            public decimal Total { get { var total = Details?.Total ?? 0; if (Others != null) total += Others.Total; return total; } }
            public int ConsumableFee { get { return Details == null ? 0 : Details.ConsumableFee; } }
            public decimal Freightage { get { return Details == null ? 0 : Details.Freightage; } }
            /// <summary>
            /// Picks a label for the cash-on-delivery part of the order. A flag only counts when
            /// its amount is above 0, so with both flags set, ConsumableFee 0 and Freightage 150,
            /// the result is "(運費)". With neither part counting, it returns an empty string.
            /// </summary>
            public string? CodInfo { get { return IsCodConsumableFee == true && ConsumableFee > 0 && IsCodFreight == true && Freightage > 0 ? "(耗材費 + 運費)" : IsCodConsumableFee == true && ConsumableFee > 0 ? "(耗材費)" : IsCodFreight == true && Freightage > 0 ? "(運費)" : ""; } }
            /// <summary>
            /// Unlike CodInfo, this adds an amount whenever its flag is set, whatever the amount.
            /// Consumable fee 80 and freight 150 with both flags set give 230.
            /// </summary>
            public decimal CodFee { get { decimal fee = 0; if (IsCodConsumableFee == true) fee += ConsumableFee; if (IsCodFreight == true) fee += Freightage; return fee; } }
            public bool IsChargeDeliveryFreight { get; set; } = true; //是否收取出貨運費
            public bool IsChargeTakebackFreight { get; set; } = true; //是否收取取件運費
        }
        /// <summary>
        /// Sums the order's item lines; a null List makes every sum 0.
        /// </summary>
        public class DetailCharge
        {
            public List<OrderDetail.DetailItem>? List { get; set; }
            public decimal Freightage { get { return List?.Sum(o => o.Freightage) ?? 0; } } //運費
            public decimal FloorFee { get { return List?.Sum(o => o.FloorFee) ?? 0; } } //樓層費
            public int SubTotal { get { return List?.Sum(o => o.SubTotal) ?? 0; } } //租金
            /// <summary>
            /// ConsumableFee and Deposit are per-unit values multiplied by Qty, while the other
            /// sums take the item's own totals as they are. A consumable fee of 40 with Qty 3 adds
            /// 120.
            /// </summary>
            public int ConsumableFee { get { return List?.Sum(o => o.ConsumableFee * o.Qty) ?? 0; } } //耗材費用
            public int Deposit { get { return List?.Sum(o => o.Deposit * o.Qty) ?? 0; } } //租金押金
            public int DepositRefund { get { return List?.Sum(o => o.DepositRefund) ?? 0; } } //退租金押金
            public int SuppliesTotal { get { return List?.Sum(o => o.SuppliesTotal) ?? 0; } } //贈品
            public int AdditionsTotal { get { return List?.Sum(o => o.AdditionsTotal) ?? 0; } } //加購項
            public bool IsCodConsumableFee { get; set; } = false;
            public bool IsCodFreight { get; set; } = false;
            public decimal Total
            {
                get
                {
                    // FloorFee and DepositRefund are not part of this total. For example, SubTotal
                    // 1000 and Deposit 500, plus a consumable fee of 120 not flagged COD and
                    // freight of 150 flagged COD, give 1620.
                    decimal total = SubTotal + Deposit + SuppliesTotal + AdditionsTotal;
                    // A fee flagged here as cash on delivery is left out, so it is not counted in
                    // the order total; FullItem.CodFee reports such amounts from FullItem's own
                    // flags.
                    if (IsCodConsumableFee == false) total += ConsumableFee;
                    if (IsCodFreight == false) total += Freightage;
                    return total;
                }
            }
        }

        /// <summary>
        /// Groups the extra fee items; Total covers all of them, and the two billing properties
        /// split them by who is charged.
        /// </summary>
        public class OtherCharge
        {
            public List<OrderOther.OtherItem>? List { get; set; }

            public BillingTarget UserBilling
            {
                get
                {
                    if (List != null)
                    {
                        // Keeps only the items billed to 客戶. Freightage and Repair count only the
                        // 運費 and 維修費 types, while Total counts every type, so Total can be larger
                        // than the two added together.
                        var userList = List.Where(o => o.EN_BillingTarget == (int)OrderOtherEnums.BillingTarget.客戶);
                        if (userList != null)
                        {
                            var result = new BillingTarget();
                            result.Freightage = userList.Where(o => o.EN_Type == (int)OrderOtherEnums.Type.運費).Sum(o => o.Fee);
                            result.Repair = userList.Where(o => o.EN_Type == (int)OrderOtherEnums.Type.維修費).Sum(o => o.Fee);
                            result.Total = userList.Sum(o => o.Fee);
                            return result;
                        }
                    }
                    // With no List, the result is a BillingTarget with every amount at 0.
                    return new BillingTarget();
                }
            }

            public BillingTarget StoreBilling
            {
                get
                {
                    if (List != null)
                    {
                        // Same as UserBilling, but keeps the items billed to 門市.
                        var storeList = List.Where(o => o.EN_BillingTarget == (int)OrderOtherEnums.BillingTarget.門市);
                        if (storeList != null)
                        {
                            var result = new BillingTarget();
                            result.Freightage = storeList.Where(o => o.EN_Type == (int)OrderOtherEnums.Type.運費).Sum(o => o.Fee);
                            result.Repair = storeList.Where(o => o.EN_Type == (int)OrderOtherEnums.Type.維修費).Sum(o => o.Fee);
                            result.Total = storeList.Sum(o => o.Fee);
                            return result;
                        }
                    }
                    return new BillingTarget();
                }
            }

            /// <summary>
            /// Sums every item whatever its billing target, so it equals UserBilling.Total plus
            /// StoreBilling.Total only when every item is billed to one of those two targets.
            /// </summary>
            public decimal Total { get { return List?.Sum(o => o.Fee) ?? 0; } }
            /// <summary>
            /// Holds the result built by UserBilling and StoreBilling; each call builds a new one,
            /// so changing it does not change the list.
            /// </summary>
            public class BillingTarget
            {
                public decimal Freightage { get; set; } = 0;
                public decimal Repair { get; set; } = 0;
                public decimal Total { get; set; } = 0;
            }
        }
    }
}
