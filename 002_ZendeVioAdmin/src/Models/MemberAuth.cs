/*
 * Carries one change to a single member's permission: the member, the authority and whether it is
 * now granted.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class MemberAuth
    {
        public MemberAuth()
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
                public int AuthId { get; set; }              
                /// <summary>
                /// True grants this authority to the member directly, false removes it; each
                /// request changes one pair.
                /// </summary>
                public bool IsChecked { get; set; }
            }

           
        }

     
    }
}
