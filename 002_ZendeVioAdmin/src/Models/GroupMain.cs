/*
 * Shapes admin user groups. Create sends only a name and Update adds the Id of the group to
 * rename. ListItem adds counts of attached authorities and members with timestamps, and Item
 * returns the name with audit details.
 */
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class GroupMain
    {
        public GroupMain()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Create
            {
                public string Name { get; set; } 


              
            }

            public class Update
            {

                /// <summary>
                /// Id is long here, while GroupAuth and MemberGroup take GroupId as int, so ids
                /// beyond the int range will not fit those requests.
                /// </summary>
                public long Id { get; set; }
                public string Name { get; set; } 



            }


            #region ctor

            #endregion
        }

        public class Output
        {
            public Output()
            {

            }
            public class ListItem
            {

                public long Id { get; set; }
                public string Name { get; set; }
                /// <summary>
                /// Counts are already summed per row, so the list does not carry the authority or
                /// member records themselves.
                /// </summary>
                public int AuthCount { get; set; }
                public int MemberCount { get; set; }
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }

            }

          

            /// <summary>
            /// Has no counts; only the list shape reports AuthCount and MemberCount.
            /// </summary>
            public class Item
            {

                public long Id { get; set; }
                public string Name { get; set; } 


                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }

            }



        }

    }
}
