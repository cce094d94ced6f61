/*
 * Builds the admin view of one order and accepts order edits and packing requests. GetDataBigView
 * loads the order, then starts seven helpers at once, each filling its own part of a shared
 * FullItem: market, customer, extra items, product lines with their stock rows, bills, packing
 * records and access flags. Task.WhenAll waits for all of them before the result is returned. The
 * helpers never read one another's output, so their order does not matter. Edit delegates to
 * HandleEdit between two log entries. The packing endpoints list or create packing records by
 * order id.
 */
using ZendeVio.Admin.WebApi;
using ZendeVio.Core.AppConfig;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Import;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.OrderOther;
using ZendeVio.Core.Models.Packing;
using ZendeVio.Core.Models.ProductMain;
using ZendeVio.Core.Models.Regulatory;
using ZendeVio.Core.Models.Search;
using ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Utility;
using ZendeVio.Infrastructure.Business;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Data;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// Order endpoints on the shared API base, using the business-layer services it exposes.
    /// </summary>
    public class OrderController : BaseApiController
    {
        #region [ Get ]

        /// <summary>
        /// get list orders to ui order big view
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetDataBigView/{id}")]
        public async Task<object> GetDataBigView(long id)
        {
            // When no order is found, this empty result is returned as is, so callers get a blank
            // FullItem rather than an error.
            var r = new OrderMain.FullItem();

            var dataOrder = await _iBlOrderMain.GetDetail(id);

            if (dataOrder == null)
            {
                return r;
            }

            // Each helper runs synchronously until its first await, so GetPrivacy, which has none,
            // finishes while it is being added.
            var tasks = new List<Task>();

            tasks.Add(GetOrderMarket(dataOrder, r));
            tasks.Add(GetOrderCustomer(dataOrder, r));
            tasks.Add(GetOrderOther(dataOrder, r));
            tasks.Add(GetOrderDetail(dataOrder, r));
            tasks.Add(GetBills(dataOrder, r));
            tasks.Add(GetPacking(dataOrder, r));
            tasks.Add(GetPrivacy(dataOrder, r));

            await Task.WhenAll(tasks);

            return r;
        }

        async Task GetOrderDetail(OrderMain dataOrder, OrderMain.FullItem r)
        {
            // A null result becomes an empty list, so the loop below adds no detail items.
            var orderDetails = await _iBlOrderDetail.GetAll(dataOrder.Id) ?? new List<OrderDetail>();
            var orderDetailStocks = m_blOrderDetailStock.GetAll(dataOrder.Id);
            var stocks = _iBlStock.GetAll();
            var products = _iBlProductMain.GetAll();
            // One DetailItem per product; e.g. details 3 and 4 for product 5 plus detail 6 for
            // product 7 give two items, and product 5's item collects the stock rows of both 3 and
            // 4.
            foreach (var item in orderDetails
                .GroupBy(orderDetail => orderDetail.ProductId)
                .Select(x => x.ToList()))
            {
                var firstProduct = item.FirstOrDefault();

                if (firstProduct == null) { continue; }

                // The first row of the group supplies Data and ProductType; ProductName stays null
                // when no product has that id.
                var temp = new OrderMain.DetailItem() { Data = firstProduct, ProductName = products.FirstOrDefault(x => x.Id == firstProduct.ProductId)?.ProductName };

                temp.ProductType = temp.Data.ProductType;

                foreach (var part in item)
                {
                    // The join with stocks supplies StockName and drops rows whose StockId matches
                    // no stock. A row is kept only if it belongs to this detail row and order, and
                    // its ProductId or BsProductId is the group's product.
                    temp.OrderDetailStocks.AddRange(from orderDetailStock in orderDetailStocks
                                                    from stock in stocks
                                                    where orderDetailStock.StockId == stock.Id
                                                    where orderDetailStock.OrderDetailId == part.Id &&
                                                            orderDetailStock.OrderId == dataOrder.Id &&
                                                            (orderDetailStock.ProductId == temp.Data.ProductId ||
                                                            orderDetailStock.BsProductId == temp.Data.ProductId)
                                                    select new OrderMain.DetailStockItem()
                                                    {
                                                        OrderDetailId = orderDetailStock.OrderDetailId,
                                                        BsProductId = orderDetailStock.BsProductId,
                                                        Buyer = orderDetailStock.Buyer,
                                                        BuyerName = orderDetailStock.BuyerName,
                                                        CommissionPercent = orderDetailStock.CommissionPercent,
                                                        IdName = orderDetailStock.Id + "_" + orderDetailStock.ProductId + "_" + orderDetailStock.OrderDetailId + "_" + orderDetailStock.OrderId,
                                                        Id = orderDetailStock.Id,
                                                        ImportOnly = orderDetailStock.ImportOnly,
                                                        MoveFromId = orderDetailStock.MoveFromId,
                                                        OrderId = orderDetailStock.OrderId,
                                                        PercentCal = orderDetailStock.PercentCal,
                                                        ProductId = orderDetailStock.ProductId,
                                                        Quantity = orderDetailStock.Quantity,
                                                        StockId = orderDetailStock.StockId,
                                                        StockName = stock.Name
                                                    });
                }
                r.DetailItems.Add(temp);
            }
        }

        async Task GetBills(OrderMain dataOrder, OrderMain.FullItem r)
        {
            // The delay makes the method yield, so the JSON parsing below runs after the call
            // returns its task.
            await Task.Delay(9);

            if (!string.IsNullOrEmpty(dataOrder.BillDelivery))
            {
                var billData = new DeliveryObj();
                // Malformed JSON is swallowed and the empty DeliveryObj created above is kept; an
                // empty or null BillDelivery leaves the result untouched.
                try
                {
                    billData = JsonConvert.DeserializeObject<DeliveryObj>(dataOrder.BillDelivery);
                }
                catch (Exception)
                {

                }

                r.BillDelivery = billData;
            }

            if (!string.IsNullOrEmpty(dataOrder.BillInvoice))
            {
                var invoiceData = new InvoiceObj();
                try
                {
                    invoiceData = JsonConvert.DeserializeObject<InvoiceObj>(dataOrder.BillInvoice);
                }
                catch (Exception)
                {
                }
                r.BillInvoice = invoiceData;
            }
        }

        async Task GetOrderOther(OrderMain dataOrder, OrderMain.FullItem r)
        {
            // Extra, non-catalogue items of the order, each matched to a store by BsId.
            var orderOthers = await _iBlOrderOther.GetAll(o => o.OrderId == dataOrder.Id) ?? new List<OrderOther>();
            var stores = _iBlStore.GetAll();
            foreach (var item in orderOthers)
            {
                // IdName joins OrderId, BsId and BsProductId with underscores, e.g. "100_8_42".
                var other = new OrderOther.OtherItem() { Id = item.Id, IdName = $"{item.OrderId}_{item.BsId}_{item.BsProductId}", Quantity = item.Quantity, Price = item.Price, Discount = item.Discount, BsProductId = item.BsProductId, Vat = item.Vat };
                var store = stores.FirstOrDefault(o => o.Id == item.BsId);

                // Without a matching store the item is still added, carrying only its own fields.
                if (store != null)
                {
                    new StoreWithMarket() { }.CopyData(store, WHEREIDS.ETC, other);
                }

                r.OtherItems.Add(other);
            }
        }

        async Task GetOrderCustomer(OrderMain dataOrder, OrderMain.FullItem r)
        {
           // A null CusId becomes 0, so GetDetail is asked for id 0.
           r.OrderCustomer = await _iBlStore.GetDetail(dataOrder.CusId.GetValueOrDefault());
        }

        async Task GetOrderMarket(OrderMain dataOrder, OrderMain.FullItem r)
        {
            r.OrderMarket = await _iBlStore.GetDetail(dataOrder.Mkid.GetValueOrDefault());
        }

        async Task GetPacking(OrderMain dataOrder, OrderMain.FullItem r)
        {
            // Yields like GetBills before querying packing records.
            await Task.Delay(9);

            r.PackingMains = _iBlPackingMain.GetAll(x => x.OrderId == dataOrder.Id).ToList();
        }


        async Task GetPrivacy(OrderMain dataOrder, OrderMain.FullItem r)
        {
            // Attribute definitions, loaded once for the demand check below.
            var productAttributes = _iBlProductAttr.GetAll();
            // An order whose market and customer ids are equal is treated as public.
            var isPublicStore = dataOrder.Mkid == dataOrder.CusId;

            r.Pcount = dataOrder.Mkid;
            r.Ncount = dataOrder.CusId;

            // When this right is granted, the empty branch skips the agency rules and control
            // falls through to the market check, which can overwrite CanOpenDetail.
            r.Privacy.CanOpenDetail = _iBlOrderMain.ApplyForOpenDetailRight(dataOrder);

            if (r.Privacy.CanOpenDetail)
            {
            }
            else if (StateAgency.CusBase.IsAgency)
            {
                r.Privacy.HasDoTake = _iBlOrderDetailStock.AnyDoTake(dataOrder.Id);

                // Any DoTake on the order makes the agency owner; otherwise only a DoTake tied to
                // this agency under the GetForWuser index does.
                r.Privacy.IsOwner = r.Privacy.HasDoTake || _iBlOrderDetailStock.AnyDoTake(dataOrder.Id, StateAgency.CusBase.Id, HandleWhenInputIndex.GetForWuser());

                // Status 0: a private order shows the agency as supplier.
                if (dataOrder.Status.GetValueOrDefault() == 0)
                {                    
                    r.Privacy.IsSupplier = !isPublicStore;

                    // The predicate is true for a product with an attribute whose definition is a
                    // demand option and whose value is "1".
                    r.Privacy.HasDemand = _iBlProductMain.CheckAndDo(x => x.ProductAttributes.Any(y => 
                    {
                        var temp = productAttributes.FirstOrDefault(x => x.Id == y.AttrId);

                        return temp != null && temp.IsDemandOption.GetValueOrDefault() && y.AttrValue == "1";
                    }));
                }
                else
                {
                    // For other statuses the agency is a supplier only if it has a DoTake on the
                    // order under the GetForCus index.
                    r.Privacy.IsSupplier = _iBlOrderDetailStock.AnyDoTake(dataOrder.Id, StateAgency.CusBase.Id, HandleWhenInputIndex.GetForCus());

                    var isOwnerOfRequest = dataOrder.CusId == StateAgency.CusBase.Id;

                    r.Privacy.IsCustomer = isOwnerOfRequest || isPublicStore;

                    // While waiting for confirmation no products can be added, and the agency that
                    // placed the request is not also its supplier.
                    if(dataOrder.Status.GetValueOrDefault() == (int)OrderStatus.WaitConfirm)
                    {
                        r.Privacy.CanAddProduct = false;

                        if(isOwnerOfRequest)
                        {
                            r.Privacy.IsSupplier = false;
                        }
                    }
                }

                // Agencies stop here, so the market and default rules below never apply to them.
                return;
            }

            if (StateAgency.CusBase.IsMarket)
            {
                // A market can open and own the order only if it is the order's market; this
                // replaces any value set by ApplyForOpenDetailRight.
                r.Privacy.CanOpenDetail = r.Privacy.IsOwner = dataOrder.Mkid == StateAgency.CusBase.Id;

                return;
            }
            else
            {
                // Users that are neither agency nor market get supplier and customer flags as
                // agencies do for non-zero status, but CanAddProduct turns false only for the
                // requester.
                r.Privacy.IsSupplier = _iBlOrderDetailStock.AnyDoTake(dataOrder.Id, StateAgency.CusBase.Id, HandleWhenInputIndex.GetForCus());

                var isOwnerOfRequest = dataOrder.CusId == StateAgency.CusBase.Id;

                r.Privacy.IsCustomer = isOwnerOfRequest || isPublicStore;

                if(isOwnerOfRequest && dataOrder.Status.GetValueOrDefault() == (int)OrderStatus.WaitConfirm)
                {
                    r.Privacy.CanAddProduct = false;
                }
            }
        }
        #endregion

        #region [ CRUD ]

        [HttpPost("Edit")]
        public async Task<object> Edit([FromBody] OrderMain.FullItem item)
        {
            // The success entry is written only if HandleEdit returns without throwing.
            m_AgencyLoggerServices.CreateLogAction("beeorder edit request", "", item, null);

            _iBlOrderMain.HandleEdit(item);

            m_AgencyLoggerServices.CreateLogAction("beeorder edit success", "", item, null);

            return SendResponse();
        }
        #endregion

        [HttpGet("ByOrder")]
        public async Task<List<PackingMain>> ByOrder(long orderId)
        {
            // Same query GetPacking uses for the big view.
            return _iBlPackingMain.GetAll(x => x.OrderId == orderId).ToList();
        }

        [HttpPost("PackNew")]
        public async Task<List<PackingMain>> PackNew([FromBody] PackingMain req)
        {
            // A missing OrderId is passed as 0.
            return _iBlPackingMain.PackNew(req.OrderId.GetValueOrDefault(), req.Description);
        }




    }
}
