/*
 * Builds per-product stock summaries from lists that the caller loads beforehand and puts on a
 * StatusItem object. GetltSeatWidthAttrs walks the seat-width attributes, keeps those the product
 * has stock for, and fills each with a reserved quantity and a status breakdown. It gets that
 * breakdown from GetltStatusItems, which groups the product's stock by status and adds repair
 * counts and costs. Both methods only read the shared lists, so one set of loaded data can serve
 * many products.
 */
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.ProductAttributes;
using static ZendeVio.Core.Models.StockService.Output;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
    public class StockHelper
    {
        public StockHelper()
        {
        }

        public class TransformTo
        {

            public class StatusItem
            {
                public StatusItem()
                {
                }

                /// <summary>
                /// 商品ID
                /// </summary>
                public long productId { get; set; }

                /// <summary>
                /// This is an optional filter on status values: when it is null or empty, every
                /// status in ltStockStatus is reported.
                /// </summary>
                public List<int> ltStatus { get; set; }

                /// <summary>
                /// 狀態集合(可參考Library Enum.CSStockStatus)
                /// </summary>
                public List<object> ltStockStatus { get; set; } 

                /// <summary>
                /// 座寛NOTE: 可為空
                /// </summary>
                public List<long> ltSeatWidthAttrIds { get; set; } = new List<long>();

                /// <summary>
                /// 共用List 查詢效能NOTE: 必須參數
                /// </summary>
                public List<Entities.Stock> ltStockAll { get; set; }

                /// <summary>
                /// 維修紀錄集合 NOTE 共用List 查詢效能
                /// </summary>
                public List<StockRepairing> ltRepairingAll { get; set; }

                /// <summary>
                /// NOTE 共用List 查詢效能
                /// </summary>

                public List<OrderDetail> ltReservedDetailAll { get; set; }

                /// <summary>
                /// 座寛屬性集合 NOTE 共用List 查詢效能
                /// </summary>
                public List<Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; }

                /// <summary>
                /// If no seatWidthAttrId is passed, stock of every seat width for productId is
                /// counted. The method returns an empty list when ltStockAll is null or empty, or
                /// when nothing matches the product.
                /// </summary>
                public List<Models.StockService.Output.StatusItem> GetltStatusItems(long? seatWidthAttrId = null)
                {

                    List<Models.StockService.Output.StatusItem> ltStatusItems = new List<Models.StockService.Output.StatusItem>();

                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {

                        //篩選符合庫存列表
                        List<Entities.Stock> ltStockStatus1 = ltStockAll.Where(o => o.ProductId == productId
                            && (!seatWidthAttrId.HasValue || (o.SeatWidthAttrId == seatWidthAttrId))
                            ).ToList();

                        if (ltStockStatus1 != null && ltStockStatus1.Count > 0)
                        {

                            // Each entry is read dynamically and must expose Value, cast to int,
                            // and Display. Once the product has any matching stock, a listed
                            // status with no units is still added, with Count 0 and an empty Stock
                            // list.
                            foreach (dynamic s in ltStockStatus)
                            {
                                int status = (int)(s.Value);
                                if (ltStatus == null || ltStatus.Count == 0 || ltStatus.Contains(status))
                                {
                                    // Example: a product has three stock units with status 1 and
                                    // one with status 2. With ltStatus empty, status 1 gives Count
                                    // 3 and three StockItems sorted by PropertyNo. Each item's
                                    // RepairingCount and RepairingCost are the number and the
                                    // summed Cost of its ltRepairingAll records.
                                    ltStatusItems.Add(new Models.StockService.Output.StatusItem
                                    {
                                        Status = status,
                                        StatusName = s.Display,
                                        Count = ltStockStatus1.Where(o => o.Status == status).Count(),
                                        Stock = ltStockStatus1.Where(o => o.Status == status).Select(o => new StockItem()
                                        {
                                            Id = o.Id,
                                            PropertyNo = o.PropertyNo,
                                            StoreId = o.StoreId,
                                            RepairingCount = ltRepairingAll.Where(r => r.StockId == o.Id).Count(),
                                            RepairingCost = ltRepairingAll.Where(r => r.StockId == o.Id).Sum(r => r.Cost),

                                        }).OrderBy(o => o.PropertyNo).ToList()
                                    });

                                }
                            }
                        }

                    }

                    return ltStatusItems;
                }

                /// <summary>
                /// Iterates over ltSeatWidthAttrAll, so that list and ltStockAll must be set before
                /// calling. ltSeatWidthAttrIds limits which attributes are considered, and null or
                /// empty means all of them.
                /// </summary>
                public List<Models.ProductAttributes.ListItem> GetltSeatWidthAttrs()
                {

                    List<Models.ProductAttributes.ListItem> ltAttrs = new List<Models.ProductAttributes.ListItem>();

                    foreach (Models.ProductAttributes.ListItem attr in ltSeatWidthAttrAll)
                    {

                        if (ltSeatWidthAttrIds == null || ltSeatWidthAttrIds.Count==0 || ltSeatWidthAttrIds.Contains(attr.Id))
                        {
                            // ReservedQty and ltStatus are set on the object that attr.Copy()
                            // returns, not on attr from the shared list.
                            Models.ProductAttributes.ListItem attrObj = attr.Copy();

                            List<Entities.Stock> ltStockStatus1 = ltStockAll.Where(o => o.ProductId == productId && o.SeatWidthAttrId == attrObj.Id).ToList();
                            // Attributes for which the product has no stock are left out of the
                            // result entirely.
                            if (ltStockStatus1 != null && ltStockStatus1.Count > 0)
                            {
                                //預約數量
                                attrObj.ReservedQty = ProductHelper.GetExpectedStocks(productId, ltReservedDetailAll, attrObj.Id);
                                //各狀態庫存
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
