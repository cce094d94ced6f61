namespace ZendeVio.Web.Models
{
    public partial class Cart
    {
        public partial class Input
        {
            /// <summary>
            /// One supply or add-on chosen for a main product. BuyQty is the amount asked for this
            /// entry, and CategoryId is the category it was picked under.
            /// </summary>
            public class RelationItem
            {
                /// <summary>
                /// Get/Set ProductId
                /// </summary>
                public long ProductId { get; set; }
                /// <summary>
                /// Get/Set BuyQty
                /// </summary>
                public int BuyQty { get; set; }
                /// <summary>
                /// Get/Set CategoryId
                /// </summary>
                public long CategoryId { get; set; }
            }
        }
    }
}
