/*
 * Reads sale orders and their address, delivery and invoice views, with address lookups keyed by
 * order id and an address type.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Order;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ISaleOrderService
    {
        Task<SaleOrderMain> CheckAndGetSaleOrderMain(long id);
        Task<SaleOrderAddress> GetOrderAddress(long orderId, Enums.OrderAddress.Type enType);
        Task<DeliveryObj> GetDeliveryObj(long orderId);
        /// <summary>
        /// The only synchronous member; it maps an address entity the caller already holds.
        /// </summary>
        DeliveryObj ConvertToDeliveryObj(SaleOrderAddress entity);
        Task<InvoiceObj> GetInvoiceObj(SaleOrderMain orderObj);
    }
}
