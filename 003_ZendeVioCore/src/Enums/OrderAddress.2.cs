/*
 * Tags an order address as shipping (100), recovery (200) or invoice (300).
 */
namespace ZendeVio.Core.Enums;

public class OrderAddress
{
    public enum Type
    {
        出貨 = 100,
        回收 = 200,
        發票 = 300
    }
}
