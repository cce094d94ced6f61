/*
 * Declares packing lookups and creation. GetOneByOrderId returns the PackingMain entity for one
 * packing type, or, without a type, a list of PackingItem models. Create takes an order, a
 * schedule date and a carry-bed option.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;

namespace ZendeVio.Core.Interfaces
{
    public interface IPackingService
    {
        Task<PackingMain> CheckAndGetPackingMain(long id);

        Task<PackingMain> GetOneByOrderId(long orderMainId, Enums.Packing.Type enType);

        Task<List<Models.Packing.Output.PackingItem>> GetOneByOrderId(long orderMainId);

        Task<Models.Packing.Output.PackingItem> GetOne(long packingMainId);

        /// <summary>
        /// 建立出貨包裹
        /// </summary>
        Task<PackingMain> Create(
            long orderMainId, 
            DateTime scheduleDate, 
            Enums.Packing.CarryBed enCarryBed, 
            long modifierId);
    }
}
