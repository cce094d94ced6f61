/*
 * Defines the request and row shapes for two stock reports and for a maintenance log row.
 * RepairHistory and RentToSale each pair a Query with a ResultItem. The Query carries filters plus
 * CurrentPage and PageSize for paging. The ResultItem flattens stock, product and category columns
 * into one row. RentToSale.ResultItem adds the buy-order payment, invoice and delivery columns.
 * Enum-backed codes are kept as stored integers and turned into text only when the String
 * properties are read.
 */
using static ZendeVio.Core.Enums.OrderMain;
using static ZendeVio.Core.Enums.Stock;
using Status = ZendeVio.Core.Enums.Stock.Status;
using ZendeVio.Core.Helpers;

namespace ZendeVio.Admin.Models
{
    public class ReportService
    {
        public class RepairHistory
        {
            /// <summary>
            /// Filters for the repair history report. Unlike RentToSale.Query, it carries a
            /// MarketId. Status is nullable here, so a caller may send null as well as an empty
            /// list.
            /// </summary>
            public class Query
            {
                public long MarketId { get; set; }
                public long StockId { get; set; }
                public List<long> SeatWidthAttrs { get; set; } = new List<long>();
                public long? ParentCateId { get; set; }
                public long? CategoryId { get; set; }
                public string? Keyword { get; set; }
                public string? PropertyNo { get; set; }
                public List<int>? Status { get; set; }

                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }

            public class ResultItem
            {
                public long StockId { get; set; }
                public long ProductId { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string SeatWidthAttrName { get; set; }
                public string CoverImage { get; set; }
                public string PropertyNo { get; set; }
                public short Status { get; set; }
                /// <summary>
                /// The text comes from EnumHelper applied to the short cast to the stock Status
                /// enum, while the raw number stays in Status.
                /// </summary>
                public string StatusString => EnumHelper<Status>.GetDisplayValue((Status)Status);
                public DateTime CreateDatetime { get; set; }
                public int RepairingCount { get; set; }
                public int RepairingCost { get; set; }
                /// <summary>
                /// Inside RepairHistory, this type name binds to the nested
                /// RepairHistory.RentToSale with its four payment fields, not to the outer
                /// ReportService.RentToSale report class.
                /// </summary>
                public RentToSale RentToSale { get; set; }

                public long MarketId { get; set; }
                public string ProductCode { get; set; }
                public string ProductName { get; set; }
                public long? ParentCategoryId { get; set; }
                public string? ParentCategoryName { get; set; }
                public long CategoryId { get; set; }
                public string CategoryName { get; set; }
                public int ProductSort { get; set; }
            }

            public class RentToSale
            {
                public int EN_PaymentStatus { get; set; }
                /// <summary>
                /// Enum.Parse on the number's text accepts any integer. A defined value gives the
                /// member name, while an undefined one such as 99 comes back as the text 99 instead
                /// of throwing.
                /// </summary>
                public string PaymentStatusString => ((PaymentStatus)Enum.Parse(typeof(PaymentStatus), EN_PaymentStatus.ToString())).ToString();
                public DateTime? PaymentDatetime { get; set; }
                public int Amount { get; set; }
            }
        }

        public class RentToSale
        {
            /// <summary>
            /// Filters for the rent-to-sale report. Keyword and PropertyNo have no default and stay
            /// null unless the caller sets them, while SeatWidthAttrs starts as an empty list.
            /// </summary>
            public class Query
            {
                public long StockId { get; set; }
                public List<long> SeatWidthAttrs { get; set; } = new List<long>();
                public long? ParentCateId { get; set; }
                public long? CategoryId { get; set; }
                public string Keyword { get; set; }
                public string PropertyNo { get; set; }

                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }

            public class ResultItem
            {
                //庫存
                public long StockId { get; set; }
                public long ProductId { get; set; }
                public long? SeatWidthAttrId { get; set; }
                public string SeatWidthAttrName { get; set; }
                public string CoverImage { get; set; }
                public string PropertyNo { get; set; }
                public short Status { get; set; }
                public string StatusString => EnumHelper<Status>.GetDisplayValue((Status)Status);
                public DateTime CreateDatetime { get; set; }

                //商品
                public long MarketId { get; set; }
                public string ProductCode { get; set; }
                public string ProductName { get; set; }

                //商品分類
                public long? ParentCategoryId { get; set; }
                public string? ParentCategoryName { get; set; }
                public long CategoryId { get; set; }
                public string CategoryName { get; set; }
                public int ProductSort { get; set; }

                //轉購買訂單付款資訊
                public int EN_PayMethod { get; set; }
                /// <summary>
                /// Each String property below parses its EN_ integer the same way, by its text. It
                /// yields the enum member name, or the bare number when the value is not defined in
                /// that enum.
                /// </summary>
                public string PayMethodString => ((PayMethod)Enum.Parse(typeof(PayMethod), EN_PayMethod.ToString())).ToString();
                public int EN_PaymentStatus { get; set;}
                public string PaymentStatusString => ((PaymentStatus)Enum.Parse(typeof(PaymentStatus), EN_PaymentStatus.ToString())).ToString();
                public DateTime? PaymentDatetime { get; set; }
                public int Amount { get; set; }
                public int EN_InvoiceType { get; set;}
                public string InvoiceTypeString => ((InvoiceType)Enum.Parse(typeof(InvoiceType), EN_InvoiceType.ToString())).ToString();
                public string? InvoiceTaxNo {  get; set; }
                public string? InvoiceTitle { get; set; }
                public int EN_BillType { get; set; }
                public string BillTypeString => ((BillType)Enum.Parse(typeof(BillType), EN_BillType.ToString())).ToString();
                public string Receiver { get; set; }
                public string Mobile { get; set; }
                public string ZipCode { get; set; }
                public string County { get; set; }
                public string City { get; set; }
                public string Address { get; set; }
                public string? MobileBarcode { get; set; }
            }
        }

        /// <summary>
        /// One row of the stock maintenance log: which stock item, its short status code, when the
        /// row was created, and the product and property number it belongs to.
        /// </summary>
        public class MaintenanceLogItem
        {
            public long StockId { get; set; }
            public short Status { get; set; }
            public DateTime CreateDatetime { get; set; }
            public long ProductId { get; set; }
            public string PropertyNo { get; set; }
        }

    }
}
