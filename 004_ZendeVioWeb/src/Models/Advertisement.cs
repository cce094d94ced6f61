/*
 * Defines the output shape of one advertisement list item: its position and sort order, title and
 * content, separate PC and mobile image sources with alt text, a link, and an optional start and
 * end time.
 */
using ZendeVio.Core.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace ZendeVio.Web.Models
{
    public class Advertisement
    {
        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public int PositionId { get; set; }
                public int Sort { get; set; }
                public string Title { get; set; }
                public string Content { get; set; }
                public string PcImgSrc { get; set; }
                public string MobileImgSrc { get; set; }
                public string ImgAlt { get; set; }
                public string Link { get; set; }
                public DateTime? StartDatetime { get; set; }
                public DateTime? EndDatetime { get; set; }
            }
        }
    }
}
