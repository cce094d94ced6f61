/*
 * Groups rental order lists into renting, ending soon and moved to return.
 */
namespace ZendeVio.Core.Enums;
public class Order
{
    public enum ListType
    {
        租用中 = 100,
        即將結束租用 = 200,
        轉退租 = 300,
    }
}
