/*
 * One delivery record tied to an order by OrderId, with an integer type code, receiver contact
 * details and an address. FreightAreaId is nullable, so a record can lack a freight area.
 */
using ZendeVio.Core.Helpers;

namespace ZendeVio.Core.Models
{
    public class Oem
    {
        public class DeliveryObj
        {
            public long Id { get; set; }
            public long OrderId { get; set; }
            public int EN_Type { get; set; }
            public string Receiver { get; set; }
            public string Mobile { get; set; }
            public string Phone { get; set; }
            public string ZipCode { get; set; }
            public string County { get; set; }
            public string City { get; set; }
            public string Address { get; set; }
            public long? FreightAreaId { get; set; }
            public string Memo { get; set; }
        }
    }
}
