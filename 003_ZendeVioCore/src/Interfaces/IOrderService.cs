/*
 * Declares the order service: loading mains and details by id, single and batched reads of
 * receipts, payment records and contracts, reserved-detail lookups, detail creation and appending,
 * and group lookups by full order number. It also converts address and invoice data to DeliveryObj
 * and InvoiceObj forms. The four aliases bind the order names to the entity classes ahead of
 * same-named imported types. GetAddressOrderIds returns IQueryable, so callers can add query steps
 * before enumerating.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderOther = ZendeVio.Core.Entities.OrderOther;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.OrderDetail.Input;
using static ZendeVio.Core.Models.Order;
using static ZendeVio.Core.Models.StockService.Output;
using ZendeVio.Core.Constants;

namespace ZendeVio.Core.Interfaces
{
    public interface IOrderService
    {
        // 訂單base
        Task<OrderMain> CheckAndGetOrderMain(long id);

        /// <summary>
        /// Same check-and-get pattern as CheckAndGetOrderMain, for one detail id.
        /// </summary>
        Task<OrderDetail> CheckAndGetOrderDetail(long id);

        Task<List<OrderDetail>> GetOrderDetails(long orderId);

        Task<List<OrderOther>> GetOrderOthers(long orderId);

        Task<List<OrderReceipt>> GetOrderReceipts(long orderId);

        /// <summary>
        /// Batched overload that takes many order ids and returns one flat list, not a per-order
        /// mapping; the payment record and contract pairs below follow the same shape.
        /// </summary>
        Task<List<OrderReceipt>> GetOrderReceipts(List<long> orderIds);

        Task<List<OrderPaymentRecord>> GetOrderPaymentRecords(long orderId);

        Task<List<OrderPaymentRecord>> GetOrderPaymentRecords(List<long> orderIds);

        Task<List<OrderContract>> GetOrderContracts(long orderId);

        Task<List<OrderContract>> GetOrderContracts(List<long> orderIds);

        /// <summary>
        /// 取得已預約的單身
        /// </summary>
        /// <param name="excludeOrderId">過濾某張單的預約</param>
        Task<List<OrderDetail>> GetReservedOrderDetails(List<long> productMainIds, long excludeOrderId = -1);

        /// <summary>
        /// Takes an already loaded OrderMain rather than an id, plus modifierId.
        /// </summary>
        Task CheckAndChangeMainToDelivered(OrderMain orderMainObj, long modifierId);

        /// <summary>
        /// One Create body can yield several OrderDetail rows, as the list return type allows.
        /// </summary>
        Task<List<OrderDetail>> CreateDetail(Create postBody, long modifierId);

        /// <summary>
        /// 追加訂單細項：建立細項，並依開始日排入當日的出貨單（一般、床類分開），出貨單已出貨則拒絕.
        /// </summary>
        Task<(List<OrderDetail> details, List<PackingMain> packages)> AppendOrderDetail(Create postBody, long modifierId);

        Task<OrderMain> GetMasterOrderMain(string fullOrderNum);

        /// <summary>
        /// Returns a list for the full order number, whereas GetMasterOrderMain returns a single
        /// OrderMain.
        /// </summary>
        Task<List<OrderMain>> GetGroupOrderMains(string fullOrderNum);

        /// <summary>
        /// 創建地址 entity
        /// </summary>
        List<OrderAddress> CreateDeliveryAddress(DeliveryObj postBody);

        /// <summary>
        /// 查詢地址列表
        /// </summary>
        Task<List<OrderAddress>> GetOrderAddressList(long orderId);

        /// <summary>
        /// 查詢地址
        /// </summary>
        Task<OrderAddress> GetOrderAddress(long orderId, Enums.OrderAddress.Type enType);

        /// <summary>
        /// 查詢地址
        /// </summary>
        Task<OrderAddress> GetOrderAddress(long addressId);

        /// <summary>
        /// 查詢地址
        /// </summary>
        IQueryable<long> GetAddressOrderIds(string keyword);

        /// <summary>
        /// 將地址撈出來轉成物件
        /// </summary>
        Task<DeliveryObj> GetDeliveryObj(long orderId, Enums.OrderAddress.Type enType);
        /// <summary>
        /// Overload that starts from an address id instead of an order id and address type.
        /// </summary>
        Task<DeliveryObj> GetDeliveryObj(long addressId);

        /// <summary>
        /// Synchronous counterpart that works from an address entity already in hand.
        /// </summary>
        DeliveryObj ConvertToDeliveryObj(OrderAddress entity);
        
        /// <summary>
        /// 從訂單中取出發票抬頭
        /// </summary>
        Task<InvoiceObj> GetInvoiceObj(long orderId);
        /// <summary>
        /// Overload taking a loaded OrderMain instead of an order id.
        /// </summary>
        Task<InvoiceObj> GetInvoiceObj(OrderMain orderObj);

        /// <summary>
        /// 將地址撈出來轉成物件
        /// </summary>
        InvoiceObj ConvertToInvoiceObj(OrderMain orderObj, OrderAddress entity);

        /// <summary>
        /// 門市展示: adds a flattened sub line, or adds its Qty to the order's live line of the same
        /// product, seat width, buy type and parent line.
        /// </summary>
        Task MergeOrAddDisplayDetail(OrderDetail subObj, long modifierId);
    }
}
