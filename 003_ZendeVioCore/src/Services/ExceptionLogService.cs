/*
 * Persists error records: Create copies Source, SqlCommand and ErrMsg from the request body into a
 * new ExceptionLog entity and adds it through the repository under creatorId.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.ExceptionLog.Input;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;
using ExceptionLog = ZendeVio.Core.Entities.ExceptionLog;

namespace ZendeVio.Core.Services
{
    public class ExceptionLogService : IExceptionLogService
    {
        private readonly IRepository<ExceptionLog> _exceptionLogRepo;

        public ExceptionLogService(IRepository<ExceptionLog> exceptionLogRepo)
        {
            _exceptionLogRepo = exceptionLogRepo;
        }

        /// <summary>
        /// When the caller gives no creatorId, -1 is passed to AddAsync as the creator.
        /// </summary>
        public async Task Create(Create postBody, long creatorId = -1)
        {
            ExceptionLog newExceptionLog = new ExceptionLog()
            {
                Source = postBody.Source,
                SqlCommand = postBody.SqlCommand,
                ErrMsg = postBody.ErrMsg,
            };

            await _exceptionLogRepo.AddAsync(newExceptionLog, creatorId);
        }
    }
}
