/*
 * Store stock output: each StockItem gives a product's type, name and quantity with its stock list
 * entries. ltSetStocks nests further StockItem entries of the same shape.
 */
using ZendeVio.Core.Models.Stock;
using System.Collections.Generic;

namespace ZendeVio.Web.Models
{
    public class Store
    {
        public class Output
        {
            public class StockItem
            {
                public long ProductId { get; set; }
                public int EN_ProductType { get; set; }
                public string ProductName { get; set; }
                public int Qty { get; set; }
                public List<ListItem> ltStocks { get; set; }

                public List<StockItem> ltSetStocks { get; set; }
            }
        }

    }
}
