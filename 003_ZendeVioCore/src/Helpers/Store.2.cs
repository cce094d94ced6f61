/*
 * Covers two areas: referral codes and order-linked stock. StoreHelper mixes a store id into a
 * referral code and later separates the two again. Store.TransformTo.StockUtil matches a product's
 * stock units to the orders they were assigned to, using order, order-detail and stock lists that
 * the caller preloads. GetltSeatWidthAttrs runs that matching once per seat-width attribute and
 * keeps the attributes that have at least one assigned unit.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.Setting;
using ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Models.StoreService.Output;
using ZendeVio.Core.Models.StockService.Output;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
    public class StoreHelper
    {
        /// <summary>
        /// The store id is left-padded with zeros to the code's length, and then characters
        /// alternate code, id. Example: storeId 42 and referrerCode "ABCD" give "0042", then
        /// "A0B0C4D2". Only as many id digits are used as the code has characters.
        /// </summary>
        public static string GetReferrerCodeEncode(long storeId, string referrerCode)
        {

            string strStoreId = storeId.ToString();
            if (strStoreId.Length < referrerCode.Length)
            {
                int count = referrerCode.Length - strStoreId.Length;
                for (int i = 0; i < count; i++)
                {
                    strStoreId = "0" + strStoreId;
                }
            }

            string retVal = "";
            for (int i = 0; i < referrerCode.Length; i++)
            {
                retVal += referrerCode.Substring(i, 1) + strStoreId.Substring(i, 1);
            }
            return retVal;
        }

        /// <summary>
        /// Reverses the interleaving by reading the odd positions. "A0B0C4D2" gives "0042", which
        /// parses to 42. Returns -1 for a null or empty code. long.Parse throws if the odd
        /// positions are not all digits.
        /// </summary>
        public static long GetStoreIdByReferrerCode(string referrerCode)
        {

            string strStoreId ="";
            if (referrerCode != null && referrerCode.Length > 0)
            {

                for (int i = 0; i < referrerCode.Length; i++)
                {
                    if (i % 2 == 1)
                    {
                        strStoreId += referrerCode.Substring(i, 1);
                    }

                }
                return (long.Parse(strStoreId));

            }
            return -1;
        }

        /// <summary>
        /// Reads the even positions to get back the original referral code. "A0B0C4D2" gives
        /// "ABCD", and null or empty input gives an empty string.
        /// </summary>
        public static string GetReferrerCode(string code)
        {
            string retVal = "";
            if (code != null && code.Length > 0)
            {
                for (int i = 0; i < code.Length; i++)
                {
                    if (i % 2 == 0)
                    {
                        retVal += code.Substring(i, 1);
                    }
                }
            }
            return retVal;
        }
    }

    public class Store
    {
        public Store()
        {
        }

        public class TransformTo
        {

            public class StockUtil
            {

                /// <summary>
                /// 商品因數
                /// </summary>
                public ProductMain productObj { get; set; }

                public List<OrderMain> ltOrderMainAll { get; set; }

                public List<OrderDetail> ltOrderDetailAll { get; set; }

                public List<Entities.Stock> ltStockAll { get; set; }

                public List<ProductRelation> ltBundlesAll { get; set; } 

                /// <summary>
                /// 取座寛屬性
                /// </summary>
                public List<ListItem> ltSeatWidthAttrAll { get; set; }

                /// <summary>
                /// Returns null when ltStockAll is null or empty. Otherwise it returns a list,
                /// which may be empty. A null seatWidthAttrId means all seat widths. productObj,
                /// ltOrderDetailAll and ltOrderMainAll must be set.
                /// </summary>
                public List<OrderMainItem> GetltOrders(long? seatWidthAttrId)
                {

                    if (ltStockAll != null && ltStockAll.Count > 0)
                    {

                        //把符合THIS商品項次集合SUBQ_OTHER, 
                        //避免迴圈內重複運算可以經過lambda 變成只運算一次
                        List<OrderDetail> ltOrderDetails = ltOrderDetailAll.Where(o => o.ProductId == productObj.Id
                            && (!seatWidthAttrId.HasValue || (o.SeatWidthAttrId == seatWidthAttrId))
                            && ltOrderMainAll.Select(p => p.Id).Contains(o.OrderId)
                            ).ToList();

                        //計算庫存數集合---------------------------------------

                        //符合集合SUBQ_ITEM1_2+SUBQ_ITEM3+SUBQ_ITEM4
                        List<Entities.Stock> ltStocks = ltStockAll.Where(o => o.ProductId == productObj.Id &&
                            (!seatWidthAttrId.HasValue || (o.SeatWidthAttrId == seatWidthAttrId))
                            && (o.OrderDetailId.HasValue && ltOrderDetails.Select(p => p.Id).Contains(o.OrderDetailId.Value))
                            ).ToList();


                        // A stock unit counts only if its OrderDetailId points to one of the
                        // details above. Each order is then included if some counted unit's
                        // OrderMainId equals its Id.
                        List<OrderMainItem> ltOrderMainItems = new List<OrderMainItem>();

                        if (ltStocks.Count>0)
                        {
                            // StockQty and ltStocks come from the same filter on OrderMainId, so
                            // StockQty always equals ltStocks.Count.
                            ltOrderMainItems = ltOrderMainAll.Where(o => ltStocks.Select(s => s.OrderMainId).Contains(o.Id)).Select(o => new OrderMainItem()
                            {
                                OrderId = o.Id,
                                OrderNum = o.OrderNum,
                                TenantName = o.TenantName,
                                TenantMobile = o.TenantMobile,
                                StockQty = ltStocks.Where(s => s.OrderMainId == o.Id).Count(),
                                ltStocks = ltStocks.Where(s=>s.OrderMainId==o.Id).Select(s=> new StockItem() {
                                    Id = s.Id,
                                    PropertyNo = s.PropertyNo,
                                    StoreId=s.StoreId, 
                                    SeatWidthAttrId = s.SeatWidthAttrId
                                }).ToList()

                            }).ToList();
                        }

                        return ltOrderMainItems;
                    }
                    return null;
                }

             
                /// <summary>
                /// Iterates over ltSeatWidthAttrAll, which must be set. An attribute is kept only
                /// if GetltOrders returns a list whose StockQty total is above zero.
                /// </summary>
                public List<SeatWidthAttrsItem> GetltSeatWidthAttrs()
                {

                    List<SeatWidthAttrsItem> ltAttrs = new List<SeatWidthAttrsItem>();

                    foreach (ListItem attr in ltSeatWidthAttrAll)
                    {

                        List<OrderMainItem> ltOrderMain = GetltOrders(attr.Id);

                        if (ltOrderMain!=null)
                        {

                            if (ltOrderMain.Sum(o => o.StockQty) > 0)
                            {
                                // ltOrders calls GetltOrders again with the same attribute id.
                                // With unchanged lists, this builds the same orders that passed
                                // the check above.
                                ltAttrs.Add(new SeatWidthAttrsItem
                                {
                                    Id = attr.Id,
                                    Sort = attr.Sort,
                                    Name = attr.Name,
                                    ltOrders = GetltOrders(attr.Id)

                                });
                            }

                        }
 
                    }

                    return ltAttrs;

                }



            }

        }


    }
}
