/*
 * Builds per-product stock summaries from lists loaded up front: the caller fills a StatusItem
 * with all stock, repair, reserved-order and seat-width data plus a product id and optional
 * filters. GetltSeatWidthAttrs walks the seat-width attributes, and for each one that passes the
 * filter and has stock for the product it attaches a reserved quantity and a per-status breakdown
 * from GetltStatusItems. That breakdown groups matching stock by status, counting items and
 * summing their repair records.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models.ProductAttributes;
using NPOI.Util;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Models.StockService
{
    public class Stock
    {
        public class TransformTo
        {
            public class StatusItem
            {
                /// <summary>
                /// Each element is read dynamically through Value, cast to int as the status code,
                /// and Display, used as its name.
                /// </summary>
                public List<dynamic> ltStockStatus { get; set; }
                public long productId { get; set; }
                /// <summary>
                /// Null or empty means every seat-width attribute is considered.
                /// </summary>
                public List<long> ltSeatWidthAttrIds { get; set; } = new List<long>();
                /// <summary>
                /// Null or empty keeps every status in ltStockStatus.
                /// </summary>
                public List<int> ltStatus { get; set; }
                public List<ZendeVio.Core.Entities.Stock> ltStockAll { get; set; }
                public List<StockRepairing> ltRepairingAll { get; set; }
                public List<OrderDetail> ltReservedDetailAll { get; set; }
                public List<ListItem> ltSeatWidthAttrAll { get; set; }

                /// <summary>
                /// A null seatWidthAttrId matches all of the product's stock regardless of seat
                /// width.
                /// </summary>
                public List<Output.StatusItem> GetltStatusItems(long? seatWidthAttrId)
                {
                    List<Output.StatusItem> ltStatusItem = new List<Output.StatusItem>();

                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {
                        List<ZendeVio.Core.Entities.Stock> ltFiltered = ltStockAll.Where(o =>
                        {
                            if (o.ProductId == productId)
                            {
                                if (seatWidthAttrId != null)
                                {
                                    return o.SeatWidthAttrId == seatWidthAttrId;
                                }
                                return true;
                            }

                            return false;
                        }).ToList();

                        // With no matching stock the result is empty; otherwise each allowed
                        // status gets an entry, even with a Count of 0.
                        if (ltFiltered != null && ltFiltered.Count > 0)
                        {
                            foreach (dynamic status_obj in ltStockStatus)
                            {
                                int status = (int)status_obj.Value;
                                if (ltStatus == null || ltStatus.Count == 0 || ltStatus.Contains(status))
                                {
                                    // Repair records are linked by StockId, so each stock item
                                    // carries how many repairs it has and their total Cost; items
                                    // are sorted by PropertyNo.
                                    ltStatusItem.Add(new Output.StatusItem {
                                        Status = status,
                                        StatusName = status_obj.Display,
                                        Count = ltFiltered.Where(o => o.Status == status).Count(),
                                        Stock = ltFiltered.Where(o => o.Status == status).Select(o => new Output.StockItem
                                        {
                                            Id = o.Id,
                                            PropertyNo = o.PropertyNo,
                                            StoreId = o.StoreId,
                                            RepairingCount = ltRepairingAll.Where(r => r.StockId == o.Id).Count(),
                                            RepairingCost = ltRepairingAll.Where(r => r.StockId == o.Id).Sum(r => r.Cost)
                                        }).OrderBy(o=>o.PropertyNo).ToList()
                                    });
                                }
                            }
                        }
                    }
                    
                    return ltStatusItem;
                }

                public List<ListItem> GetltSeatWidthAttrs()
                {
                    List<ListItem> ltAttrs = new List<ListItem>();

                    foreach (ListItem attr in ltSeatWidthAttrAll)
                    {
                        if (ltSeatWidthAttrIds == null || ltSeatWidthAttrIds.Count == 0 || ltSeatWidthAttrIds.Contains(attr.Id))
                        {
                            // ReservedQty and ltStatus are set on the result of Copy, not on the
                            // attr taken from ltSeatWidthAttrAll.
                            ListItem attrObj = attr.Copy<ListItem>();

                            List<ZendeVio.Core.Entities.Stock> ltProductSeatWidthStock = ltStockAll.Where(o => o.ProductId == productId && o.SeatWidthAttrId.HasValue && o.SeatWidthAttrId == attrObj.Id).ToList();

                            // Attributes with no stock for this product are left out even when
                            // listed in ltSeatWidthAttrIds.
                            if (ltProductSeatWidthStock != null && ltProductSeatWidthStock.Count > 0)
                            {
                                attrObj.ReservedQty = ProductHelper.GetExpectedStocks(productId, this.ltReservedDetailAll, attrObj.Id);

                                // Passing the attribute id limits the status breakdown to stock of
                                // this seat width.
                                attrObj.ltStatus = GetltStatusItems(attrObj.Id);

                                ltAttrs.Add(attrObj);
                            }
                        }
                    }

                    return ltAttrs;
                }
            }
        }
    }
}
