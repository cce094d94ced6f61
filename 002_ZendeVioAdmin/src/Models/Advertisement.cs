/*
 * Carries advertisement data for the admin side: Input holds the create and update shapes, and
 * Output holds the list row and the full detail. Create and Update share every field except
 * Update's Id. ListItem leaves out Content. Item adds Content plus creation and modification times
 * and the creator and modifier names.
 */
using System;

namespace ZendeVio.Admin.Models
{
    public class Advertisement
    {
        public class Input
        {
            public class Create
            {
                /// <summary>
                /// PositionId and Sort are plain ints with no range checks here, so any bounds must
                /// be enforced by the code that consumes this shape.
                /// </summary>
                public int PositionId { get; set; }
                public int Sort { get; set; }
                public string? Title { get; set; }
                public string? Content { get; set; }
                public string? PcImgSrc { get; set; }
                public string? MobileImgSrc { get; set; }
                public string? ImgAlt { get; set; }
                public string? Link { get; set; }
                /// <summary>
                /// Both bounds are nullable, and nothing here requires StartDatetime to come before
                /// EndDatetime.
                /// </summary>
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }
                public short Status { get; set; }
            }

            public class Update
            {
                /// <summary>
                /// Identifies the advertisement being updated; every other property matches Create.
                /// </summary>
                public long Id { get; set; }
                public int PositionId { get; set; }
                public int Sort { get; set; }
                public string? Title { get; set; }
                public string? Content { get; set; }
                public string? PcImgSrc { get; set; }
                public string? MobileImgSrc { get; set; }
                public string? ImgAlt { get; set; }
                public string? Link { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }
                public short Status { get; set; }
            }

        }

        public class Output
        {
            /// <summary>
            /// Has the same fields as Item, minus Content and the audit fields.
            /// </summary>
            public class ListItem
            {
                public long Id { get; set; }
                public int PositionId { get; set; }
                public int Sort { get; set; }
                public string? Title { get; set; }
                public string? PcImgSrc { get; set; }
                public string? MobileImgSrc { get; set; }
                public string? ImgAlt { get; set; }
                public string? Link { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }
                public short Status { get; set; }
            }

            public class Item
            {
                public long Id { get; set; }
                public int PositionId { get; set; }
                public int Sort { get; set; }
                public string? Title { get; set; }
                public string? Content { get; set; }
                public string? PcImgSrc { get; set; }
                public string? MobileImgSrc { get; set; }
                public string? ImgAlt { get; set; }
                public string? Link { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }
                public short Status { get; set; }
                /// <summary>
                /// Unlike the other dates, this one is non-nullable, so it is DateTime.MinValue if
                /// never assigned.
                /// </summary>
                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string? CreatorName { get; set; }
                public string? ModifierName { get; set; }
            }
        }
    }

}
