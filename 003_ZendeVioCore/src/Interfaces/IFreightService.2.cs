/*
 * Declares freight lookups and updates: area and type lists, freight by store or market with -1 as
 * the default for both ids, zip-to-area lookup, and order freightage handling.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Interfaces
{
    public interface IFreightService
    {
        Task<List<Models.FreightArea.Output>> GetFreightAreas();

        Task<List<Models.FreightType.Output>> GetFreightTypes();

        Task<List<Models.Freight.Output>> GetFreight(long storeId = -1, long marketId = -1);

        Task<long> GetFreightAreaId(string zip);

        Task<List<Models.Customize.Freight>> GetCustomizeFreight(long storeId = -1, long marketId = -1);

        /// <summary>
        /// Takes and returns the Models.Freight.Order model, whereas the update below works on the
        /// OrderMain entity.
        /// </summary>
        Task<Models.Freight.Order> HandleOrderFreightage(Models.Freight.Order orderObj, long storeId, long marketId);

        Task UpdateOrderDetailsFreightage(OrderMain orderObj, long modifierId);
    }
}
