/*
 * Carries one change to a group's permission: which group, which authority, and whether it is now
 * granted.
 */
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class GroupAuth
    {
        public GroupAuth()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Update
            {
                public int GroupId { get; set; }
                public int AuthId { get; set; }              
                /// <summary>
                /// True grants the authority to the group, false removes it; one request toggles a
                /// single pair.
                /// </summary>
                public bool IsChecked { get; set; }
            }

           
        }

     
    }
}
