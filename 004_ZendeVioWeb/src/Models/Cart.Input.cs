/*
 * Request shapes for adding a product to the cart: the product with quantity, period type and
 * rental dates, an optional seat width, and the chosen supplies and additions as RelationItem
 * entries. Each of those entries carries its own product, quantity and category.
 */
using System;
using System.Collections.Generic;

namespace ZendeVio.Web.Models {
    public partial class Cart {
        public partial class Input {
            public Input() {
            }

            public class Add {
                public long ProductId { get; set; }
                public int EN_PeriodType { get; set; }
                public int BuyQty { get; set; }
                public DateTime StartDate { get; set; }
                public DateTime EndDate { get; set; }
                public long? SeatWidthAttrId { get; set; } = null; //座寬Id
                public List<RelationItem> ltSupplies { get; set; } = null; //耗材
                public List<RelationItem> ltAdditions { get; set; } = null; //配件

                public bool IsAddedAirMattress { get; set; } = false; //是否已加購氣墊床
            }
            public class RelationItem {
                public long ProductId { get; set; }
                public int BuyQty { get; set; }
                public long CategoryId { get; set; }
            }
        }
    }
}
