/*
 * Store status: 0 for disabled and 1 for normal.
 */
namespace ZendeVio.Core.Enums;

public class Store
{
    public enum Status
    {
        停用 = 0,
        正常 = 1,
    }
}
