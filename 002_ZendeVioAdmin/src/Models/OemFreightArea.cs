/*
 * Data shapes for freight areas on the admin side. Input.Create and Input.Update carry what is
 * sent in to add or change an area. Output.ListItem and Output.Item carry what is returned for a
 * list and for a single record. Each area pairs a name, a model number, a market id and a status
 * with a list of PostCode entries. The outer classes only group the nested types, and their empty
 * constructors hold no state.
 */
using System;
using System.Collections.Generic;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class OemFreightArea
    {
        public OemFreightArea()
        {
        }

        public class Input
        {
            public Input()
            {
            }

            public class Create
            {
                public string Name { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                /// <summary>
                /// The default! initializer only quiets nullable warnings, so ZipCodes stays null
                /// until a binder or caller assigns it, and readers must allow for a null list.
                /// </summary>
                public List<PostCode> ZipCodes { get; set; } = default!;
            }

            public class Update
            {
                /// <summary>
                /// Update matches Create except for this Id, which picks the record to change.
                /// </summary>
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                public List<PostCode> ZipCodes { get; set; } = default!;
            }
        }

        public class Output
        {
            public Output()
            {
            }

            public class ListItem
            {
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                public List<PostCode> ZipCodes { get; set; } = default!;
            }
            public class Item
            {
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                public DateTime CreateDatetime { get; set; } = default!;
                /// <summary>
                /// ModifyDatetime is nullable, so a record that has never been changed can carry no
                /// value here, while CreateDatetime is always a plain DateTime.
                /// </summary>
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;
                public List<PostCode> ZipCodes { get; set; } = default!;
            }
        }
    }
}
