/*
 * Status lookup: Check maps an int or a string to an int, and display names and names come from
 * ints.
 */
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Interfaces
{
    public interface IApiStatus
    {
        int Check(int value);
        int Check(string value);
        string GetDisplayValue(int value);
        string GetName(int value);
    }
}
