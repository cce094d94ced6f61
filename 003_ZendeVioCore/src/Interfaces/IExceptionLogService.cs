/*
 * Async creation of an exception log record; creatorId defaults to -1 when omitted.
 */
using System.Threading.Tasks;
using static ZendeVio.Core.Models.ExceptionLog.Input;


namespace ZendeVio.Core.Interfaces
{
    public interface IExceptionLogService
    {
        Task Create(Create postBody, long creatorId = -1);
    }
}
