/*
 * Defines output shapes for product categories: a flat Item with id, parent and image, and a
 * ListItem that adds sort order and status and can nest child ListItems to form a tree.
 */
using ZendeVio.Core.Helpers;
using ZendeVio.Web.Helpers;
using System.Collections.Generic;

namespace ZendeVio.Web.Models
{
    public class ProductCategory
    {
        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public long? ParentId { get; set; }
                public int Sort { get; set; }
                public string Name { get; set; }
                public string ImgSrc { get; set; }
                public short Status { get; set; }

                /// <summary>
                /// Child categories of this node; it may be null or empty at the leaves, since
                /// nothing here fills it.
                /// </summary>
                public List<ProductCategory.Output.ListItem> List { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long? ParentId { get; set; }
                public string Name { get; set; }
                public string ImgSrc { get; set; }
            }
        }
    }
}
