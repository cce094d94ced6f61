/*
 * User codes: 0 locked or 1 normal, and the same three source values as OrderMain.Source.
 */
namespace ZendeVio.Core.Enums;

public class User
{
    public enum Status
    {
        鎖定 = 0,
        正常 = 1,
    }

    public enum Type
    {
        直客 = 100,
        通路 = 200,
        通路轉介 = 300
    }
}
