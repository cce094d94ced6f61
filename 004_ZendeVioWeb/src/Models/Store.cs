/*
 * Defines a stock output item for a product: its type, name and quantity, a list of stock records,
 * and a list of nested StockItems for component stock. A set product therefore forms a tree of the
 * same shape.
 */
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using ZendeVio.Web.Helpers;
using System.Collections.Generic;
using static ZendeVio.Web.Models.OrderMain;

namespace ZendeVio.Web.Models
{
    public class Store
    {
        public class Output
        {
            /// <summary>
            /// The type puts no limit on nesting depth through ltSetStocks, and both lists stay
            /// null unless filled.
            /// </summary>
            public class StockItem
            {
                //商品編號
                public long ProductId { get; set; }

                public int EN_ProductType { get; set; }

                /// <summary>
                /// 商品名稱
                /// </summary>
                public string ProductName { get; set; }

                /// <summary>
                /// 數量(每件組特有)
                /// </summary>
                public int Qty { get; set; }

                /// <summary>
                /// 庫存資訊
                /// </summary>
                public List<Core.Models.Stock.ListItem> ltStocks { get; set; }

                /// <summary>
                /// 組件庫存資訊
                /// </summary>
                public List<StockItem> ltSetStocks { get; set; }
            }
        }
    }
}
