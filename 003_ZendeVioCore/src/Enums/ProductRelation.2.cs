/*
 * How one product relates to another: gift, consumable, add-on or bundle.
 */
namespace ZendeVio.Core.Enums;

public class ProductRelation
{
    public enum RelationType
    {
        贈品 = 100,
        耗材 = 200,
        加購 = 300,
        組合品 = 400,
    }
}
