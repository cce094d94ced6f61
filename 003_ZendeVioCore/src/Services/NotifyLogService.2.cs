/*
 * Writes one notification-log row per call, copying the posted method, type, receiver, content and
 * memo, and stamping it with the current local time.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.NotifyLog;
using System.Threading.Tasks;

namespace ZendeVio.Core.Services
{
    public class NotifyLogService : INotifyLogService
    {
        private readonly IRepository<NotifyLog> _notifyLogRepo;
        public NotifyLogService(IRepository<NotifyLog> notifyLogRepo)
        {
            _notifyLogRepo = notifyLogRepo;
        }

        /// <summary>
        /// creatorId defaults to -1 when no creator is given and is passed through to the
        /// repository's add.
        /// </summary>
        public async Task Create(Create postBody, long creatorId = -1)
        {
            var createObj = new NotifyLog()
            {
                EventDate = System.DateTime.Now,
                EN_Method = (int)postBody.enMethod,
                EN_Type = (int)postBody.enType,
                Receiver = postBody.Receiver,
                Content = postBody.Content,
                Memo = postBody.Memo,
            };
            await _notifyLogRepo.AddAsync(createObj, creatorId);
        }
    }
}
