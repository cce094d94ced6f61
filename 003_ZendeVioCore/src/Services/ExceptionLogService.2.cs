/*
 * Stores application error records by copying the source, SQL command and error message from the
 * request model into a new ExceptionLog entity and adding it through the repository.
 */
using System;
using System.Threading.Tasks;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.ExceptionLog.Input;

namespace ZendeVio.Core.Services
{
    public class ExceptionLogService : IExceptionLogService
    {
        private readonly IRepository<ExceptionLog> _exceptionLogRepo;

        public ExceptionLogService(
            IRepository<ExceptionLog> exceptionLogRepo
        )
        {
            _exceptionLogRepo = exceptionLogRepo;
        }

        // 這是紀錄程式錯誤的，範例請參考 ExceptionLog.Input 裡面的內容
        public async Task Create(Create postBody, long creatorId = -1)
        {
            ExceptionLog entity = new ExceptionLog
            {
                Source = postBody.Source,
                SqlCommand = postBody.SqlCommand,
                ErrMsg = postBody.ErrMsg
            };
            await _exceptionLogRepo.AddAsync(entity, creatorId);
        }
    }
}
