using ZendeVio.Core.Helpers;

namespace ZendeVio.Web.Models
{
    public partial class Cart
    {
        public partial class Input
        {
            /// <summary>
            /// Request to put one product into the cart, with its rental period and dates, the
            /// chosen seat width, and the supplies and add-ons picked with it. The supply and
            /// add-on lists use RelationItem. EditCartId is nullable, so a request without it can
            /// be told apart from one that names a cart line.
            /// </summary>
            public class Add
            {
                /// <summary>
                /// Get/Set ProductId
                /// </summary>
                public long ProductId { get; set; }
                /// <summary>
                /// Get/Set EN_PeriodType
                /// </summary>
                public int EN_PeriodType { get; set; }
                /// <summary>
                /// Get/Set BuyQty
                /// </summary>
                public int BuyQty { get; set; }
                /// <summary>
                /// Get/Set StartDate
                /// </summary>
                public DateTime StartDate { get; set; }
                /// <summary>
                /// Get/Set EndDate
                /// </summary>
                public DateTime EndDate { get; set; }
                /// <summary>
                /// Get/Set SeatWidthAttrId
                /// </summary>
                public long? SeatWidthAttrId { get; set; }
                /// <summary>
                /// Get/Set ltSupplies
                /// </summary>
                public List<RelationItem> ltSupplies { get; set; }
                /// <summary>
                /// Get/Set ltAdditions
                /// </summary>
                public List<RelationItem> ltAdditions { get; set; }
                /// <summary>
                /// Get/Set IsAddedAirMattress
                /// </summary>
                public bool IsAddedAirMattress { get; set; }
                /// <summary>
                /// Get/Set EditCartId
                /// </summary>
                public long? EditCartId { get; set; }
            }
        }
    }
}
