/*
 * Groups freight charges under a store: each ListItem names a store with its status, and each
 * FreightObj gives a decimal charge for one type and area pair.
 */
using static ZendeVio.Core.Enums.Product;
using static ZendeVio.Core.Enums.Store;

namespace ZendeVio.Admin.Models
{
    public class StoreFreight
    {
        public class ListItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public short Status { get; set; }
            /// <summary>
            /// Has no default, so it is null until assigned.
            /// </summary>
            public List<FreightObj> Freights { get; set; }
        }

        public class FreightObj
        {
            public long Id { get; set; }
            public long StoreId { get; set; }
            public long TypeId { get; set; }
            public long AreaId { get; set; }
            public decimal Freightage { get; set; }
        }
    }
}
