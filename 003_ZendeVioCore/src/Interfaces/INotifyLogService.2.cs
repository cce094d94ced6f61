/*
 * Writes one notify log entry, and creatorId defaults to -1 when omitted.
 */
using System.Threading.Tasks;
using ZendeVio.Core.Models.NotifyLog;
namespace ZendeVio.Core.Interfaces
{
    public interface INotifyLogService
    {
        Task Create(Create postBody, long creatorId = -1);
    }
}
