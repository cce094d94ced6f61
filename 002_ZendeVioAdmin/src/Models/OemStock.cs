/*
 * Data shapes for single stock units of a product. Input.Create and Input.Update carry the product
 * id, a property number, an optional seat width attribute id, a cover image, an AblNo, a status
 * and a remark. Output.Item returns the same fields with audit fields and a display text for the
 * status.
 */
using System;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;

namespace ZendeVio.Admin.Models
{
    public class OemStock
    {
        public OemStock()
        {
        }

        public class Input
        {
            public Input()
            {
            }

            public class Create
            {
                public long ProductId { get; set; } = default!;
                public string PropertyNo { get; set; } = default!;
                /// <summary>
                /// SeatWidthAttrId is nullable, so a unit can be stored with no seat width
                /// attribute.
                /// </summary>
                public long? SeatWidthAttrId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public string AblNo { get; set; } = default!;
                public short Status { get; set; } = default!;
				public string Remark { get; set; } = default!;
			}
            public class Update
            {
                public long Id { get; set; } = default!;
                public long ProductId { get; set; } = default!;
                public string PropertyNo { get; set; } = default!;
                public long? SeatWidthAttrId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public string AblNo { get; set; } = default!;
                public short Status { get; set; } = default!;
                /// <summary>
                /// Only Update has Memo next to Remark, while Create and Output.Item carry only
                /// Remark.
                /// </summary>
                public string Memo { get; set; } = default!;
				public string Remark { get; set; } = default!;
			}
        }

        public class Output
        {
            public Output()
            {
            }

            public class Item
            {
                public long Id { get; set; } = default!;
                public long ProductId { get; set; } = default!;
                public string PropertyNo { get; set; } = default!;
                public long? SeatWidthAttrId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public string AblNo { get; set; } = default!;
                public short Status { get; set; } = default!;
                /// <summary>
                /// StatusString casts the short Status straight to the stock status enum, a cast
                /// that accepts any number without a check, and passes the result to EnumHelper for
                /// its display value. StockStatusListItem in OemProductMain instead shows the enum
                /// member name.
                /// </summary>
                public string StatusString
                {
                    get { return EnumHelper<Core.Enums.Stock.Status>.GetDisplayValue((Core.Enums.Stock.Status)Status); }
                }
                public DateTime CreateDatetime { get; set; } = default!;
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;
				public string Remark { get; set; } = default!;
			}
        }
    }
}
