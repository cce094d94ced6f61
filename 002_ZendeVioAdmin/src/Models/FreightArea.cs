/*
 * Describes freight areas: a named, coded group of postal codes with a status. Create and Update
 * both carry the full ZipCodes list, so an area's codes are sent together with the area, and
 * Update picks the row by Id. ListItem returns the codes with each area, and Item adds creation
 * and modification audit details for a detail view.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class FreightArea
    {
        public FreightArea()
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
                public string ModelNo { get; set; }
                public short Status { get; set; }

                /// <summary>
                /// Uses the PostCode type from the core models namespace; the whole list goes with
                /// the area in one request.
                /// </summary>
                public List<PostCode> ZipCodes { get; set; }
            }

            public class Update
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public string ModelNo { get; set; }
                public short Status { get; set; }

                public List<PostCode> ZipCodes { get; set; }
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
            /// Unlike the list shapes in other models, each row here already includes its postal
            /// codes.
            /// </summary>
            public class ListItem
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public string ModelNo { get; set; }
                public short Status { get; set; }

                public List<PostCode> ZipCodes { get; set; }
            }

            /// <summary>
            /// Same data as ListItem plus audit fields; ModifyDatetime stays null until the first
            /// edit.
            /// </summary>
            public class Item
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public string ModelNo { get; set; }
                public short Status { get; set; }

                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }

                public List<PostCode> ZipCodes { get; set; }
            }



        }

    }
}
