/*
 * Builds stock units (devices) for one product into order-level groups, split by seat-width
 * attribute. The caller fills StockUtil's lists and lookup tables first, since the methods read
 * them and never load data. GetltSeatWidthAttrs runs GetltOrders once per seat-width attribute and
 * keeps only attributes that have stock. GetltOrders filters order details and stock to the
 * product, groups the main stock by order, and attaches accessory stock through parent
 * order-detail links and matching SetNo values.
 */
using ZendeVio.Core.Entities;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using ProductRelation = ZendeVio.Core.Entities.ProductRelation;
using Stock = ZendeVio.Core.Entities.Stock;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.ProductAttributes;
using static ZendeVio.Core.Models.Store.Input;
using static ZendeVio.Core.Models.Store.Output;
using static ZendeVio.Core.Models.StockService.Input;
using static ZendeVio.Core.Models.StockService.Output;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// Acts only as a container for nested types.
    /// </summary>
    public class Store
    {
        /// <summary>
        /// Holds only the StockUtil calculation class.
        /// </summary>
        public class TransformTo
        {
            /// <summary>
            /// 数据计算相关
            /// </summary>
            public class StockUtil
            {
                /// <summary>
                /// 商品实体
                /// </summary>
                public ProductMain productObj { get; set; }

                /// <summary>
                /// 所有订单数据
                /// </summary>
                public List<OrderMain> ltOrderMainAll { get; set; }

                /// <summary>
                /// 所有订单明细数据
                /// </summary>
                public List<OrderDetail> ltOrderDetailAll { get; set; }

                /// <summary>
                /// 所有库存数据
                /// </summary>
                public List<Stock> ltStockAll { get; set; }

                /// <summary>
                /// 商品配件关系
                /// </summary>
                public List<ProductRelation> ltBundlesAll { get; set; }

                /// <summary>
                /// 座宽属性
                /// </summary>
                public List<Models.ProductAttributes.ListItem> ltSeatWidthAttrAll { get; set; }

                /// <summary>
                /// 商品数据
                /// </summary>
                public List<ProductMain> ltProductLookup { get; set; }


                #region 设备关联
                /// <summary>
                /// 主设备ID集合（HashSet提升查找性能）
                /// </summary>
                public HashSet<long> ltMainStockIds { get; set; }

                /// <summary>
                /// 主设备的根订单明细ID
                /// 主设备ID -> 根订单明细ID
                /// </summary>
                public Dictionary<long, long> ltMainStockRootOrderDetailId { get; set; }

                /// <summary>
                /// 座宽设备对应的 SetNo
                /// 占位=1，左右=2
                /// </summary>
                public Dictionary<long, int?> ltSetNoByStockId { get; set; }

                #endregion

                /// <summary>
                /// 获取座宽对应的库存信息
                /// </summary>
                /// <param name="seatWidthAttrId"></param>
                /// <returns></returns>
                public List<OrderMainItem> GetltOrders(long? seatWidthAttrId = null)
                {

                    //获取设备对应的 SetNo
                    int? GetSetNoByStockId(long stockId)
                    {
                        // A null dictionary and a missing key both give null. The attached-stock
                        // filter reads null on the main stock as "any set".
                        if (this.ltSetNoByStockId != null && this.ltSetNoByStockId.TryGetValue(stockId, out var setNo))
                        {
                            // The stored value can itself be null, which the filter treats the
                            // same as a missing entry.
                            return setNo;
                        }
                        // A non-null SetNo on the main stock never equals this null, so the set
                        // check rejects a stock with no entry. For example, main SetNo 2 rejects
                        // an accessory with no SetNo.
                        return null;
                    }

                    //查找商品下的设备(座宽)
                    if (this.ltStockAll != null && this.ltStockAll.Count > 0)
                    {
                        //快速查询使用的集合
                        var ltOrderDetails = this.ltOrderDetailAll.Where(o => o.ProductId == this.productObj.Id && ((seatWidthAttrId == null) || (o.SeatWidthAttrId == seatWidthAttrId)) && this.ltOrderMainAll.Select(p => p.Id).Contains(o.OrderId)).ToList();
                        // Keeps stock of this product whose seat width matches when one is given,
                        // whose order detail is non-null and among the filtered details, and, when
                        // ltMainStockIds is set, whose id is a main stock. With ltMainStockIds
                        // null, every such stock counts as a main stock. The filtered details must
                        // also belong to an order in ltOrderMainAll.
                        var ltStocks = this.ltStockAll.Where(o => o.ProductId == this.productObj.Id && ((seatWidthAttrId == null) || (o.SeatWidthAttrId == seatWidthAttrId)) && o.OrderDetailId != null && ltOrderDetails.Select(p => p.Id).Contains(o.OrderDetailId.Value)
                            && (this.ltMainStockIds == null || this.ltMainStockIds.Contains(o.Id)) //主设备是否附带，附带则加入
                            ).ToList();
                        // Stays empty when no stock matches, which differs from the null returned
                        // when ltStockAll is null or empty.
                        var ltOrders = new List<OrderMainItem>();
                        // Skips the grouping when nothing matched, so callers get an empty list
                        // rather than null.
                        if (ltStocks.Count > 0)
                        {
                            // Makes one item per order that owns a matched stock. StockQty is its
                            // stock count, and its stock is sorted by PropertyNo. An accessory is
                            // another stock in the same order that is not a main stock. Its order
                            // detail's ParentOrderDetailId must equal the main stock's root detail
                            // id, and the SetNo rule must hold. Example: main stock 5 has root
                            // detail 100, and stock 8 in the same order has detail 101 whose
                            // parent is 100, so stock 8 is attached. Without a root entry for the
                            // main stock, nothing is attached. ProductName is null when the lookup
                            // is null or has no match. Orders sort by their first stock's
                            // PropertyNo as strings, so "A10" sorts before "A9".
                            ltOrders = this.ltOrderMainAll.Where(o => ltStocks.Select(s => s.OrderMainId).Contains(o.Id))
                                                            .Select(o => new OrderMainItem()
                                                            {
                                                                OrderId = o.Id,
                                                                OrderNum = o.OrderNum,
                                                                TenantName = o.TenantName,
                                                                TenantMobile = o.TenantMobile,
                                                                StockQty = ltStocks.Where(s => s.OrderMainId == o.Id).Count(),
                                                                ltStocks = ltStocks.Where(s => s.OrderMainId == o.Id)
                                                                                    .OrderBy(s => s.PropertyNo)
                                                                                    .Select(s => new Models.StockService.Output.StockItem()
                                                                                    {
                                                                                        Id = s.Id,
                                                                                        PropertyNo = s.PropertyNo,
                                                                                        StoreId = s.StoreId,
                                                                                        SeatWidthAttrId = s.SeatWidthAttrId,
                                                                                        AttachedStocks = this.ltStockAll
                                                                                                            .Where(other => other.OrderMainId == s.OrderMainId
                                                                                                        && other.Id != s.Id
                                                                                                        && other.OrderDetailId != null
                                                                                                        && (this.ltMainStockIds == null || !this.ltMainStockIds.Contains(other.Id))    // 主设备跳过
                                                                                                        && (
                                                                                                            this.ltOrderDetailAll.Any(od =>
                                                                                                                od.Id == other.OrderDetailId.Value
                                                                                                                && ltMainStockRootOrderDetailId != null
                                                                                                                && ltMainStockRootOrderDetailId.ContainsKey(s.Id)
                                                                                                                && od.ParentOrderDetailId == ltMainStockRootOrderDetailId[s.Id]
                                                                                                            ) &&
                                                                                                                 (GetSetNoByStockId(s.Id) == null || GetSetNoByStockId(other.Id) == GetSetNoByStockId(s.Id))
                                                                                                        )
                                                                                                    )
                                                                                                     .OrderBy(other => other.PropertyNo)
                                                                                                     .Select(other => new AttachedStockItem()
                                                                                                     {
                                                                                                         Id = other.Id,
                                                                                                         PropertyNo = other.PropertyNo,
                                                                                                         ProductId = other.ProductId,
                                                                                                         ProductName = this.ltProductLookup?.FirstOrDefault(p => p.Id == other.ProductId)?.Name
                                                                                                     }).ToList()
                                                                                    })
                                                                                    .ToList()
                                                            }).OrderBy(p => (p.ltStocks != null && p.ltStocks.Count > 0) ? p.ltStocks.First().PropertyNo : string.Empty)
                                                            .ToList();
                        }
                        // Returns the grouped orders, possibly empty, when stock data exists.
                        return ltOrders;
                    }
                    // A null or empty ltStockAll yields null, and GetltSeatWidthAttrs skips that
                    // attribute.
                    return null;
                }

                /// <summary>
                ///  获取座宽属性分组
                /// </summary>
                /// <returns></returns>
                public List<SeatWidthAttrsItem> GetltSeatWidthAttrs()
                {
                    // Collects only attributes that have at least one matched stock.
                    var ltSeatWidthAttr = new List<SeatWidthAttrsItem>();
                    // ltSeatWidthAttrAll must be set, because a foreach over null throws
                    // NullReferenceException. The result keeps this list's order, and Sort is
                    // copied but not applied.
                    foreach (var attr in this.ltSeatWidthAttrAll)
                    {
                        // This result is used only to test whether the attribute has stock.
                        var ltOrderMainData = GetltOrders(attr.Id);
                        // A null result means ltStockAll was null or empty.
                        if (ltOrderMainData != null)
                        {
                            // Every order item comes from at least one stock, so this sum is
                            // positive exactly when the list is non-empty. For example, two orders
                            // with 2 and 1 stocks give 3.
                            if (ltOrderMainData.Sum(o => o.StockQty) > 0)
                            {
                                // ltOrders is filled by a second GetltOrders call with the same
                                // id. It matches the checked result as long as the input lists are
                                // not changed in between.
                                ltSeatWidthAttr.Add(new SeatWidthAttrsItem()
                                {
                                    Id = attr.Id,
                                    Sort = attr.Sort,
                                    Name = attr.Name,
                                    ltOrders = this.GetltOrders(attr.Id)
                                });
                            }
                        }
                    }
                    // May be empty when no attribute has stock for the product.
                    return ltSeatWidthAttr;
                }
            }
        }
    }
}
