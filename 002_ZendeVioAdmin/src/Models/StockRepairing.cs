/*
 * Describes repair records for a single stock item. Create and Update carry the form fields, with
 * Update adding Id. Output offers a list row and a detail view that adds creator and modifier
 * names and timestamps. The status is stored in EN_Status as a short code, and only the list row
 * turns it into an enum and text.
 */
using static ZendeVio.Core.Enums.Product;

namespace ZendeVio.Admin.Models
{
    public class StockRepairing
    {
        public class Input
        {
            public class Create
            {
                public long StockId { get; set; }
                public DateTime RepaireDate { get; set; }
                public string? Items { get; set; }
                public string? Staff { get; set; }
                public Int16 EN_Status { get; set; }
                public int Cost { get; set; }
                public string? Memo { get; set; }
            }

            public class Update
            {
                public long Id { get; set; }
                public long StockId { get; set; }
                public DateTime RepaireDate { get; set; }
                public string? Items { get; set; }
                public string? Staff { get; set; }
                public Int16 EN_Status { get; set; }
                public int Cost { get; set; }
                public string? Memo { get; set; }
            }
        }

        public class Output
        {
            /// <summary>
            /// Status is derived from EN_Status on each read and never stored, so setting EN_Status
            /// is enough to change both Status and StatusString.
            /// </summary>
            public class ListItem
            {
                public long Id { get; set; }
                public long StockId { get; set; }
                public DateTime RepaireDate { get; set; }
                public string? Items { get; set; }
                public string? Staff { get; set; }
                public Int16 EN_Status { get; set; }
                /// <summary>
                /// Enum.Parse on the code's text keeps undefined codes. A value such as 7 with no
                /// matching member yields the enum value 7, and StatusString then returns the text
                /// 7.
                /// </summary>
                public Core.Enums.Stock.RepairingStatus Status => (Core.Enums.Stock.RepairingStatus)Enum.Parse(typeof(Core.Enums.Stock.RepairingStatus), EN_Status.ToString());
                public string? StatusString => Status.ToString();
                public int Cost { get; set; }
                public string? Memo { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public long StockId { get; set; }
                public DateTime RepaireDate { get; set; }
                public string? Items { get; set; }
                public string? Staff { get; set; }
                public Int16 EN_Status { get; set; }
                public int Cost { get; set; }
                public string? Memo { get; set; }
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
            }
        }
    }
}
