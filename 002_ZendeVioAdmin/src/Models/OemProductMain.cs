/*
 * Data shapes for the main product records and their stock units. Input.Create and Input.Update
 * carry a product's market, category, sort order, codes, freight type, cover image, picture list
 * and status. Input.StockQuery carries filters and paging for listing a product's stock.
 * Output.ListItem and Output.Item describe products, Output.StockListItem describes one stock
 * unit, and Output.StockStatusListItem pairs a status with a count. The using static imports let
 * StockItem and AttributesItem be named without their outer class.
 */
using System;
using System.Collections.Generic;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Product;
using static ZendeVio.Core.Models.ProductAttributes;

namespace ZendeVio.Admin.Models
{
    public class OemProductMain
    {
        public OemProductMain()
        {
        }

        public class Input
        {
            public Input()
            {
            }

            public class Create
            {
                public long MarketId { get; set; } = default!;
                public long CategoryId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long FreightTypeId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                /// <summary>
                /// Pictures is a list of strings, unlike the single CoverImage, and it is null
                /// until assigned.
                /// </summary>
                public List<string> Pictures { get; set; } = default!;
                public short Status { get; set; } = default!;
            }
            public class Update
            {
                public long Id { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                public long CategoryId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long FreightTypeId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public List<string> Pictures { get; set; } = default!;
                public short Status { get; set; } = default!;
            }

            public class StockQuery
            {
                public int ProductId { get; set; } = default!;
                /// <summary>
                /// Status and SeatWidthAttrs start as empty lists rather than null, so a query
                /// bound without these filters can be iterated at once.
                /// </summary>
                public List<int> Status { get; set; } = new List<int>();
                public List<long> SeatWidthAttrs { get; set; } = new List<long>();

                public string Keyword { get; set; } = default!;

                /// <summary>
                /// CurrentPage and PageSize default to 0 when they are not supplied.
                /// </summary>
                public int CurrentPage { get; set; } = default!;
                public int PageSize { get; set; } = default!;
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
                public long MarketId { get; set; } = default!;
                public long CategoryId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long FreightTypeId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public short Status { get; set; } = default!;

                /// <summary>
                /// AvailableQty is a plain settable number and is not computed from Stocks in this
                /// class.
                /// </summary>
                public int AvailableQty { get; set; } = default!;

                public List<StockItem> Stocks { get; set; } = default!;
                /// <summary>
                /// SeatWidthAttrs has no initializer, so it is null until assigned, just like the
                /// lists marked default!.
                /// </summary>
                public List<AttributesItem> SeatWidthAttrs { get; set; }
            }
            public class Item
            {
                public long Id { get; set; } = default!;
                public long MarketId { get; set; } = default!;
                /// <summary>
                /// Item carries ParentCategoryId beside CategoryId, which neither ListItem nor the
                /// inputs do.
                /// </summary>
                public long ParentCategoryId { get; set; } = default!;
                public long CategoryId { get; set; } = default!;
                public int Sort { get; set; } = default!;
                public string Name { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public string ModelNo { get; set; } = default!;
                public long FreightTypeId { get; set; } = default!;
                public string CoverImage { get; set; } = default!;
                public List<string> Pictures { get; set; } = default!;
                public short Status { get; set; } = default!;
                public DateTime CreateDatetime { get; set; } = default!;
                public DateTime? ModifyDatetime { get; set; } = default!;
                public string CreatorName { get; set; } = default!;
                public string ModifierName { get; set; } = default!;

                /// <summary>
                /// The type is spelled out in full because, inside Output, the bare name ListItem
                /// would resolve to Output.ListItem and not to the attribute list item brought in
                /// by the using static import.
                /// </summary>
                public List<ZendeVio.Core.Models.ProductAttributes.ListItem> ltSeatWidthAttrs { get; set; } = default!;
            }

            public class StockStatusListItem
            {
                public short Status { get; set; } = default!;
                /// <summary>
                /// enStatus turns Status into its enum by parsing its decimal text, so a value such
                /// as 2 becomes the member numbered 2. A number with no named member is returned as
                /// is rather than rejected, and StatusString then shows the digits. Both are worked
                /// out again on each read.
                /// </summary>
                public Core.Enums.Stock.Status enStatus
                {
                    get { return (Core.Enums.Stock.Status)Enum.Parse(typeof(Core.Enums.Stock.Status), Status.ToString()); }
                }
                public string StatusString
                {
                    get { return enStatus.ToString(); }
                }
                public int Cnt { get; set; } = default!;
            }

            public class StockListItem
            {
                public long Id { get; set; } = default!;
                public long ProductId { get; set; } = default!;
                public string PropertyNo { get; set; } = default!;
                public string ProductCode { get; set; } = default!;
                public long? SeatWidthAttrId { get; set; } = default!;
                public string SeatWidthAttrName { get; set; } = default!;
                public short Status { get; set; } = default!;
                public string AblNo { get; set; } = default!;

                /// <summary>
                /// RepairingCount and RepairingCost are plain ints filled in from outside, and
                /// nothing here derives them.
                /// </summary>
                public int RepairingCount { get; set; } = default!;
                public int RepairingCost { get; set; } = default!;

				/// <summary>
				/// scanUrl, BarCode and QrCode are set by whoever builds the row, and this class
				/// only carries them.
				/// </summary>
				public string scanUrl { get; set; } = default!;
			
				public byte[] BarCode { get; set; } = default!;
				public byte[] QrCode { get; set; } = default!;
				public string Remark { get; set; } = default!;
			}
        }
    }
}
