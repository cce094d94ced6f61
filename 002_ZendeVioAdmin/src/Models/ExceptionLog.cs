/*
 * Output row for listing logged exceptions, carrying its id, source, SQL command, error message
 * and creation time.
 */
using System;

namespace ZendeVio.Admin.Models
{
    public class ExceptionLog
    {
        public class Output
        {
            public class ListItem
            {
                public long Id { get; set; }
                public string Source { get; set; }
                public string SqlCommand { get; set; }
                public string ErrMsg { get; set; }
                public DateTime CreateDatetime { get; set; }
            }
        }
    }
}
