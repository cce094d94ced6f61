/*
 * Data shapes for freight types. Input.Create and Input.Update carry a name, a market id and a
 * status to add or change a type, and the Output types carry what is sent back. Output.ListItem
 * nests a list of FreightObj rows, each tying a TypeId and an AreaId to a decimal Freightage, so a
 * listed type brings its charges with it. Output.Item adds audit fields and a MarketName for a
 * single record.
 */
using System;
using System.Collections.Generic;

namespace ZendeVio.Admin.Models
{
    public class OemFreightType
    {
        public OemFreightType()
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
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
            }
            public class Update
            {
                public long Id { get; set; } = default!;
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

            public class ListItem
            {
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                /// <summary>
                /// Freights is null until it is filled, because default! sets nothing at run time,
                /// so code reading it must check for null.
                /// </summary>
                public List<FreightObj> Freights { get; set; } = default!;
            }

            public class FreightObj
            {
                public long Id { get; set; } = default!;
                public long TypeId { get; set; } = default!;
                public long AreaId { get; set; } = default!;
                /// <summary>
                /// Freightage is a decimal, unlike the int money fields of the order models, so
                /// amounts with fractions are kept exactly.
                /// </summary>
                public decimal Freightage { get; set; } = default!;
            }

            public class Item
            {
                public long Id { get; set; } = default!;
                public string Name { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public short Status { get; set; } = default!;
                public DateTime CreateDatetime { get; set; } = default!;
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;
                public string MarketName { get; set; } = default!;
            }
        }
    }
}
