/*
 * Shapes news for output in two forms: a list row that carries a brief, an image source and an
 * issue date, and a full item that carries the whole content, image source and issue date.
 */
using System;

namespace ZendeVio.Web.Models
{
    public class News
    {
        public News() { }

        public class Output
        {
            public Output() { }
            public class ListItem
            {
                public long Id { get; set; }
                public string Title { get; set; }
                public string ImgSrc { get; set; }
                public DateTime IssueDate { get; set; }
                public string Brief { get; set; }
				public ListItem()
				{
				}
			}

			public class Item
			{
				public long Id { get; set; }
				public string Title { get; set; }
				public string Content { get; set; }
				public string ImgSrc { get; set; }
				public DateTime IssueDate { get; set; }
				public Item()
				{
				}
			}
		}
    }
}
