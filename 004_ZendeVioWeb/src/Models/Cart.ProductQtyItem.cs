/*
 * Product and quantity pair built by the cart's required-quantity calculation, carrying a seat
 * width only for wheelchair-category items. enProductType converts the stored number through
 * Enum.Parse.
 */
using ZendeVio.Core.Enums.Product;
using System;

namespace ZendeVio.Web.Models {
    public partial class Cart {
        public class ProductQtyItem {
            public long ProductId { get; set; }
            public long? SeatWidthAttrId { get; set; } //座寬Id
            public int Qty { get; set; }
            public string ProductCode { get; set; }
            public long ProductType { get; set; }

            public ProductType enProductType { get { return (ProductType)Enum.Parse(typeof(ProductType), ProductType.ToString()); } }
        }
    }
}
