/*
 * Builds packing items for transfers, either as a list by order id or as one item from transfer
 * and order entities already loaded.
 */
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.Packing.Output;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ITransferService
    {
        Task<List<PackingItem>> GetOneByOrder(long orderMainId);

        Task<PackingItem> GetTransfer(TransferMain transferMainObj, OrderMain orderMainObj);
    }
}
