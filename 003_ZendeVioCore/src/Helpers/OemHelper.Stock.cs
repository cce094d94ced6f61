/*
 * Groups one product's stock records by status and by seat width attribute. A caller fills a
 * StatusItem with the product id, all stock and repair records, the known statuses and the seat
 * width attributes. It can also set the optional filters ltStatus and ltSeatWidthAttrIds, where
 * null or empty means no filtering. GetltSeatWidthAttrs is the top-level call: for each attribute
 * that has stock, it calls GetReservedQty and GetltStatusItems with that attribute's id. Both of
 * those methods can also take a null id to cover the whole product.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.StockService.Output;
using NPOI.Util;

namespace ZendeVio.Core.Helpers;

public class OemHelper
{
    public class Stock
    {
        public class TransformTo
        {
            public class StatusItem
            {
                /// <summary>
                /// Starts empty, which lets every attribute pass the filter in GetltSeatWidthAttrs.
                /// </summary>
                public List<long> ltSeatWidthAttrIds { get; set; } = new List<long>();

                /// <summary>
                /// Each element is read dynamically and must expose a Value convertible to int and
                /// a Display; a missing member fails only at run time.
                /// </summary>
                public List<object> ltOemStockStatus { get; set; }
                public long productId { get; set; }
                public List<int> ltStatus { get; set; }
                public List<OemStock> ltStockAll { get; set; }
                public List<OemStockRepairing> ltRepairingAll { get; set; }
                public List<ListItem> ltSeatWidthAttrAll { get; set; }

                public int GetReservedQty(long? seatWidthAttrId = null)
                {
                    int count = 0;
                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {
                        // Counts the product's records with Status 200, narrowed to one seat width
                        // when an id is given; ltStatus does not affect this count.
                        count = ltStockAll.Where(o => o.ProductId == productId
                                                      && (seatWidthAttrId != null ? o.SeatWidthAttrId == seatWidthAttrId : true)
                                                      && o.Status == 200)
                                            .Count();
                    }

                    return count;
                }

                public List<Models.StockService.Output.StatusItem> GetltStatusItems(long? seatWidthAttrId)
                {
                    List<Models.StockService.Output.StatusItem> ltStatusItems = new List<Models.StockService.Output.StatusItem>();
                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {
                        var ltStock = ltStockAll.Where(o => o.ProductId == productId
                                                          && (seatWidthAttrId != null ? o.SeatWidthAttrId == seatWidthAttrId : true))
                                                          .ToList();
                        // If the product has no records for this seat width, the result is empty,
                        // without even zero-count statuses.
                        if (ltStock != null && ltStock.Count > 0)
                        {
                            // Every listed status that passes the filter yields an item even when
                            // no record has it. For example, statuses 100 and 200 with two records
                            // at 200 give counts 0 and 2. Statuses missing from ltOemStockStatus
                            // are never reported.
                            foreach (dynamic s in ltOemStockStatus)
                            {
                                int status = (int)s.Value;
                                if (ltStatus == null || ltStatus.Count == 0 || ltStatus.Contains(status))
                                {
                                    // ltRepairingAll must be non-null here, because Where is
                                    // called on it for each matching record to get the repair
                                    // count and the summed Cost.
                                    ltStatusItems.Add(new Models.StockService.Output.StatusItem
                                    {
                                        Status = status,
                                        StatusName = s.Display,
                                        Count = ltStock.Where(o => o.Status == status).Count(),
                                        Stock = ltStock.Where(o => o.Status == status)
                                                        .Select(o => new StockItem
                                                        {
                                                            Id = o.Id,
                                                            PropertyNo = o.PropertyNo,
                                                            RepairingCount = ltRepairingAll.Where(r => r.StockId == o.Id).Count(),
                                                            RepairingCost = ltRepairingAll.Where(r => r.StockId == o.Id).Sum(r => r.Cost),
                                                        }).OrderBy(o => o.PropertyNo).ToList(),
                                    });
                                }
                            }
                        }
                    }

                    return ltStatusItems;
                }

                public List<ListItem> GetltSeatWidthAttrs()
                {
                    List<ListItem> ltSeatWidthAttrs = new List<ListItem>();
                    // ltSeatWidthAttrAll must be non-null, because it is enumerated without a
                    // check.
                    foreach (var ltSWA in ltSeatWidthAttrAll)
                    {
                        if (ltSeatWidthAttrIds == null || ltSeatWidthAttrIds.Count == 0 || ltSeatWidthAttrIds.Contains(ltSWA.Id))
                        {
                            // ReservedQty and ltStatus are set on the object returned by Copy().
                            ListItem attrObj = ltSWA.Copy();
                            if (ltStockAll != null && ltStockAll.Count > 0)
                            {
                                var ltStock = ltStockAll.Where(o => o.ProductId == productId
                                                                    && o.SeatWidthAttrId == attrObj.Id).ToList();
                                // Attributes with no record for the product are left out, so the
                                // result can be shorter than the filtered attribute list, and it
                                // is empty when ltStockAll is null or empty.
                                if (ltStock != null && ltStock.Count > 0)
                                {
                                    attrObj.ReservedQty = GetReservedQty(attrObj.Id);
                                    attrObj.ltStatus = GetltStatusItems(attrObj.Id);
                                    ltSeatWidthAttrs.Add(attrObj);
                                }
                            }
                        }
                    }

                    return ltSeatWidthAttrs;
                }
            }
        }
    }
}
