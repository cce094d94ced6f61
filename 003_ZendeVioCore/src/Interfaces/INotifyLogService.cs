/*
 * Async creation of a notify log record; creatorId defaults to -1.
 */
using System.Threading.Tasks;
using static ZendeVio.Core.Models.NotifyLog;


namespace ZendeVio.Core.Interfaces
{
    public interface INotifyLogService
    {
        Task Create(Create postBody, long creatorId = -1);
    }
}
