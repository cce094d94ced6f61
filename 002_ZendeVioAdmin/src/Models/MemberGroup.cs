/*
 * Carries one change to group membership: which member, which group, and whether the member now
 * belongs to it.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class MemberGroup
    {
        public MemberGroup()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Update
            {
                public int MemberId { get; set; }
                public int GroupId { get; set; }              
                /// <summary>
                /// True adds the member to the group and false removes it; one request handles a
                /// single member-group pair.
                /// </summary>
                public bool IsChecked { get; set; }
            }

           
        }

     
    }
}
