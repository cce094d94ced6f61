/*
 * Holds the shape of one exception log row as shown in an admin list: an id, a source, the SQL
 * command text, the error message and when it was recorded.
 */
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Admin.Models
{
    public class ExceptionLog
    {
       

        public ExceptionLog()
        {

        }




        public class Output
        {
            public Output()
            {

            }
            /// <summary>
            /// Read-only projection; no input class exists here, so these rows are only ever
            /// listed, not created or edited through these types.
            /// </summary>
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
