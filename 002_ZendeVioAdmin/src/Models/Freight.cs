/*
 * Carries freight charges, each tying a freight type to a freight area with an amount. Input
 * offers only Update, so rows change by Id and are not created through these types.
 * Output.ListItem mirrors the same four fields for listing.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class Freight
    {
        public Freight()
        {

        }
        public class Input
        {
            public Input()
            {

            }



            public class Update
            {

                public long Id { get; set; }
                public long TypeId { get; set; }
                public long AreaId { get; set; }
                /// <summary>
                /// Held as decimal so currency amounts keep exact fractional values instead of
                /// binary floating-point rounding.
                /// </summary>
                public decimal Freightage { get; set; }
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
                public long TypeId { get; set; }
                public long AreaId { get; set; }
                public decimal Freightage { get; set; }
            }



        }

    }
}
