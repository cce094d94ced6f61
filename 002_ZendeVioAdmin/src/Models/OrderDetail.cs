/*
 * Data shapes for order lines on the admin side, and the sums that price them. Input.Update
 * carries the editable fields of one line and its related gift, bundle, supply and addition
 * products. Output.DetailList flattens a line with its order's fields for lists, and SubDetail is
 * a related item under such a row. DetailItem is one full line whose getters work out days, period
 * count, freight and totals from its own fields and its ltRenews renewal lines. EN_ numbers are
 * stored as ints, and where a getter is given they are parsed into their enum and name only when
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using static ZendeVio.Core.Models.ProductAttributes;

namespace ZendeVio.Admin.Models
{
    public class OrderDetail
    {
        public OrderDetail()
        {
        }
        public class Input
        {
            public Input()
            {
            }
            public class Update
            {
                public long Id { get; set; } = default!;
                public long ProductId { get; set; } = default!;
                /// <summary>
                /// The EN_ fields are raw enum numbers held as ints. Money fields such as
                /// UnitPrice, Cost, ConsumableFee and Deposit are whole ints here, not decimals.
                /// </summary>
                public int EN_PeriodType { get; set; } = default!;
                public int UnitPrice { get; set; } = default!;
                public int Cost { get; set; } = default!;
                public int Qty { get; set; } = default!;
                public DateTime? StartDate { get; set; } = default!;
                public DateTime? EndDate { get; set; } = default!;
                public long? SeatWidthAttrId { get; set; } = default!;
                public int ConsumableFee { get; set; } = default!;
                public int Deposit { get; set; } = default!;
                public int EN_Status { get; set; } = default!;

                /// <summary>
                /// The four relation lists have no initializer and are null until assigned.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsGifts { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsBundles { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsSupplies { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsAdditions { get; set; }

                public bool IsAddedAirMattress { get; set; }
            }
        }

        public class Output
        {
            public Output()
            {
            }

            /// <summary>
            /// DetailList repeats the order's number, type, tenant, shipping, source and store on
            /// each line row, together with the line's own product, period, dates and status.
            /// </summary>
            public class DetailList
            {
                public string OrderNum { get; set; } = default!;
                public int EN_Type { get; set; } = default!;
                /// <summary>
                /// Type parses the decimal text of EN_Type into the enum, so an EN_Type of 1 gives
                /// the member numbered 1. A number with no named member comes back as is, and
                /// TypeString then shows its digits. The same pattern holds for each EN_ pair
                /// below, and each one is parsed again on every read.
                /// </summary>
                public Core.Enums.OrderMain.Type Type
                {
                    get
                    {
                        return (Core.Enums.OrderMain.Type)Enum.Parse(typeof(Core.Enums.OrderMain.Type), EN_Type.ToString());
                    }
                }
                public string TypeString
                {
                    get { return Type.ToString(); }
                }
                public string TenantName { get; set; } = default!;
                public string TenantMobile { get; set; } = default!;
                public int EN_RentedFor { get; set; } = default!;
                public Core.Enums.OrderMain.RentedFor RentedFor
                {
                    get
                    {
                        return (Core.Enums.OrderMain.RentedFor)Enum.Parse(typeof(Core.Enums.OrderMain.RentedFor), EN_RentedFor.ToString());
                    }
                }
                public string RentedForString
                {
                    get { return RentedFor.ToString(); }
                }
                public int EN_ShippingMethod { get; set; } = default!;
                public Core.Enums.OrderMain.ShippingMethod ShippingMethod
                {
                    get
                    {
                        return (Core.Enums.OrderMain.ShippingMethod)Enum.Parse(typeof(Core.Enums.OrderMain.ShippingMethod), EN_ShippingMethod.ToString());
                    }
                }
                public string ShippingMethodString
                {
                    get { return ShippingMethod.ToString(); }
                }
                public int EN_Source { get; set; } = default!;
                public Core.Enums.OrderMain.Source Source
                {
                    get
                    {
                        return (Core.Enums.OrderMain.Source)Enum.Parse(typeof(Core.Enums.OrderMain.Source), EN_Source.ToString());
                    }
                }
                public string SourceString
                {
                    get { return Source.ToString(); }
                }
                public long OwnerStoreId { get; set; } = default!;
                public string OwnerStoreName { get; set; } = default!;
                public DateTime CreateDatetime { get; set; } = default!;
                public long DetailId { get; set; } = default!;
                public long OrderId { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public int EN_PeriodType { get; set; } = default!;
                public Core.Enums.OrderDetail.PeriodType PeriodType
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), EN_PeriodType.ToString());
                    }
                }
                public string PeriodTypeString
                {
                    get { return PeriodType.ToString(); }
                }
                public int Qty { get; set; } = default!;
                public DateTime? StartDate { get; set; } = default!;
                public DateTime? EndDate { get; set; } = default!;
                public int EN_Status { get; set; } = default!;
                public Core.Enums.OrderDetail.Status Status
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), EN_Status.ToString());
                    }
                }
                public string StatusString
                {
                    get { return Status.ToString(); }
                }
                /// <summary>
                /// EN_Verified has no enum getter and stays a bare number.
                /// </summary>
                public int EN_Verified { get; set; } = default!;

                /// <summary>
                /// ltSubDetails has no initializer, so it is null until the related items are
                /// attached.
                /// </summary>
                public List<SubDetail> ltSubDetails { get; set; }

                /// <summary>
                /// IsCodConsumableFee and IsCodFreight are flags only, and nothing in this class
                /// uses them in a sum.
                /// </summary>
                public bool IsCodConsumableFee { get; set; } = default!;

                public bool IsCodFreight { get; set; } = default!;
            }

            /// <summary>
            /// SubDetail holds a related item shown under a listed line, with its own quantity and
            /// BuyType.
            /// </summary>
            public class SubDetail
            {
                public string ProductCode { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public int Qty { get; set; } = default!;
                public int EN_BuyType { get; set; } = default!;
                public Core.Enums.OrderDetail.BuyType BuyType
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.BuyType)Enum.Parse(typeof(Core.Enums.OrderDetail.BuyType), EN_BuyType.ToString());
                    }
                }
                public string BuyTypeString
                {
                    get { return BuyType.ToString(); }
                }
            }

            /// <summary>
            /// DetailItem is one order line shown in full. Its totals are getters, not stored
            /// fields, so they follow any change to prices, quantities, dates or lists.
            /// </summary>
            public class DetailItem
            {
                public long Id { get; set; } = default!;
                public long OrderId { get; set; } = default!;
                /// <summary>
                /// OriginalId is carried as set, and nothing here reads it.
                /// </summary>
                public long OriginalId { get; set; } = default!;
                public long ProductId { get; set; } = default!;
                public string ProductName { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public long FreightTypeId { get; set; } = default!;
                /// <summary>
                /// EN_PeriodType drives PeriodQty below, so it sets how many times UnitPrice and
                /// each supply are charged.
                /// </summary>
                public int EN_PeriodType { get; set; } = default!;
                public Core.Enums.OrderDetail.PeriodType PeriodType
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.PeriodType)Enum.Parse(typeof(Core.Enums.OrderDetail.PeriodType), EN_PeriodType.ToString());
                    }
                }
                public string PeriodTypeString
                {
                    get { return PeriodType.ToString(); }
                }
                public int UnitPrice { get; set; } = default!;
                public int Cost { get; set; } = default!;
                public int Qty { get; set; } = default!;
                public DateTime? StartDate { get; set; } = default!;
                public DateTime? EndDate { get; set; } = default!;

                /// <summary>
                /// OrderHelper works out Days and PeriodQty on every read, from StartDate and
                /// EndDate and, for PeriodQty, also EN_PeriodType. Changing the dates or the period
                /// type therefore changes SubTotal, SuppliesTotal and Total.
                /// </summary>
                public int Days
                {
                    get { return OrderHelper.Days(StartDate, EndDate); }
                }
                public int PeriodQty
                {
                    get { return OrderHelper.PeriodQty(EN_PeriodType, StartDate, EndDate); }

                }

                public bool IsAddedAirMattress { get; set; }
                public long? SeatWidthAttrId { get; set; } = default!;
                public string SeatWidthAttrName { get; set; } = default!;
                public int ConsumableFee { get; set; } = default!;
                public int Deposit { get; set; } = default!;
                public decimal DeliveryFreightage { get; set; } = default!;
                public decimal TakebackFreightage { get; set; } = default!;
                /// <summary>
                /// Freightage is the sum of the two decimal legs: for example, 120.5 for delivery
                /// and 80 for takeback give 200.5. It is not added into Total.
                /// </summary>
                public decimal Freightage { get { return DeliveryFreightage + TakebackFreightage; } }

                /// <summary>
                /// ParentProductId and EN_ProductType are plain values with no enum getter here.
                /// </summary>
                public long ParentProductId { get; set; } = default!;
                public int EN_ProductType { get; set; } = default!;

                /// <summary>
                /// EN_ShipPlace and EN_BuyType follow the same parse pattern as the order fields,
                /// so a number with no named member shows as digits in its String getter.
                /// </summary>
                public int EN_ShipPlace { get; set; } = default!;
                public Core.Enums.OrderDetail.ShipPlace ShipPlace
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.ShipPlace)Enum.Parse(typeof(Core.Enums.OrderDetail.ShipPlace), EN_ShipPlace.ToString());
                    }
                }
                public string ShipPlaceString
                {
                    get { return ShipPlace.ToString(); }
                }
                public int EN_BuyType { get; set; } = default!;
                public Core.Enums.OrderDetail.BuyType BuyType
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.BuyType)Enum.Parse(typeof(Core.Enums.OrderDetail.BuyType), EN_BuyType.ToString());
                    }
                }
                public string BuyTypeString
                {
                    get { return BuyType.ToString(); }
                }
                public int EN_Status { get; set; } = default!;
                public Core.Enums.OrderDetail.Status Status
                {
                    get
                    {
                        return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), EN_Status.ToString());
                    }
                }
                public string StatusString
                {
                    get { return Status.ToString(); }
                }

                /// <summary>
                /// These item lists use the core OrderDetail.SubDetail type, written in full
                /// because inside Output the bare name SubDetail means Output.SubDetail. Of these
                /// lists, only ltSupplies and ltAdditions feed the sums below.
                /// </summary>
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltGifts { get; set; }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltBundles { get; set; }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltSupplies { get; set; }
                public List<ZendeVio.Core.Models.OrderDetail.SubDetail> ltAdditions { get; set; }
                public List<ZendeVio.Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }
                /// <summary>
                /// ltRenews holds renewal lines as further DetailItems and is null until assigned.
                /// The sums below read each renewal's own price, quantity, period count, and supply
                /// and addition lists.
                /// </summary>
                public List<OrderDetail.Output.DetailItem> ltRenews { get; set; } = default!;

                /// <summary>
                /// The relation lists are null until assigned and feed no sum here.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsGifts { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsBundles { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsSupplies { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltRelationsAdditions { get; set; }

                public int SubTotal
                {
                    get
                    {
                        // SubTotal is UnitPrice times PeriodQty times Qty for this line, plus the
                        // same product for each renewal. For example, 500 times 3 periods times 2
                        // gives 3000, and a renewal at 500 times 1 times 2 adds 1000, for 4000 in
                        // all. Only one level is counted, so a renewal's own ltRenews are not
                        // summed.
                        var c = UnitPrice * PeriodQty * Qty;
                        // A null or empty ltRenews is skipped, so a line with no renewals is
                        // priced on its own.
                        if (ltRenews != null && ltRenews.Count > 0)
                        {
                            // Each renewal's price, quantity and own period count are used.
                            c += ltRenews.Sum(o => o.UnitPrice * o.PeriodQty * o.Qty);
                        }
                        return c;
                    }
                }

                /// <summary>
                /// Supplies are charged for each period, just as the main item is, at the
                /// PeriodQty of the line or renewal they are listed under.
                /// </summary>
                public int SuppliesTotal
                {
                    get
                    {
                        // Supplies use each item's own UnitPrice and Qty: for example, a supply at
                        // 50 with Qty 4 under a line with a PeriodQty of 3 adds 600. With no
                        // supplies and no renewals, the total is 0.
                        var c = 0;
                        if (ltSupplies != null && ltSupplies.Count > 0)
                        {
                            c = ltSupplies.Sum(o => o.UnitPrice * PeriodQty * o.Qty);
                        }
                        if (ltRenews != null && ltRenews.Count > 0)
                        {
                            // Null or empty supply lists on a renewal are skipped, and a renewal's
                            // own ltRenews are not visited.
                            foreach (var f in ltRenews)
                            {
                                if (f.ltSupplies != null && f.ltSupplies.Count > 0)
                                {
                                    c += f.ltSupplies.Sum(o => o.UnitPrice * f.PeriodQty * o.Qty);
                                }
                            }
                        }
                        return c;
                    }
                }

                /// <summary>
                /// Additions are charged once, by price times quantity with no period count, so an
                /// addition at 200 with Qty 2 adds 400 whatever PeriodQty is. Those listed under
                /// each renewal are added the same way, and null or empty lists add nothing.
                /// </summary>
                public int AdditionsTotal
                {
                    get
                    {
                        var c = 0;
                        if (ltAdditions != null && ltAdditions.Count > 0)
                        {
                            c = ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                        }
                        if (ltRenews != null && ltRenews.Count > 0)
                        {
                            foreach (var f in ltRenews)
                            {
                                if (f.ltAdditions != null && f.ltAdditions.Count > 0)
                                {
                                    c += f.ltAdditions.Sum(o => o.UnitPrice * o.Qty);
                                }
                            }
                        }
                        return c;
                    }
                }

                /// <summary>
                /// Total adds the rental SubTotal, this line's ConsumableFee and Deposit each times
                /// Qty, and the supply and addition totals. For example, a SubTotal of 4000,
                /// ConsumableFee 100, Deposit 1000, Qty 2, supplies 600 and additions 400 give 4000
                /// + 200 + 2000 + 600 + 400 = 7200. Renewals' own fees and deposits, gifts, bundles
                /// and Freightage are not included, and every read recomputes all the parts.
                /// </summary>
                public int Total
                {
                    get
                    {
                        return SubTotal + ConsumableFee * Qty + Deposit * Qty + SuppliesTotal + AdditionsTotal;
                    }
                }
                public DateTime CreateDatetime { get; set; } = default!;
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;
            }
        }
    }
}
