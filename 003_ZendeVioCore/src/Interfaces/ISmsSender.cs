/*
 * SMS sending contract: SmQuery returns a string and SmSend returns an untyped object.
 */
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ISmsSender
    {
        Task<string> SmQuery();

        Task<object> SmSend(string mobile, string message);
    }
}
