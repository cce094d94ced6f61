/*
 * Defines web-layer order shapes: a related-product line whose numeric status is exposed as an
 * enum and as its name, and input models for calculating and updating an order.
 * UpdateOrder.HandleFreightage is the only behaviour here. It copies the shipping method, zip
 * code, floor data and charge flags into a freight order and pairs each incoming detail with a
 * freight detail. It passes the order to the freight service, then writes area ids, freightages
 * and floor fees from the paired freight details back onto the incoming details. Callers therefore
 * get the service's returned order and also changed input details.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Freight;
using ZendeVio.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Web.Models.OrderMain;
using FreightOrder = ZendeVio.Core.Models.Freight.Order;

namespace ZendeVio.Web.Models
{
    public class Order
    {
        public class RelationItem
        {
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public string CoverImage { get; set; }
            public int UnitPrice { get; set; }
            public int Qty { get; set; }
            public int EN_Status { get; set; }
            /// <summary>
            /// Enum.Parse reads the integer's text, so any EN_Status converts, including numbers
            /// with no named member; StatusString then shows the digits instead of a name.
            /// </summary>
            public Core.Enums.OrderDetail.Status Status { get { return (Core.Enums.OrderDetail.Status)Enum.Parse(typeof(Core.Enums.OrderDetail.Status), EN_Status.ToString()); } }
            public string StatusString { get { return this.Status.ToString(); } }
        }

        public class Input
        {
            /// <summary>
            /// Carries the same shipping, detail and delivery inputs as UpdateOrder, but has no
            /// tenant, fee or remark fields and no freight method.
            /// </summary>
            public class CalculateOrder
            {
                public long Id { get; set; }
                public int EN_ShippingMethod { get; set; }
                public DetailItemCharge Details { get; set; }
                public Core.Models.Order.DeliveryObj Delivery { get; set; }
            }

            public class UpdateOrder
            {
                public long Id { get; set; }

                public int StoreOtherFee { get; set; }
                public string TenantName { get; set; }
                public string TenantMobile { get; set; }
                public string TenantRelation { get; set; }

                public int EN_ShippingMethod { get; set; }
                public DetailItemCharge Details { get; set; }
                public Core.Models.Order.DeliveryObj Delivery { get; set; }
                public string Remark { get; set; }

                /// <summary>
                /// 計算運費
                /// </summary>
                public async Task<FreightOrder> HandleFreightage(IFreightService _freightService, long storeId, long marketId, bool isChargeDeliveryFreight, bool isChargeTakebackFreight)
                {
                    // Delivery and Details must be non-null: Delivery.ZipCode is read here and
                    // Details.List below, and either null throws NullReferenceException before the
                    // freight service is called.
                    Velvevio.Debug.AppendLog("======================== UpdateOrder.HandleFreightage ========================");
                    Velvevio.Debug.AppendLog("ZipCode: " + this.Delivery.ZipCode);
                    var order = new FreightOrder()
                    {
                        EN_ShippingMethod = this.EN_ShippingMethod,
                        ZipCode = this.Delivery.ZipCode,
                        IsChargeDeliveryFreight = isChargeDeliveryFreight,
                        IsChargeTakebackFreight = isChargeTakebackFreight
                    };
                    order.SetFloor(this.Delivery);

                    List<OrderDetail.Item> ltDetails = this.Details.List ?? new List<OrderDetail.Item>();
                    // Tuples keep each source item beside the freight item built from it, so
                    // results can later be written back to the right source item without matching
                    // by ProductId.
                    var detailPairs = ltDetails.Select(o => (o, new FreightOrder.DetailItem()
                    {
                        ProductId = o.ProductId,
                        ProductName = o.ProductName,
                        FreightTypeId = o.FreightTypeId,
                        DeliveryFreightage = o.DeliveryFreightage,
                        TakebackFreightage = o.TakebackFreightage,
                        StartDate = o.StartDate,
                        EndDate = o.EndDate
                    })).ToList();

                    // With a null List, the freight order's ltDetailItems keeps whatever
                    // FreightOrder sets by default; the empty fallback list only keeps the pairing
                    // step from throwing.
                    if (this.Details.List != null)
                    {
                        order.ltDetailItems = detailPairs.Select(p => p.Item2).ToList();
                    }
                    var newOrder = await _freightService.HandleOrderFreightage(order, storeId, marketId);

                    if (this.Details.List != null)
                    {
                        // Copies six area and fee fields from each paired freight item, so the
                        // incoming details change in place; ProductId, dates and freight type are
                        // not copied back.
                        foreach (var (o, p) in detailPairs)
                        {
                            o.DeliveryAreaId = p.DeliveryAreaId;
                            o.DeliveryFreightage = p.DeliveryFreightage;
                            o.TakebackAreaId = p.TakebackAreaId;
                            o.TakebackFreightage = p.TakebackFreightage;
                            o.DeliveryFloorFee = p.DeliveryFloorFee;
                            o.TakebackFloorFee = p.TakebackFloorFee;
                        }
                    }

                    Velvevio.Debug.AppendLog("===========================================================================");

                    return newOrder;
                }
            }
        }
    }
}
