/*
 * Defines request and response shapes for news posts. Create and Update carry sort, title, brief,
 * body, image path, an issue date, an optional display window and a status, and Update adds the
 * Id. ListItem leaves out Brief and Content for lists, while Item returns every field plus audit
 * data.
 */
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class News
    {
        public News()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Create
            {


                public int Sort { get; set; }


                public string Title { get; set; }

                public string Brief { get; set; }
                public string Content { get; set; }

                public string ImgSrc { get; set; }

                /// <summary>
                /// IssueDate is required, while the start and end of the display window are
                /// nullable and may be left open.
                /// </summary>
                public DateTime IssueDate { get; set; }
                /// <summary>
                /// A null start or end leaves that side of the window open; either may be sent
                /// alone.
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }

                /// <summary>
                /// Status is a short code here, as in the other admin models.
                /// </summary>
                public short Status { get; set; }
            }

            public class Update
            {



                /// <summary>
                /// Every field is sent again on update, so omitted values reach the handler as
                /// defaults such as null or zero.
                /// </summary>
                public long Id { get; set; }

                public int Sort { get; set; }


                public string Title { get; set; }

                public string Brief { get; set; }
                public string Content { get; set; }

                public string ImgSrc { get; set; }

                public DateTime IssueDate { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }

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
            /// Omits Brief and Content; a list row shows only the date, title, image, window and
            /// status.
            /// </summary>
            public class ListItem
            {

                public long Id { get; set; }

                public int Sort { get; set; }

                public DateTime IssueDate { get; set; }
                public string Title { get; set; }

                public string ImgSrc { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }

                public short Status { get; set; }
            }

            /// <summary>
            /// Full record for a detail view; ModifyDatetime is null until the first edit.
            /// </summary>
            public class Item
            {

                public long Id { get; set; }

                public int Sort { get; set; }

                public string Title { get; set; }

                public string Brief { get; set; }
                public string Content { get; set; }

                public string ImgSrc { get; set; }

                public DateTime IssueDate { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }

                public short Status { get; set; }

                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }

            }



        }

    }
}
