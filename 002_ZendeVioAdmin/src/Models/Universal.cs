/*
 * Holds output shapes shared across admin pages: a menu tree, a member summary, shortcut groups
 * with counts, per-menu quantities and per-stock-type maintenance counts. GetMenus nests through
 * Children to form the tree, and TreeLevel, IsOpen and IsCurrentPage are held on each node.
 */
using static ZendeVio.Core.Enums.OrderMain;
using static ZendeVio.Core.Enums.Product;
using static ZendeVio.Core.Enums.Stock;

namespace ZendeVio.Admin.Models
{
    public class Universal
    {
        public class Output
        {
            /// <summary>
            /// A menu node refers to its own type through Children, so any depth of nesting can be
            /// held. Children has no default and is null for a node unless a list is assigned.
            /// </summary>
            public class GetMenus
            {
                public long Id { get; set; }
                public string Type { get; set; }
                public string Name { get; set; }
                public long ParentFolder { get; set; }
                public string Link { get; set; }
                public int AuthId { get; set; }
                public string Target { get; set; }
                public int Sort { get; set; }
                public bool IsOpen { get; set; }
                public bool IsCurrentPage { get; set; }
                public int TreeLevel { get; set; }
                public List<GetMenus> Children { get; set; }
            }

            public class Member
            {
                public long Id { get; set; }
                public string Name { get; set; }
                public long MarketId { get; set; }
                public string MarketName { get; set; }
                public bool IsAdminAccount { get; set; }
            }

            public class Shortcut
            {
                public string text { get; set; }
                public string link { get; set; }
                public string target { get; set; }
                /// <summary>
                /// ltChild holds the SubShortcut entries under this shortcut and is null until
                /// assigned.
                /// </summary>
                public List<SubShortcut> ltChild { get; set; }
            }

            public class SubShortcut
            {
                public string name { get; set; }
                public string text { get; set; }
                public string link { get; set; }
                public string target { get; set; }
                public string cntTitle { get; set; }
                public int cnt { get; set; }
                public int payRecheckOrders { get; set; }
            }

            public class MenuQtyItem
            {
                public string Name {get;set;}
                public int Count {get;set;}
            }

            public class StockMaintain
            {
                /// <summary>
                /// StockTypeString is the enum member name of StockType, or its number if the value
                /// is not a defined member.
                /// </summary>
                public Core.Enums.Stock.Type StockType { get; set; }
                public string StockTypeString => StockType.ToString();
                /// <summary>
                /// One count per maintenance state for this stock type. The counts are independent
                /// fields, and none is derived from the others.
                /// </summary>
                public int RecycleCnt { get; set; }
                public int PendingCnt { get; set; }
                public int CleaningCnt { get; set; }
                public int PendingCleaningCnt { get; set; }
                public int RepairingCnt { get; set; }
                public int PendingRepairingCnt { get; set; }
                public int PendingJunkCnt { get; set; }
            }
        }
    }
}
