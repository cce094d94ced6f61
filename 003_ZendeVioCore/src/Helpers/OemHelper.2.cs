/*
 * Summarizes one product's stock records into counts, per-status groups and per-seat-width
 * summaries. The nested StatusItem holds lists that the caller loads: stock rows, repair rows,
 * status definitions and seat-width attributes. GetltSeatWidthAttrs drives the work and calls
 * GetReservedQty and GetltStatusItems once for each seat width it keeps, passing that width's id.
 * Set productId and the lists before calling. ltStockAll may be null, but ltSeatWidthAttrAll,
 * ltOemStockStatus and ltRepairingAll are read without null checks on the paths that use them.
 */
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.StockService.Output;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// 公用方法 For Oem
    /// </summary>
    public class OemHelper
    {
        public OemHelper()
        {

        }

        /// <summary>
        /// 库存管理
        /// </summary>
        public class Stock
        {
            public Stock()
            {

            }

            /// <summary>
            /// 转换类型
            /// </summary>
            public class TransformTo
            {
                public TransformTo()
                {

                }

                public class StatusItem
                {
                    /// <summary>
                    /// 所有在库中状态
                    /// </summary>
                    public List<dynamic> ltOemStockStatus { get; set; }

                    /// <summary>
                    /// 商品Id
                    /// </summary>
                    public long productId { get; set; }

                    /// <summary>
                    /// 需要返回的状态
                    /// </summary>
                    public List<int> ltStatus { get; set; }

                    /// <summary>
                    /// All stock rows. Each method filters them by productId and, when given, by
                    /// seat width. A null or empty list makes the methods return 0 or an empty
                    /// list.
                    /// </summary>
                    public List<Entities.OemStock> ltStockAll { get; set; }

                    /// <summary>
                    /// Repair rows, matched to stock rows by StockId. This list must be non-null
                    /// whenever a matching stock row has a status that is returned.
                    /// </summary>
                    public List<Entities.OemStockRepairing> ltRepairingAll { get; set; }

                    /// <summary>
                    /// 幅
                    /// </summary>
                    public List<ListItem> ltSeatWidthAttrAll { get; set; }

                    /// <summary>
                    /// 可使用数量
                    /// </summary>
                    /// <returns></returns>
                    public int GetReservedQty(long? seatWidthAttrId = null)
                    {
                        // Counts only this product's rows with status 200. For example, rows with
                        // (status, width) of (200,1), (200,2) and (300,1) give 1 for width 1 and 2
                        // with no width.
                        int sum = 0;
                        if (ltStockAll != null && ltStockAll.Count > 0)
                        {
                            sum = ltStockAll.Where(o =>
                            {
                                if (o.ProductId == productId)
                                {
                                    // A null seatWidthAttrId means no width filter, so rows of
                                    // every width count.
                                    if (seatWidthAttrId != null)
                                    {
                                        if (o.SeatWidthAttrId != seatWidthAttrId)
                                            return false;
                                    }

                                    return o.Status == 200;
                                }

                                return false;

                            }).Count();
                        }

                        return sum;
                    }

                    /// <summary>
                    /// 需要返回的状态的相关数据
                    /// </summary>
                    /// <returns></returns>
                    public List<Models.StockService.Output.StatusItem> GetltStatusItems(long? seatWidthAttrId)
                    {
                        List<Models.StockService.Output.StatusItem> ltRetrun = new List<Models.StockService.Output.StatusItem>();
                        if (ltStockAll != null && ltStockAll.Count > 0)
                        {
                            // With a null seatWidthAttrId this keeps all of the product's rows
                            // across every seat width.
                            List<Entities.OemStock> curProductStocks = ltStockAll.Where((o) =>
                            {
                                if (o.ProductId == productId)
                                {
                                    if (seatWidthAttrId != null)
                                        return o.SeatWidthAttrId == seatWidthAttrId;

                                    return true;
                                }

                                return false;
                            }).ToList();

                            // If the product has no rows, nothing is returned, not even statuses
                            // with a zero count.
                            if (curProductStocks != null && curProductStocks.Count > 0)
                            {
                                // Adds one entry per status definition, in the order of
                                // ltOemStockStatus. A null or empty ltStatus keeps every status. A
                                // kept status with no rows still appears, with Count 0 and an
                                // empty Stock list.
                                foreach (var s in ltOemStockStatus)
                                {
                                    // Each dynamic definition must expose a Value that can be cast
                                    // to int and a Display used as the name.
                                    int status = (int)s.Value;
                                    if (ltStatus == null || ltStatus.Count == 0 || ltStatus.Contains(status))
                                        ltRetrun.Add(new Models.StockService.Output.StatusItem()
                                        {
                                            Status = status,
                                            StatusName = s.Display,
                                            Count = curProductStocks.Where(o => o.Status == status).Count(),
                                            Stock = curProductStocks.Where(o => o.Status == status).Select((o) => new StockItem
                                            {
                                                Id = o.Id,
                                                PropertyNo = o.PropertyNo,
                                                RepairingCount = ltRepairingAll.Where((r) => r.StockId == o.Id).Count(),
                                                RepairingCost = ltRepairingAll.Where((r) => r.StockId == o.Id).Sum((r) => r.Cost),
                                            }).OrderBy((o) => o.PropertyNo).ToList()
                                        });
                                }
                            }
                        }

                        return ltRetrun;
                    }

                    /// <summary>
                    /// 需要返回的座幅的相关数据
                    /// </summary>
                    /// <returns></returns>
                    public List<ListItem> GetltSeatWidthAttrs()
                    {
                        // Output holds only seat widths that pass the id filter and have stock for
                        // this product.
                        List<ListItem> ltRetrun = new List<ListItem>();

                        //全部
                        foreach (var item in ltSeatWidthAttrAll)
                        {
                            // An empty or null ltSeatWidthAttrIds applies no filter, so every
                            // attribute is considered.
                            if (ltSeatWidthAttrIds == null || ltSeatWidthAttrIds.Count == 0 || ltSeatWidthAttrIds.Contains(item.Id))
                            {
                                // ReservedQty and ltStatus are set on the result of Copy rather
                                // than directly on item.
                                ListItem attrObj = item.Copy();
                                if (ltStockAll != null && ltStockAll.Count > 0)
                                {
                                    List<Entities.OemStock> curProductStocks = ltStockAll.Where(o => o.ProductId == productId
                                        && o.SeatWidthAttrId == attrObj.Id).ToList();
                                    // An attribute with no stock rows for this product is left out
                                    // of the result.
                                    if (curProductStocks != null && curProductStocks.Count > 0)
                                    {
                                        // Both values are computed again for this width alone, so
                                        // totals reflect only rows with this SeatWidthAttrId.
                                        attrObj.ReservedQty = GetReservedQty(attrObj.Id);
                                        attrObj.ltStatus = GetltStatusItems(attrObj.Id);
                                        ltRetrun.Add(attrObj);
                                    }
                                }
                            }
                        }

                        return ltRetrun;
                    }

                    /// <summary>
                    /// Starts empty, which means no seat-width filter until the caller adds ids.
                    /// </summary>
                    public List<long> ltSeatWidthAttrIds { get; set; } = new List<long>();
                }
            }
        }
    }
}
