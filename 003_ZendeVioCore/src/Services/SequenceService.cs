/*
 * Hands out running document numbers from one counter row per sequence type and key. Each call
 * reads the row inside a TransactionScope, creates it with Count 0 when absent, then advances it
 * and saves. Renewal numbers are instead recomputed from the highest '#' suffix among live orders
 * sharing the prefix, and that value is written back to the row.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using Sequence = ZendeVio.Core.Entities.Sequence;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// SequenceService
    /// </summary>
    public class SequenceService : ISequenceService
    {
        private readonly IRepository<Sequence> _sequenceRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;

        /// <summary>
        /// SequenceService
        /// </summary>
        public SequenceService(IRepository<Sequence> sequenceRepo, IRepository<OrderMain> orderMainRepo)
        {
            _sequenceRepo = sequenceRepo;
            _orderMainRepo = orderMainRepo;
        }

        /// <summary>
        /// 所有的訂單/報價單/議價單... 編號Get
        /// </summary>
        public async Task<string> GetNum(Enums.Sequence.Type enType, long userId)
        {
            // The key is today's local date as yyyyMMdd, so the counter restarts each day. Types
            // other than Order and RenewOrder append the first character of their enum name, which
            // gives each such type its own daily key.
            string seqKey = DateTime.Now.ToString("yyyyMMdd");
            if (enType != Enums.Sequence.Type.Order && enType != Enums.Sequence.Type.RenewOrder)
            {
                seqKey += enType.ToString().Substring(0, 1);
            }

            // Async flow is enabled so the ambient transaction follows the awaits. If anything
            // throws before Complete, disposing the scope rolls the counter change back.
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                Sequence? entity = await _sequenceRepo.FirstOrDefaultAsync(r => r.EN_Type == (int)enType && r.SeqKey == seqKey && r.DeleteDatetime == null);
                if (entity == null)
                {
                    entity = await _sequenceRepo.AddAsync(new Sequence() { EN_Type = (int)enType, SeqKey = seqKey, Count = 0 }, userId);
                }

                entity.Count++;
                await _sequenceRepo.SaveChangeAsync();

                tran.Complete();

                // The count is left-padded to five digits, e.g. Count 7 gives key + "00007". Past
                // 99999 the suffix just grows longer, because PadLeft never truncates.
                return seqKey + entity.Count.ToString().PadLeft(5, '0');
            }
        }

        /// <summary>
        /// 取得流水號 E001#005
        /// </summary>
        public async Task<string> GetNum(Enums.Sequence.Type enType, string seqKey, long userId)
        {
            // Only the text before the first '#' is the key, so "E001#005" and "E001" share one
            // counter. The result is key, '#', then a three-digit count, e.g. Count 6 gives
            // "E001#006".
            seqKey = seqKey.Split("#")[0];
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                Sequence? entity = await _sequenceRepo.FirstOrDefaultAsync(r => r.EN_Type == (int)enType && r.SeqKey == seqKey && r.DeleteDatetime == null);
                if (entity == null)
                {
                    entity = await _sequenceRepo.AddAsync(new Sequence() { EN_Type = (int)enType, SeqKey = seqKey, Count = 0 }, userId);
                }

                entity.Count++;
                await _sequenceRepo.SaveChangeAsync();

                tran.Complete();
                return seqKey + "#" + entity.Count.ToString().PadLeft(3, '0');
            }
        }

        /// <summary>
        /// 續約訂單編號Get
        /// </summary>    
        public async Task<string> GetRenewOrderNum(string orderNum, long userId)
        {
            string seqKey = orderNum.Split('#')[0];//例:20220316003#003
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                Sequence? entity = await _sequenceRepo.FirstOrDefaultAsync(r => r.EN_Type == (int)Enums.Sequence.Type.RenewOrder && r.SeqKey == seqKey && r.DeleteDatetime == null);
                if (entity == null)
                {
                    entity = await _sequenceRepo.AddAsync(new Sequence() { EN_Type = (int)Enums.Sequence.Type.RenewOrder, SeqKey = seqKey, Count = 0 }, userId);
                }
                string prefix = seqKey + "#";
                List<string> lts = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderNum.StartsWith(prefix)).Select(r => r.OrderNum).ToListAsync();
                // With K#001 and K#002 present, Count becomes 3 and K#003 is returned; with no
                // matching orders, DefaultIfEmpty makes it 1. A suffix that is not a plain integer
                // makes int.Parse throw, and the scope rolls back.
                entity.Count = lts.Select(o => int.Parse(o.Substring(prefix.Length))).DefaultIfEmpty(0).Max() + 1;
                await _sequenceRepo.SaveChangeAsync();
                tran.Complete();

                return seqKey + "#" + entity.Count.ToString().PadLeft(3, '0');
            }
        }
    }
}
