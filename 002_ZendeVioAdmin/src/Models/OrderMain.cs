/*
 * Defines the request and response shapes for orders on the admin side. Input holds the filter and
 * paging bodies for order lists and detail lists, plus the bodies for editing an order and
 * recalculating its charges. Output and Inquiry hold the rows sent back. The classes only carry
 * data, share no state and need no call order. Each enum field on a row type has a matching
 * get-only text property marked NotMapped, which gives the enum as display text and is left out of
 * Entity Framework column mapping. ShippingMethod, Status and the other bare enum names come in
 * through the static import of Core.Enums.OrderMain.
 */
using static ZendeVio.Core.Enums.OrderMain;
using ZendeVio.Core.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// The outer class is only a container: a nested class such as OrderMain.Input.GetList can be
    /// created on its own, with no OrderMain instance.
    /// </summary>
    public class OrderMain
    {
        public OrderMain() { }
        public class Input
        {
            public Input() { }
            /// <summary>
            /// Filter and paging body for the order list. The five int lists start empty rather
            /// than null, so a filter that is not filled in still enumerates as zero items. Sources
            /// has no initializer and stays null when not supplied.
            /// </summary>
            public class GetList
            {
                /// <summary>
                /// Both creation-date bounds are nullable, so either end of the range can be left
                /// open.
                /// </summary>
                public DateTime? CreateDateS { get; set; }
                public DateTime? CreateDateE { get; set; }
                public List<int> Types { get; set; } = new List<int>();
                public List<int> RentedFors { get; set; } = new List<int>();
                public List<int> Statuss { get; set; } = new List<int>();
                public List<int> Payments { get; set; } = new List<int>();
                public List<int> Paymethods { get; set; } = new List<int>();
                /// <summary>
                /// These ids are plain longs, so one that is not supplied arrives as 0.
                /// </summary>
                public long MarketId { get; set; }
                public long StoreId { get; set; }
                public string? Keyword { get; set; }
                public string? PropertyNo { get; set; }
                public List<int>? Sources { get; set; }
                /// <summary>
                /// Both paging fields default to 0, and the shown code sets no minimum for them.
                /// </summary>
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }
            /// <summary>
            /// Filter body for the detail list. As in GetList, the Statuss, Types and RentedFors
            /// lists start empty while Sources may be null. Rental start and rental end each get
            /// their own nullable pair of bounds.
            /// </summary>
            public class GetDetailList
            {
                public long ProductId { get; set; }
                public string? ProdName { get; set; }
                public string? PropertyNo { get; set; }
                public DateTime? RentalStartDateS { get; set; }
                public DateTime? RentalStartDateE { get; set; }
                public DateTime? RentalEndDateS { get; set; }
                public DateTime? RentalEndDateE { get; set; }
                public List<int> Statuss { get; set; } = new List<int>();
                public List<int> Types { get; set; } = new List<int>();
                public List<int> RentedFors { get; set; } = new List<int>();
                public long MarketId { get; set; }
                public long StoreId { get; set; }
                public string? Keyword { get; set; }
                public List<int>? Sources { get; set; }
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }
            /// <summary>
            /// Edit body for one order, picked by Id. The three enum fields are not nullable, so
            /// each holds the enum's 0 value until it is set.
            /// </summary>
            public class Update
            {
                public long Id { get; set; }
                public string? TenantName { get; set; }
                public string? Email { get; set; }
                public string? TenantPhone { get; set; }
                public string? TenantMobile { get; set; }
                public string? TenantZipCode { get; set; }
                public string? TenantCounty { get; set; }
                public string? TenantCity { get; set; }
                public string? TenantAddress { get; set; }
                public string? TenantRelation { get; set; }
                public ShippingMethod EN_ShippingMethod { get; set; }
                public PayMethod EN_PayMethod { get; set; }
                public PaymentStatus EN_PaymentStatus { get; set; }
                /// <summary>
                /// Delivery and Invoice reuse the nested types of Core.Models.Order, and either may
                /// be null.
                /// </summary>
                public Order.DeliveryObj? Delivery { get; set; }
                public Order.InvoiceObj? Invoice { get; set; }
                public string? Memo { get; set; }
            }
            public class CalculateOrder
            {
                public long Id { get; set; }
                public ShippingMethod EN_ShippingMethod { get; set; }
                /// <summary>
                /// Written as Core.Models.OrderMain.DetailCharge because inside this class the bare
                /// name OrderMain resolves to this admin OrderMain, not to the core model.
                /// </summary>
                public Core.Models.OrderMain.DetailCharge? Details { get; set; }
                public Order.DeliveryObj? Delivery { get; set; }
            }
        }


        public class Output
        {
            public Output() { }
            public class ListItem
            {
                public long Id { get; set; }
                public long OwnerStoreId { get; set; }
                public string? OwnerStoreName { get; set; }
                public string? OrderNum { get; set; }
                /// <summary>
                /// Qualified in full because System.Type is also in scope here, as DateTime and
                /// Enum are used without a prefix.
                /// </summary>
                public Core.Enums.OrderMain.Type EN_Type { get; set; }
                [NotMapped]
                public string TypeString
                {
                    get
                    {
                        // Parses EN_Type's text back into the enum and turns it into text again.
                        // The result is the same as EN_Type.ToString(): the member name, or digits
                        // for a value with no named member, so 7 gives "7".
                        return ((Core.Enums.OrderMain.Type)Enum.Parse(typeof(Core.Enums.OrderMain.Type), EN_Type.ToString())).ToString();
                    }
                }
                public string? TenantName { get; set; }
                public string? TenantMobile { get; set; }
                public ShippingMethod EN_ShippingMethod { get; set; }
                [NotMapped]
                public string ShippingMethodString
                {
                    get
                    {
                        // The same round trip as TypeString, so the result always equals
                        // EN_ShippingMethod.ToString().
                        return ((ShippingMethod)Enum.Parse(typeof(ShippingMethod), EN_ShippingMethod.ToString())).ToString();
                    }
                }
                public Status EN_Status { get; set; }
                [NotMapped]
                public string StatusString
                {
                    get
                    {
                        return ((Status)Enum.Parse(typeof(Status), EN_Status.ToString())).ToString();
                    }
                }
                public RentedFor EN_RentedFor { get; set; }
                [NotMapped]
                public string RentedForString
                {
                    get
                    {
                        return ((RentedFor)Enum.Parse(typeof(RentedFor), EN_RentedFor.ToString())).ToString();
                    }
                }
                public PayMethod EN_PayMethod { get; set; }
                [NotMapped]
                public string PayMethodString
                {
                    get
                    {
                        return ((PayMethod)Enum.Parse(typeof(PayMethod), EN_PayMethod.ToString())).ToString();
                    }
                }
                public PaymentStatus EN_PaymentStatus { get; set; }
                [NotMapped]
                public string PaymentStatusString
                {
                    get
                    {
                        return ((PaymentStatus)Enum.Parse(typeof(PaymentStatus), EN_PaymentStatus.ToString())).ToString();
                    }
                }
                public Source EN_Source { get; set; }
                [NotMapped]
                public string SourceString
                {
                    get
                    {
                        return ((Source)Enum.Parse(typeof(Source), EN_Source.ToString())).ToString();
                    }
                }
                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// Details, Receipts and Contracts are nullable lists with no initializer, so they
                /// read as null, not as an empty list, until they are set.
                /// </summary>
                public List<DetailItem>? Details { get; set; }
                public List<string>? Receipts { get; set; }
                public List<string>? Contracts { get; set; }
            }
            /// <summary>
            /// Summary of one line inside a list row: a cover image string and its quantity.
            /// </summary>
            public class DetailItem
            {
                public string? CoverImage { get; set; }
                public int Qty { get; set; }
            }
        }
        /// <summary>
        /// A leaner set of shapes. Query keeps only the date, source, id, keyword and paging
        /// filters. Its ListItem drops type, status and payment fields and gives display text for
        /// shipping method and source only.
        /// </summary>
        public class Inquiry
        {
            public Inquiry() { }
            public class Query
            {
                public DateTime? CreateDateS { get; set; }
                public DateTime? CreateDateE { get; set; }
                /// <summary>
                /// Sources is nullable with no default, as in the Input filters, while this query
                /// has none of their always-initialized int lists.
                /// </summary>
                public List<int>? Sources { get; set; }
                public long MarketId { get; set; }
                public long StoreId { get; set; }
                public string? Keyword { get; set; }
                public int CurrentPage { get; set; }
                public int PageSize { get; set; }
            }
            public class ListItem
            {
                public long Id { get; set; }
                public string? OrderNum { get; set; }
                public string? TenantName { get; set; }
                public string? TenantMobile { get; set; }
                public ShippingMethod EN_ShippingMethod { get; set; }
                [NotMapped]
                public string ShippingMethodString
                {
                    get
                    {
                        return ((ShippingMethod)Enum.Parse(typeof(ShippingMethod), EN_ShippingMethod.ToString())).ToString();
                    }
                }
                public long OwnerStoreId { get; set; }
                public string? OwnerStoreName { get; set; }
                public Source EN_Source { get; set; }
                [NotMapped]
                public string SourceString
                {
                    get
                    {
                        return ((Source)Enum.Parse(typeof(Source), EN_Source.ToString())).ToString();
                    }
                }
                public DateTime CreateDatetime { get; set; }
                public List<DetailItem>? Details { get; set; }
            }
            /// <summary>
            /// A separate type from Output.DetailItem: it holds only the cover image and no
            /// quantity.
            /// </summary>
            public class DetailItem
            {
                public string? CoverImage { get; set; }
            }
        }
    }
}
