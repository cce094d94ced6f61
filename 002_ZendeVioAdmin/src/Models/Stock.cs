/*
 * Carries stock item data for the admin pages. Input holds the list filter and the create and
 * update forms, and Output holds the list row, the detail view and per-status counts. Create and
 * Update share the same fields, except that Update adds Id to pick the row to change. Status is
 * kept as a short code and turned into text only by read-only properties.
 */
using static ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Helpers;
using System;
using System.Collections.Generic;

namespace ZendeVio.Admin.Models
{
    public class Stock
    {
        public class Input
        {
            /// <summary>
            /// List filter with paging. Status and SeatWidthAttrs start as empty lists, so an unset
            /// filter arrives as an empty list rather than null.
            /// </summary>
            public class GetStockList
            {
                public int ProductId { get; set; }
                public string? Keyword { get;set; }
                public List<long> SeatWidthAttrs { get; set; } = new List<long>();
                public List<int> Status { get; set; } = new List<int>();
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }

            public class Create
            {
                public long ProductId { get; set; }
                public string? PropertyNo { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string? CoverImage { get; set; }
                public string? AblNo { get; set; }
                public Int16 Status { get; set; }
                public string? Remark { get; set; }
            }

            public class Update
            {
                public long Id { get; set; }
                public long ProductId { get; set; }
                public string? PropertyNo { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string? CoverImage { get; set; }
                public string? AblNo { get; set; }
                public Int16 Status { get; set; }
                public string? Remark { get; set; }
            }
        }

        public class Output
        {
            /// <summary>
            /// A list row that adds repair count and cost, a scan URL, and barcode and QR code
            /// bytes to the stock fields. BarCode and QrCode have no default and stay null until
            /// filled.
            /// </summary>
            public class ListItem
            {
                public long Id { get; set; }
                public long ProductId { get; set; }
                public string? PropertyNo { get; set; }
                public string? ProductCode { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string? SeatWidthAttrName { get; set; }
                public string? AblNo { get; set; }
                public Int16 Status { get; set; }
                public int RepairingCount { get; set; }
                public int RepairingCost { get; set; }
                public string? scanUrl { get; set; }
                public byte[] BarCode { get; set; }
                public byte[] QrCode { get;set; }
                public string? Remark { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long ProductId { get; set; }
                public string? PropertyNo { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string? CoverImage { get; set; }
                public string? AblNo { get; set; }
                public Int16 Status { get; set; }
                /// <summary>
                /// Status text here comes from EnumHelper, whereas StockStatusListItem uses the
                /// plain enum name, so the two can show different text for the same code.
                /// </summary>
                public string StatusString => EnumHelper<Core.Enums.Stock.Status>.GetDisplayValue((Core.Enums.Stock.Status)Status);
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
                public string? Remark { get; set; }
            }

            public class StockStatusListItem
            {
                public short Status { get; set;}
                
                /// <summary>
                /// Parsing the short's text accepts any number. A code missing from the enum still
                /// converts, and StatusString then shows the digits, for example 42, instead of a
                /// name.
                /// </summary>
                public Core.Enums.Stock.Status enStatus => (Core.Enums.Stock.Status)Enum.Parse(typeof(Core.Enums.Stock.Status), Status.ToString());
                public string StatusString => enStatus.ToString();
                public int Cnt { get; set; }
            }
        }
    }
}
