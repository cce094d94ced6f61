/*
 * Asks for a notification to a receiver, with an optional order id that stays null when it is not
 * about an order.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class Notify
    {
        public Notify()
        {

        }
        public class Create
        {

            public string Receiver { get; set; }
            public long? OrderId { get; set; }
        }



    }
}
