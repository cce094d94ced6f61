/*
 * Holder class with no members; it defines no freight values.
 */
namespace ZendeVio.Core.Enums
{
    public class Freight
    {
    }
}
