/*
 * Category output shapes: ListItem nests its child categories in List to form a tree and carries
 * ParentId, Sort and Status on each node. Item is a flat single category without children or sort
 * data.
 */
using System.Collections.Generic;

namespace ZendeVio.Web.Models
{
    public class ProductCategory
    {
        public ProductCategory() { }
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
                public List<ListItem> List { get; set; }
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
