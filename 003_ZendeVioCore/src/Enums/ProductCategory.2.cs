/*
 * Category visibility as 0 hidden or 1 shown.
 */
namespace ZendeVio.Core.Enums;

public class ProductCategory
{
    public enum Status
    {
        不顯示 = 0,
        顯示 = 1
    }
}
