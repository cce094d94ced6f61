/*
 * Four plain data shapes describe one kind of record, each holding the same payment, invoice and
 * recipient fields at a different stage. Create has no identifier, Update adds Id, ListItem is a
 * reduced subset, and Item adds audit fields. The classes have no logic, so values pass through
 * unchecked.
 */
using System;

namespace ZendeVio.Admin.Models
{
    public class RentToSale
    {
        /// <summary>
        /// Apart from Id, this shape matches Update field for field, so the record's identifier is
        /// never supplied through Create.
        /// </summary>
        public class Create
        {
            public long ProductId { get; set; }
            public long StockId { get; set; }
            public int EN_PayMethod { get; set; }
            public int EN_PaymentStatus { get; set; }
            /// <summary>
            /// Nullable, so a record can carry no payment time; a plain DateTime would instead
            /// default to 0001-01-01.
            /// </summary>
            public DateTime? PaymentDatetime { get; set; }
            /// <summary>
            /// Held as an int, so only whole amounts fit: a value such as 12.5 cannot be stored
            /// here.
            /// </summary>
            public int Amount { get; set; }
            public int EN_InvoiceType { get; set; }
            public string InvoiceTaxNo { get; set; }
            public string InvoiceTitle { get; set; }
            public int EN_BillType { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public string MobileBarcode { get; set; }
            public string Memo { get; set; }
        }

        /// <summary>
        /// This repeats every Create field in the same order plus Id, so a field added to Create
        /// must also be added here and to Item to carry through.
        /// </summary>
        public class Update
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public long StockId { get; set; }
            public int EN_PayMethod { get; set; }
            public int EN_PaymentStatus { get; set; }
            public DateTime? PaymentDatetime { get; set; }
            public int Amount { get; set; }
            public int EN_InvoiceType { get; set; }
            public string InvoiceTaxNo { get; set; }
            public string InvoiceTitle { get; set; }
            public int EN_BillType { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public string MobileBarcode { get; set; }
            public string Memo { get; set; }
        }

        /// <summary>
        /// The field list stops after Mobile, leaving out the address parts, MobileBarcode and
        /// Memo, so list rows carry no delivery address.
        /// </summary>
        public class ListItem
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public long StockId { get; set; }
            public int EN_PayMethod { get; set; }
            public int EN_PaymentStatus { get; set; }
            public DateTime? PaymentDatetime { get; set; }
            public int Amount { get; set; }
            public int EN_InvoiceType { get; set; }
            public string InvoiceTaxNo { get; set; }
            public string InvoiceTitle { get; set; }
            public int EN_BillType { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
        }

        public class Item
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public long StockId { get; set; }
            public int EN_PayMethod { get; set; }
            public int EN_PaymentStatus { get; set; }
            public DateTime? PaymentDatetime { get; set; }
            public int Amount { get; set; }
            public int EN_InvoiceType { get; set; }
            public string InvoiceTaxNo { get; set; }
            public string InvoiceTitle { get; set; }
            public int EN_BillType { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public string MobileBarcode { get; set; }
            public string Memo { get; set; }
            /// <summary>
            /// CreateDatetime is non-nullable and becomes DateTime.MinValue if never set, while
            /// ModifyDatetime stays null for a record never modified.
            /// </summary>
            public DateTime CreateDatetime { get; set; }
            public DateTime? ModifyDatetime { get; set; }
            public string CreatorName { get; set; }
            public string ModifierName { get; set; }
        }
    }
}
