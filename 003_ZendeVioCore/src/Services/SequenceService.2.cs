/*
 * Hands out running numbers kept in Sequence rows, one row per type and key, and creates the row
 * on first use. Both GetNum overloads work inside a TransactionScope that flows across awaits:
 * they look up the live row, add one to Count, save, and build the text from the key and the new
 * count. If anything throws before Complete, disposing the scope rolls the work back. The
 * overloads differ in how the key is formed and how the count is padded.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using System.Transactions;
using ZendeVio.Core.Enums.Sequence;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Enums;
using Type = ZendeVio.Core.Enums.Sequence.Type;

namespace ZendeVio.Core.Services
{
    public class SequenceService : ISequenceService
    {
        private readonly IRepository<Sequence> _sequenceRepo;

        public SequenceService(
            IRepository<Sequence> sequenceRepo)
        {
            _sequenceRepo = sequenceRepo;
        }

        /// <summary>
        /// 取得流水號
        /// </summary>
        /// <param name="enType"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<string> GetNum(Type enType, long userId)
        {
            // Uses local time, so each day gets a new key and its count starts again at 1. For
            // types other than Order and RenewOrder, the first letter of the enum name is added to
            // the key and so shows in the returned number.
            var seqKey = DateTime.Now.ToString("yyyyMMdd");

            if (enType != Type.Order && enType != Type.RenewOrder)
            {
                seqKey += enType.ToString().Substring(0, 1);
            }

            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            var entity = await _sequenceRepo.FirstOrDefaultAsync(
                r => r.EN_Type == (int)enType
                    && r.SeqKey == seqKey
                    && r.DeleteDatetime == null
                );

            if (entity == null)
            {
                entity = await _sequenceRepo.AddAsync(new Sequence()
                {
                    EN_Type = (int)enType,
                    SeqKey = seqKey,
                    Count = 0
                }, userId);
            }

            entity.Count += 1;
            await _sequenceRepo.SaveChangeAsync();

            tran.Complete();
            // A count of 42 gives the suffix 00042. PadLeft only pads, so a count past 99999 makes
            // the number longer.
            return seqKey + entity.Count.ToString().PadLeft(5, '0');
        }


        /// <summary>
        /// 取得流水號 E001#005
        /// </summary>
        /// <param name="enType"></param>
        /// <param name="seqKey"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<string> GetNum(Type enType, string seqKey, long userId)
        {
            // Only the text before the first '#' is kept, so 'E001#005' becomes key 'E001'. The
            // old suffix is ignored and the count comes from the stored row, e.g. a stored Count
            // of 7 returns 'E001#008'.
            seqKey = seqKey.Split("#")[0];
            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            var entity = await _sequenceRepo.FirstOrDefaultAsync(
                r => r.EN_Type == (int)enType
                    && r.SeqKey == seqKey
                    && r.DeleteDatetime == null
                );

            if (entity == null)
            {
                entity = await _sequenceRepo.AddAsync(new Sequence()
                {
                    EN_Type = (int)enType,
                    SeqKey = seqKey,
                    Count = 0
                }, userId);
            }

            entity.Count += 1;
            await _sequenceRepo.SaveChangeAsync();

            tran.Complete();
            // The count is padded to three digits: 1 becomes 001, while 1000 stays four digits.
            return seqKey + "#" + entity.Count.ToString().PadLeft(3, '0');
        }
    }
}
