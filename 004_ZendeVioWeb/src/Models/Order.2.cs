/*
 * Holds web-side order models: a related-item view whose status is decoded from an integer, and
 * two input shapes for updating and for recalculating an order. UpdateOrder.HandleFreightage is
 * the only behavior. It copies the shipping method, the delivery zip code and the per-product
 * freight fields into a Core freight order. It passes that order to the freight service with the
 * store and market ids. It then writes the returned area ids and freight amounts back onto its own
 * detail items, so one call yields both the service's order and an updated Details list.
 */
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.ProductRelation;
using Velvevio;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;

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
            public Status Status
            {
                get
                {
                    // Enum.Parse accepts any numeric text, so a value with no named member still
                    // parses, and StatusString then shows the bare number.
                    return (Status)Enum.Parse(typeof(Status), EN_Status.ToString());
                }
            }
            public string StatusString
            {
                get
                {
                    return Status.ToString();
                }
            }

        }

        public class Input
        {
            public class UpdateOrder
            {
                public long Id { get; set; }
                public int StoreOtherFee { get; set; }
                public string TenantName { get; set; }
                public string TenantMobile { get; set; }
                public string TenantRelation { get; set; }
                public int EN_ShippingMethod { get; set; }
                public OrderMain.DetailItemCharge Details { get; set; }
                public DeliveryObj Delivery { get; set; }
                public string Remark { get; set; }

                /// <param name="storeId">目前訂單的店ID</param>
                /// <param name="marketId">目前訂單的商圈ID</param>
                public async Task<Core.Models.Freight.Order> HandleFreightage(Core.Interfaces.IFreightService _freightService, long storeId, long marketId)
                {
                    // Delivery and Details must be non-null here: Delivery is read first, and only
                    // Details.List, not Details itself, is checked for null.
                    Debug.AppendLog("======================== UpdateOrder.HandleFreightage ========================", true);
                    Debug.AppendLog($"ZipCode: {Delivery.ZipCode}", true);
                    var order = new Core.Models.Freight.Order()
                    {
                        EN_ShippingMethod = EN_ShippingMethod,
                        ZipCode = Delivery.ZipCode,
                    };
                    // With a null list the freight order goes to the service without detail items,
                    // and the write-back loop below is skipped.
                    if (Details.List != null)
                        order.ltDetailItems = Details.List.Select(o => new Core.Models.Freight.Order.DetailItem()
                        {
                            ProductId = o.ProductId,
                            ProductName = o.ProductName,
                            FreightTypeId = o.FreightTypeId,
                            DeliveryFreightage = o.DeliveryFreightage,
                            TakebackFreightage = o.TakebackFreightage,
                            StartDate = o.StartDate,
                            EndDate = o.EndDate,
                        }).ToList();
                    var neworder = await _freightService.HandleOrderFreightage(order, storeId, marketId);
                    if (Details.List != null)
                        foreach (var detailItem in Details.List)
                        {
                            if (neworder.ltDetailItems != null)
                            {
                                // Matching uses ProductId with FirstOrDefault, so details that
                                // share a product all receive the first returned item's values.
                                // Details the service did not return keep their old freight
                                // fields.
                                var item = neworder.ltDetailItems.FirstOrDefault(o => o.ProductId == detailItem.ProductId);
                                if (item != null)
                                {
                                    detailItem.DeliveryAreaId = item.DeliveryAreaId;
                                    detailItem.DeliveryFreightage = item.DeliveryFreightage;
                                    detailItem.TakebackAreaId = item.TakebackAreaId;
                                    detailItem.TakebackFreightage = item.TakebackFreightage;
                                }
                            }
                        }

                    Debug.AppendLog("===========================================================================", true);
                    // The returned object is the service's order, while the changes above remain
                    // on this input's Details.
                    return neworder;
                }
            }
            /// <summary>
            /// Has the same shipping, detail and delivery fields as UpdateOrder, but no tenant, fee
            /// or remark data and no freight handling.
            /// </summary>
            public class CalculateOrder
            {
                public long Id { get; set; }
                public int EN_ShippingMethod { get; set; }
                public OrderMain.DetailItemCharge Details { get; set; }
                public DeliveryObj Delivery { get; set; }
            }
        }
    }
}
