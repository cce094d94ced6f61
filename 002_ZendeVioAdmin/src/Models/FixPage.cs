/*
 * Defines the request and response shapes for fixed content pages in the admin area. Create and
 * Update carry the editable fields (sort order, title, body, status), and Update adds the Id that
 * picks the row to change. On output, ListItem drops Content to keep lists light, while Item
 * returns the full page plus audit fields for a detail view.
 */
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class FixPage
    {
        public FixPage()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            /// <summary>
            /// Has no Id, so the key must come from the store when the row is saved.
            /// </summary>
            public class Create
            {

                public int Sort { get; set; }


                public string Title { get; set; }


                public string Content { get; set; }

                public short Status { get; set; }
            }

            /// <summary>
            /// Same editable fields as Create plus Id; every field is sent, so a caller must echo
            /// unchanged values back.
            /// </summary>
            public class Update
            {



                public long Id { get; set; }

                public int Sort { get; set; }


                public string Title { get; set; }


                public string Content { get; set; }


                public short Status { get; set; }

            }





            #region ctor

            #endregion
        }

        public class Output
        {
            public Output()
            {

            }
            /// <summary>
            /// Omits Content, so a list view must load Item to show a page's body.
            /// </summary>
            public class ListItem
            {

                public long Id { get; set; }


                public int Sort { get; set; }

                public string Title { get; set; }


                public short Status { get; set; }

            }

            public class Item
            {

                public long Id { get; set; }


                public int Sort { get; set; }

                public string Title { get; set; }

                public string Content { get; set; }


                public short Status { get; set; }

                public DateTime CreateDatetime { get; set; }
                /// <summary>
                /// Nullable because a page that was never edited has no modify time, while
                /// CreateDatetime is always set.
                /// </summary>
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }

            }



        }

    }
}
