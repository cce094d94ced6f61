/*
 * Records each outgoing notification as a NotifyLog row through the repository.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using NotifyLog = ZendeVio.Core.Entities.NotifyLog;

namespace ZendeVio.Core.Services;

public class NotifyLogService : INotifyLogService
{
    private readonly IRepository<NotifyLog> _notifyLogRepo;

    public NotifyLogService(IRepository<NotifyLog> notifyLogRepo)
    {
        _notifyLogRepo = notifyLogRepo;
    }

    /// <summary>
    /// EventDate is the server's local time at call time. Enum values are stored as ints, and
    /// creatorId defaults to -1 when the caller passes none.
    /// </summary>
    public async Task Create(Models.NotifyLog.Create postBody, long creatorId = -1)
    {
        var createObj = new NotifyLog
        {
            EventDate = DateTime.Now,
            EN_Method = (int)postBody.enMethod,
            EN_Type = (int)postBody.enType,
            Receiver = postBody.Receiver,
            Content = postBody.Content,
            Memo = postBody.Memo,
        };
        await _notifyLogRepo.AddAsync(createObj, creatorId);
    }

    
}
