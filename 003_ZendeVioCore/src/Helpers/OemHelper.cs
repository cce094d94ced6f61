/*
 * Nested types that reshape the stock data of one product into status summaries and per-seat-width
 * views. A StatusItem is filled with a product id, optional filters (ltStatus and
 * ltSeatWidthAttrIds) and full in-memory lists of stock rows, repair records, status definitions
 * and seat-width attributes. Its methods filter those lists by product without any further
 * lookups. GetltSeatWidthAttrs drives the other two methods, calling GetReservedQty and
 * GetltStatusItems for each attribute it keeps. The list properties that have no initializer must
 * be assigned before the methods that read them are called.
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
    public class OemHelper
    {
        public OemHelper()
        {
        }

        public class Stock
        {
            public Stock()
            {
            }
            public class TransformTo
            {
                public TransformTo()
                {
                }

                public class StatusItem
                {
                    /// <summary>
                    /// Status definitions are read dynamically, so each entry must expose a Value
                    /// that converts to int and a Display.
                    /// </summary>
                    public List<object> ltOemStockStatus { get; set; }
                    public long productId { get; set; }
                    /// <summary>
                    /// Attribute ids that GetltSeatWidthAttrs keeps; when empty, which is the
                    /// default, every attribute is kept.
                    /// </summary>
                    public List<long> ltSeatWidthAttrIds { get; set; } = new List<long>();
                    /// <summary>
                    /// Statuses to report; null or empty means every entry of ltOemStockStatus is
                    /// reported.
                    /// </summary>
                    public List<int> ltStatus { get; set; }
                    public List<OemStock> ltStockAll { get; set; }
                    public List<OemStockRepairing> ltRepairingAll { get; set; }
                    public List<Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; }

                    /// <summary>
                    /// 取出該商品目前的預約數量（狀態 200）
                    /// </summary>
                    /// <param name="seatWidthAttrId">庫存選項編號</param>
                    public int GetReservedQty(long? seatWidthAttrId = null)
                    {
                        // Counts rows of ltStockAll whose ProductId matches and whose Status is
                        // 200, optionally narrowed to one seat width. A null or empty list gives
                        // 0. With rows for this product at statuses 200, 200 and 100, the result
                        // is 2.
                        var count = 0;
                        if (this.ltStockAll != null &&
                            this.ltStockAll.Count > 0)
                        {
                            count =
                                this
                                .ltStockAll
                                .Where(o => {
                                    if (o.ProductId == this.productId)
                                    {
                                        if (seatWidthAttrId != null)
                                        {
                                            if (o.SeatWidthAttrId != seatWidthAttrId)
                                            {
                                                return false;
                                            }
                                        }
                                        return o.Status == 200;
                                    }
                                    return false;
                                })
                                .Count();
                        }
                        return count;
                    }

                    /// <summary>
                    /// Builds one entry per status definition, in ltOemStockStatus order, from
                    /// stock rows of this product (and of one seat width when an id is given). If
                    /// no row matches, the result is an empty list.
                    /// </summary>
                    public List<ZendeVio.Core.Models.StockService.Output.StatusItem> GetltStatusItems(long? seatWidthAttrId = null)
                    {
                        var ltStatusItem = new List<ZendeVio.Core.Models.StockService.Output.StatusItem>();
                        if (this.ltStockAll != null &&
                            this.ltStockAll.Count > 0)
                        {
                            var ltFilteredStock =
                                this
                                .ltStockAll
                                .Where(o => {
                                    if (o.ProductId == this.productId)
                                    {
                                        return seatWidthAttrId == null ? true : o.SeatWidthAttrId == seatWidthAttrId;
                                    }
                                    return false;
                                })
                                .ToList();

                            if (ltFilteredStock != null && ltFilteredStock.Count > 0)
                            {
                                // A status with no matching rows still yields an entry with Count
                                // 0 and an empty Stock list, as long as the product has some
                                // stock. For example, statuses 100 and 200 with matching rows at
                                // 200 and 200 give 100 → 0 and 200 → 2.
                                foreach (dynamic oSatus in this.ltOemStockStatus)
                                {
                                    var status = (int)oSatus.Value;
                                    if (this.ltStatus == null ||
                                        this.ltStatus.Count == 0 ||
                                        this.ltStatus.Contains(status))
                                    {
                                        // Repair figures come from ltRepairingAll matched by
                                        // StockId: a stock with two repairs costing 300 and 500
                                        // gets RepairingCount 2 and RepairingCost 800. Stock items
                                        // are ordered by PropertyNo.
                                        ltStatusItem.Add(new ZendeVio.Core.Models.StockService.Output.StatusItem
                                        {
                                            Status = status,
                                            StatusName = oSatus.Display,
                                            Count = ltFilteredStock.Where(o => o.Status == status).Count(),
                                            Stock = ltFilteredStock
                                                    .Where(o => o.Status == status)
                                                    .Select(o => new StockItem
                                                    {
                                                        Id = o.Id,
                                                        PropertyNo = o.PropertyNo,
                                                        RepairingCount = this.ltRepairingAll.Where(r => r.StockId == o.Id).Count(),
                                                        RepairingCost = this.ltRepairingAll.Where(r => r.StockId == o.Id).Sum(r => r.Cost)
                                                    })
                                                    .OrderBy(o => o.PropertyNo).ToList()
                                        });
                                    }
                                }
                            }
                        }
                        return ltStatusItem;
                    }
                    /// <summary>
                    /// 取出該商品的座寬資料
                    /// </summary>
                    public List<Models.ProductAttributes.ListItem> GetltSeatWidthAttrs()
                    {
                        var ltSeatWidthAttr = new List<Models.ProductAttributes.ListItem>();
                        // ltSeatWidthAttrAll is enumerated directly, so it must be set before this
                        // method is called.
                        foreach (Models.ProductAttributes.ListItem itemAttr in this.ltSeatWidthAttrAll)
                        {
                            if (this.ltSeatWidthAttrIds == null ||
                                this.ltSeatWidthAttrIds.Count == 0 ||
                                this.ltSeatWidthAttrIds.Contains(itemAttr.Id))
                            {
                                // 取出該座寬被使用的庫存記錄
                                var attrObj = itemAttr.Copy();
                                if (this.ltStockAll != null &&
                                    this.ltStockAll.Count > 0)
                                {
                                    var ltFilteredStock =
                                        this
                                        .ltStockAll
                                        .Where(o => {
                                            if (o.ProductId == this.productId)
                                            {
                                                return o.SeatWidthAttrId == itemAttr.Id;
                                            }
                                            return false;
                                        })
                                        .ToList();
                                    // An attribute is returned only when this product has at least
                                    // one stock row with its id. Attributes that pass the id
                                    // filter but have no stock are dropped.
                                    if (ltFilteredStock != null && ltFilteredStock.Count > 0)
                                    {
                                        // 取出該座寬的預約數量
                                        attrObj.ReservedQty = GetReservedQty(attrObj.Id);

                                        // 取出該座寬的資產狀態
                                        attrObj.ltStatus = GetltStatusItems(attrObj.Id);
                                        // The entry added is the object returned by Copy, which
                                        // carries the ReservedQty and ltStatus just set. itemAttr
                                        // itself is never assigned to.
                                        ltSeatWidthAttr.Add(attrObj);
                                    }
                                }
                            }
                        }
                        return ltSeatWidthAttr;
                    }
                }
            }
        }
    }
}
