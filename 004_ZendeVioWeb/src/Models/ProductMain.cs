/*
 * Defines output shapes for products: a short ListItem for listings with prices, cover image,
 * brief and available quantity, and a fuller Item for one product. Item adds codes, freight type,
 * enum-coded settings, deposit and fees, pictures, content, stock quantities, and lists of related
 * products and seat-width attributes. Both are plain property bags, and nothing is computed here.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models;
using ZendeVio.Web.Helpers;
using System.Collections.Generic;

namespace ZendeVio.Web.Models
{
    public class ProductMain
    {
        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public long CategoryId { get; set; }
                public int Sort { get; set; }
                public string Name { get; set; }
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }
                public string CoverImage { get; set; }
                public string Brief { get; set; }
                public int AvailableQty { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long CategoryId { get; set; }
                public int Sort { get; set; }
                public string Name { get; set; }
                public string ProductCode { get; set; }
                public long FreightTypeId { get; set; }
                public int SalePrice { get; set; }
                public int MonthlyCharge { get; set; }
                public int WeeklyCharge { get; set; }
                /// <summary>
                /// EN_ values are raw integers with no enum conversion here, unlike the Status
                /// properties on the order models.
                /// </summary>
                public int EN_Recovery { get; set; }
                public int EN_RequiredAddition { get; set; }
                public int EN_RenewCharged { get; set; }
                public int Deposit { get; set; }
                public int ConsumableFee { get; set; }
                public string CoverImage { get; set; }
                public List<string> Pictures { get; set; }
                public string Brief { get; set; }
                public string Content { get; set; }
                public int EN_ProductType { get; set; }

                /// <summary>
                /// AvailableQty and StoreStockQty are separate settable values; neither is derived
                /// from the other or from the lists below.
                /// </summary>
                public int AvailableQty { get; set; }

                public int StoreStockQty { get; set; }

                /// <summary>
                /// Gift, supply, addition and bundle relations all share Core's
                /// ProductRelation.ListItem shape and stay null unless filled.
                /// </summary>
                public List<Core.Models.ProductRelation.ListItem> ltGifts { get; set; }
                public List<Core.Models.ProductRelation.ListItem> ltSupplies { get; set; }
                public List<Core.Models.ProductRelation.ListItem> ltAdditions { get; set; }
                public List<Core.Models.ProductRelation.ListItem> ltBundles { get; set; }
                public List<Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }

                public bool IsElectricBed { get; set; }
            }
        }
    }
}
