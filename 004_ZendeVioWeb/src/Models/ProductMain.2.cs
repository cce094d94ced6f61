/*
 * Product output shapes: ListItem carries the summary fields used in listings. Item carries the
 * full product, with its pricing options, deposit and fees, pictures, stock counts, and related
 * gift, supply, addition, bundle and seat-width lists.
 */
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.ProductRelation;
using System.Collections.Generic;

namespace ZendeVio.Web.Models
{
    public class ProductMain
    {
        public ProductMain() { }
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
                public int EN_Recovery { get; set; }
                public int EN_RequiredAddition { get; set; }
                public int EN_RenewCharged { get; set; }
                public int Deposit { get; set; }
                public int ConsumableFee { get; set; }
                public string CoverImage { get; set; }
                public List<string> Pictures { get; set; }
                public string Brief { get; set; }
                public string Content { get; set; }
                public int AvailableQty { get; set; }
                public int StoreStockQty { get; set; }
                /// <summary>
                /// Inside Item the short name ListItem would bind to Output.ListItem, so the
                /// relation and attribute lists spell out their Core types in full.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltGifts { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltSupplies { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltAdditions { get; set; }
                public List<ZendeVio.Core.Models.ProductRelation.ListItem> ltBundles { get; set; }
                /// <summary>
                /// Seat-width choices use the attribute ListItem type, unlike the four relation
                /// lists above, which use the relation ListItem.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; }
                public bool IsElectricBed { get; set; }
            }
        }
    }
}
