/*
 * Handles OEM order delivery addresses: it builds address rows from a delivery object
 * synchronously, and asynchronously loads an order's address list or its delivery object for one
 * address type.
 */
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.Oem;
using System.Collections.Generic;

namespace ZendeVio.Core.Interfaces
{
    public interface IOemDeliveryService
    {
        List<OemOrderAddress> CreateDeliveryAddress(DeliveryObj postBody);


        /// <summary>
        /// 取得代工訂單地址資訊
        /// </summary>
        Task<List<OemOrderAddress>> GetOrderAddressList(long orderId);
        Task<DeliveryObj> GetDeliveryObj(long orderId, ZendeVio.Core.Enums.OrderAddress.Type enType);


    } // end interface
}
