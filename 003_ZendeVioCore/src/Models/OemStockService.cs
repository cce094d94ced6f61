/*
 * Input and output shapes for a stock service scoped by MarketId. Query carries paging, filters
 * and a keyword for listing products, and Create records one stock status change, optionally
 * linked to an order and an order detail. ListItem returns a product with its seat-width
 * attributes, status entries and reserved quantity. HistoryItem returns one past status change
 * with its order and packing links.
 */
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;

namespace ZendeVio.Core.Models
{
    public class OemStockService
    {
        #region 輸入
        public class Input
        {
            #region 查詢條件
            public class Query
            {
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
                public long MarketId { get; set; }
                public long? ParentId { get; set; }
                public long? CategoryId { get; set; }
                public string Keyword { get; set; }
                public string PropertyNo { get; set; }
                public List<int> Status { get; set; }
                /// <summary>
                /// Starts as an empty list, so a query built without it still has a non-null, empty
                /// filter. Status above has no initializer and stays null unless set.
                /// </summary>
                public List<long> SeatWidthAttrs { get; set; } = new List<long>();
            }
            #endregion

            #region 庫存狀態變更
            public class Create
            {
                public long StockId { get; set; }
                public short Status { get; set; }
                public string Memo { get; set; }
                public long? OrderMainId { get; set; }
                public long? OrderDetailId { get; set; }
            }
            #endregion
        }
        #endregion

        #region 輸出
        public class Output
        {
            #region 商品清單單項
            public class ListItem
            {
                public long Id { get; set; }
                public long MarketId { get; set; }
                public int Sort { get; set; }
                public string Name { get; set; }
                public string CoverImage { get; set; }
                public string ProductCode { get; set; }
                public bool IsWheelchair { get; set; }
                public List<ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }
                public List<StockService.Output.StatusItem> ltStatus { get; set; }
                public int ReservedQty { get; set; }
            }
            #endregion

            #region 商品庫存狀態歷程單項
            public class HistoryItem
            {
                public long Id { get; set; }
                public long StockId { get; set; }
                public short Status { get; set; }
                /// <summary>
                /// Casts the stored short to Enums.Stock.Status and reads its display text through
                /// EnumHelper on every access.
                /// </summary>
                public string StatusString { get { return EnumHelper<Enums.Stock.Status>.GetDisplayValue((Enums.Stock.Status)Status); } }
                public long? OrderMainId { get; set; }
                public long? OrderDetailId { get; set; }
                public string Memo { get; set; }
                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// The deletion times and the packing link are nullable, so an entry can have no
                /// packing record and no deletion time.
                /// </summary>
                public DateTime? OrderDeleteDatetime { get; set; }
                public long? PackingMainId { get; set; }
                public string PackingNum { get; set; }
                public DateTime? PackingDeleteDatetime { get; set; }
                public string Receiver { get; set; }
                public string Mobile { get; set; }
            }
            #endregion
        }
        #endregion
    }
}
