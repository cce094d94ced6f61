/*
 * Data shapes for product categories, which can nest under one another within a market.
 * Input.Create and Input.Update carry an optional ParentId, a Sort order, a name, a market id and
 * a status. Output.MarketItem groups a market's id and name with its ListItem entries. Each
 * ListItem holds its children in ltChild, so a tree can be returned nested to any depth.
 * Output.Item is the single record with audit fields.
 */
using System;
using System.Collections.Generic;

namespace ZendeVio.Admin.Models
{
    public class OemProductCategory
    {
        public OemProductCategory()
        {
        }

        public class Input
        {
            public Input()
            {
            }

            public class Create
            {
                /// <summary>
                /// ParentId is nullable, so a category can be created with no parent at all.
                /// </summary>
                public long? ParentId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
            }
            public class Update
            {
                public long Id { get; set; } = default!;
                public long? ParentId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
            }
        }

        public class Output
        {
            public Output()
            {
            }

            public class MarketItem
            {
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                /// <summary>
                /// List is null until it is assigned, since default! sets nothing at run time.
                /// </summary>
                public List<ListItem> List { get; set; } = default!;
            }

            public class ListItem
            {
                public long Id { get; set; } = default!;
                public long? ParentId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                /// <summary>
                /// ltChild refers back to ListItem, so one entry can carry its whole subtree. It is
                /// null, not empty, until assigned, so recursive walks must check for null at each
                /// level.
                /// </summary>
                public List<ListItem> ltChild { get; set; } = default!;
            }
            public class Item
            {
                public long Id { get; set; } = default!;
                public long? ParentId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                public DateTime CreateDatetime { get; set; } = default!;
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;
            }
        }
    }
}
