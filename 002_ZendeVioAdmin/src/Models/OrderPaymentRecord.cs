/*
 * Holds the bodies for recording payments against an order. Create and Update carry the same
 * amount, date, invoice, image and memo fields, with Update adding the record Id. Output.Item
 * returns those fields along with creation and modification audit data.
 */
namespace ZendeVio.Admin.Models
{
    public class OrderPaymentRecord
    {
        public OrderPaymentRecord() { }

        public class Input
        {
            public Input() { }
            public class Create
            {
                public long OrderId { get; set; }
                /// <summary>
                /// Both amounts are int, so only whole units fit, unlike the decimal Fee on
                /// OrderOther.
                /// </summary>
                public int PaymentAmount { get; set; }
                /// <summary>
                /// PaymentDate is a non-nullable DateTime, so an instance that never sets it holds
                /// DateTime.MinValue, while InvoiceDate may be null.
                /// </summary>
                public DateTime PaymentDate { get; set; }
                public int InvoiceAmount { get; set; }
                public DateTime? InvoiceDate { get; set; }
                public string? InvoiceNum { get; set; }
                public string? ImgSrc { get; set; }
                public string? Memo { get; set; }
            }
            public class Update
            {
                public long Id { get; set; }
                public long OrderId { get; set; }
                public int PaymentAmount { get; set; }
                public DateTime PaymentDate { get; set; }
                public int InvoiceAmount { get; set; }
                public DateTime? InvoiceDate { get; set; }
                public string? InvoiceNum { get; set; }
                public string? ImgSrc { get; set; }
                public string? Memo { get; set; }
            }
        }
        public class Output
        {
            public Output() { }
            /// <summary>
            /// The audit fields appear only on this response type and are never part of an input
            /// body.
            /// </summary>
            public class Item
            {
                public long Id { get; set; }
                public long OrderId { get; set; }
                public int PaymentAmount { get; set; }
                public DateTime PaymentDate { get; set; }
                public int InvoiceAmount { get; set; }
                public DateTime? InvoiceDate { get; set; }
                public string? InvoiceNum { get; set; }
                public string? ImgSrc { get; set; }
                public string? Memo { get; set; }
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
            }
        }
    }
}
