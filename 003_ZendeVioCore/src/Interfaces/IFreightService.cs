using ZendeVio.Core.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    /// <summary>
    /// GetFreight, GetCustomizeFreight and GetFloorFees default both storeId and marketId to -1, so
    /// a call with neither passes -1 for both. GetFreightAreaId returns a non-nullable long, so a
    /// zip with no area cannot come back as null. CheckFloor returns no result, so a rejected floor
    /// can only surface as an exception or a faulted task.
    /// </summary>
    public interface IFreightService
    {
        /// <summary>
        /// 取得所有 FreightArea
        /// </summary>
        Task<List<ZendeVio.Core.Models.FreightArea.Output>> GetFreightAreas();

        
        /// <summary>
        /// 取得所有 FreightType
        /// </summary>
        Task<List<ZendeVio.Core.Models.FreightType.Output>> GetFreightTypes();


        /// <summary>
        /// 業者或市場取得自訂或系統運費設定
        /// </summary>
        Task<List<ZendeVio.Core.Models.Freight.Output>> GetFreight(long storeId = -1, long marketId = -1);


        /// <summary>
        /// 取得運費地區
        /// </summary>
        Task<long> GetFreightAreaId(string zip);


        /// <summary>
        /// 市場或業者取得自訂運費
        /// </summary>
        Task<List<ZendeVio.Core.Models.Customize.Freight>> GetCustomizeFreight(long storeId = -1, long marketId = -1);


        /// <summary>
        /// 處理訂單運費
        /// </summary>
        Task<ZendeVio.Core.Models.Freight.Order> HandleOrderFreightage(ZendeVio.Core.Models.Freight.Order orderObj, long storeId, long marketId);


        /// <summary>
        /// 更新訂單明細運費
        /// </summary>
        Task UpdateOrderDetailsFreightage(OrderMain orderObj, long modifierId);


        /// <summary>
        /// 市場或業者取得自訂樓層費
        /// </summary>
        Task<List<ZendeVio.Core.Models.Customize.FloorFee>> GetFloorFees(long storeId = -1, long marketId = -1);


        /// <summary>
        /// 檢查樓梯限制, 居家照服床不適用於爬樓, 加派人力搬運
        /// </summary>
        Task CheckFloor(int enShippingMethod, IEnumerable<long> freightTypeIds, int enElevator, int floor);

    } // end interface
}
