/*
 * Groups an order's delivery and invoice details as two nested data classes under Order, which
 * holds nothing itself. Other models reuse DeliveryObj. Its FloorText and the invoice's type
 * strings are computed on each read from the stored numeric codes.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using System;

namespace ZendeVio.Core.Models
{
    public class Order
    {
        public class DeliveryObj
        {
            public long Id { get; set; }
            public long OrderId { get; set; }
            public int EN_Type { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string Phone { get; set; }
            public long MarketId { get; set; }
            public long StoreId { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public long? FreightAreaId { get; set; }
            /// <summary>
            /// Elevator code and floor start at -1 until set. Both are passed unchanged to
            /// OrderHelper.FloorText on every read of FloorText.
            /// </summary>
            public int EN_Elevator { get; set; } = -1;
            public int Floor { get; set; } = -1;
            public string FloorText
            {
                get { return OrderHelper.FloorText(this.EN_Elevator, this.Floor); }
            }
            public string Memo { get; set; }
        }
        public class InvoiceObj
        {
            public int EN_InvoiceType { get; set; }
            /// <summary>
            /// Enum.Parse accepts the code's decimal string, so a defined code yields its member
            /// name and an undefined one yields its digits instead of failing.
            /// </summary>
            public string InvoiceTypeString { get { return ((Enums.OrderMain.InvoiceType)Enum.Parse(typeof(Enums.OrderMain.InvoiceType), this.EN_InvoiceType.ToString())).ToString(); } }
            public string InvoiceTaxNo { get; set; }
            public string InvoiceTitle { get; set; }
            public int EN_BillType { get; set; }
            /// <summary>
            /// Same parse-and-name conversion as InvoiceTypeString, applied to the BillType enum.
            /// </summary>
            public string BillTypeString { get { return ((Enums.OrderMain.BillType)Enum.Parse(typeof(Enums.OrderMain.BillType), this.EN_BillType.ToString())).ToString(); } }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public string MobileBarcode { get; set; }
        }
    }
}
