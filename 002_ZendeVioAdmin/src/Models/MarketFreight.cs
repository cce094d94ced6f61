/*
 * Lists a named entry with its freight charges, each charge tagged with a market id, a freight
 * type and an area.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class MarketFreight
    {
        public MarketFreight()
        {

        }


        public class ListItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public short Status { get; set; }

            public List<FreightObj> Freights { get; set; }
        }

        public class FreightObj
        {
            public long Id { get; set; }
            /// <summary>
            /// The extra field beside FreightType.Output.FreightObj, tying each charge to one
            /// market.
            /// </summary>
            public long MarketId { get; set; }
            public long TypeId { get; set; }
            public long AreaId { get; set; }
            public decimal Freightage { get; set; }
        }


    }
}
