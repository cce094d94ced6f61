/*
 * Reads sale orders and turns an order's address rows into the delivery and invoice objects used
 * elsewhere. Every query goes through the repositories' ReadOnly view and skips rows whose
 * DeleteDatetime is set, so soft-deleted orders and addresses count as absent. GetDeliveryObj and
 * GetInvoiceObj each fetch one address row by type and pass it to the matching Convert method.
 * That method also accepts null and then returns an object built without address data.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.OrderAddress;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Order;
using Microsoft.EntityFrameworkCore;
using Type = ZendeVio.Core.Enums.OrderAddress.Type;

namespace ZendeVio.Core.Services
{
    public class SaleOrderService : ISaleOrderService
    {
        private readonly IRepository<SaleOrderMain> _orderMainRepo;
        private readonly IRepository<SaleOrderAddress> _orderAddressRepo;

        public SaleOrderService(
            IRepository<SaleOrderMain> orderMainRepo,
            IRepository<SaleOrderAddress> orderAddressRepo)
        {
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
        }

        /// <summary>
        /// Returns the order only if it exists and is not soft-deleted. Both failures raise the
        /// same NotFound CustomException, so a caller cannot tell a missing id from a deleted one.
        /// </summary>
        public async Task<SaleOrderMain> CheckAndGetSaleOrderMain(long id)
        {
            var data = await _orderMainRepo.ReadOnly().Where(r => r.Id == id && r.DeleteDatetime == null).FirstOrDefaultAsync();
            if (data == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return data;
        }

        /// <summary>
        /// 取的訂單地址檔資訊
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="enType"></param>
        /// <returns></returns>
        public async Task<SaleOrderAddress?> GetOrderAddress(long orderId, Type enType)
        {
            // Yields null when the order has no live address of this type. When several rows
            // match, FirstOrDefaultAsync has no ordering here, so which row comes back is left to
            // the database.
            return await _orderAddressRepo
                .ReadOnly()
                .Where(r => r.OrderId == orderId
                    && r.DeleteDatetime == null
                    && r.EN_Type == (int)enType
                    )
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// 取得出貨方式物件
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public async Task<DeliveryObj> GetDeliveryObj(long orderId)
        {
            var data = await GetOrderAddress(orderId, Type.出貨);
            return ConvertToDeliveryObj(data);
        }

        /// <summary>
        /// 訂單地址檔轉換出貨方式物件
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DeliveryObj ConvertToDeliveryObj(SaleOrderAddress? entity)
        {
            var obj = new DeliveryObj();
            // A null entity still yields a new, empty DeliveryObj, so GetDeliveryObj never returns
            // null.
            if (entity != null)
            {
                ConvertHelper.Reflection(obj, entity);
            }

            return obj;
        }

        /// <summary>
        /// 取得發票資訊物件
        /// </summary>
        /// <param name="orderObj"></param>
        /// <returns></returns>
        public async Task<InvoiceObj> GetInvoiceObj(SaleOrderMain orderObj)
        {
            var data = await GetOrderAddress(orderObj.Id, Type.發票);
            return ConvertToInvoiceObj(orderObj, data);
        }

        /// <summary>
        /// 訂單地址檔轉換發票資訊物件
        /// </summary>
        /// <param name="orderObj"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public InvoiceObj ConvertToInvoiceObj(SaleOrderMain orderObj, SaleOrderAddress? entity)
        {
            var obj = new InvoiceObj();
            if (entity != null)
            {
                ConvertHelper.Reflection(obj, entity);
            }

            // These five fields come from the order header. They are set after the reflection
            // copy, so they replace anything the copy wrote to the same properties, and they are
            // filled even when entity is null.
            obj.EN_InvoiceType = orderObj.EN_InvoiceType;
            obj.InvoiceTaxNo = orderObj.InvoiceTaxNo;
            obj.InvoiceTitle = orderObj.InvoiceTitle;
            obj.EN_BillType= orderObj.EN_BillType;
            obj.MobileBarcode = orderObj.MobileBarcode;
            return obj;
        }
    }
}
