/*
 * Holds data for building exported documents, mainly an invoice sheet. InvoiceSheet groups an
 * apply date, one buyer, item rows and the totals. InvoiceBuyer carries the buyer's tax and
 * contact details, turning stored integer codes into InvoiceType and BillType enums and their
 * names. ItemsTitle pairs a column heading with a width.
 */
using static ZendeVio.Core.Enums.Market;
using ZendeVio.Core.Models;
using System.Collections.Generic;

namespace ZendeVio.Admin.Models
{
    public class Export
    {
        #region ctor

        public Export()
        {

        }

        /// <summary>
        /// A column header for an exported table: the text to show and the column width.
        /// </summary>
        public class ItemsTitle
        {
            public string Name { get; set; }
            public int Width { get; set; }
        }

        public  class InvoiceSheet
        {

            /// <summary>
            /// Kept as a string, so the date is formatted before it reaches the sheet.
            /// </summary>
            public string ApplyDate { get; set; }

            public InvoiceBuyer Buyer { get; set; }

            /// <summary>
            /// Rows are the ListItem class below, not the ListItem nested in other models.
            /// </summary>
            public List<ListItem> List { get; set; }

            /// <summary>
            /// These totals are set by the caller; nothing here adds up the rows or the tax.
            /// </summary>
            public decimal Subtotal { get; set; }

            public decimal TotalTax { get; set; }

            public decimal TotalAmt { get; set; }
        }
        public class InvoiceBuyer
        {
            public string Title { get; set; }
            public string TaxNo { get; set; }
            public string DocType { get; set; }
            public string AddressNo { get; set; }
            public string Warehouse { get; set; }
            public string Phone { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }



            public int EN_InvoiceType { get; set; }
            /// <summary>
            /// Enum.Parse reads the code as a string, so 1 becomes "1" and then InvoiceType value
            /// 1; a number with no named member still parses, it does not throw.
            /// </summary>
            public InvoiceType InvoiceType { get => (InvoiceType)Enum.Parse(typeof(InvoiceType), EN_InvoiceType.ToString()); }
            public string InvoiceTypeString { get => InvoiceType.ToString(); }

           

            public int EN_BillType { get; set; }
            /// <summary>
            /// Same parse as InvoiceType but on EN_BillType; recomputed on every read, so changing
            /// the code changes both enum properties at once.
            /// </summary>
            public BillType BillType { get => (BillType)Enum.Parse(typeof(BillType), EN_BillType.ToString()); }
            public string BillTypeString { get => BillType.ToString(); }
        }
        public class ListItem
        {
            
            public string ModelNo { get; set; }
            public string Item { get; set; }
            public int Qty { get; set; }
            public decimal UnitPrice { get; set; }
            /// <summary>
            /// Stored per row rather than derived from Qty and UnitPrice.
            /// </summary>
            public decimal Subtotal { get; set; }
            public string Memo { get; set; }

        }




        #endregion
    }
}
