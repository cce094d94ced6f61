/*
 * Reads sale orders and their addresses through read-only repository queries, skipping rows whose
 * DeleteDatetime is set. CheckAndGetSaleOrderMain turns a missing order into a NotFound API error.
 * The delivery and invoice getters look up the order's address of the matching type and map it
 * into a DeliveryObj or InvoiceObj. The invoice mapping also takes its invoice settings from the
 * order row itself.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Order;
using Microsoft.EntityFrameworkCore;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// SaleOrderService
    /// </summary>
    public class SaleOrderService : ISaleOrderService
    {
        private readonly IRepository<SaleOrderMain> _orderMainRepo;
        private readonly IRepository<SaleOrderAddress> _orderAddressRepo;

        /// <summary>
        /// SaleOrderService
        /// </summary>
        public SaleOrderService(
            IRepository<SaleOrderMain> orderMainRepo,
            IRepository<SaleOrderAddress> orderAddressRepo)
        {
            _orderMainRepo = orderMainRepo;
            _orderAddressRepo = orderAddressRepo;
        }
        public async Task<SaleOrderMain> CheckAndGetSaleOrderMain(long id)
        {
            // Soft-deleted orders (DeleteDatetime set) count as absent, so a wrong id and a
            // deleted order both end in the NotFound API error instead of a null result.
            SaleOrderMain? obj = await _orderMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (obj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            return obj;
        }
        /// <summary>
        /// 取得訂單的地址
        /// </summary>
        public async Task<SaleOrderAddress?> GetOrderAddress(long orderId, Enums.OrderAddress.Type enType)
        {
            // Returns the first live address of the requested type for the order, or null when
            // there is none; EN_Type is compared against the enum's int value.
            return await _orderAddressRepo.ReadOnly().FirstOrDefaultAsync(r => r.OrderId == orderId && r.DeleteDatetime == null && r.EN_Type == (int)enType);
        }
        public async Task<DeliveryObj> GetDeliveryObj(long orderId)
        {
            SaleOrderAddress? entity = await GetOrderAddress(orderId, Enums.OrderAddress.Type.出貨);
            return ConvertToDeliveryObj(entity);
        }
        public DeliveryObj ConvertToDeliveryObj(SaleOrderAddress? entity)
        {
            // A missing address yields an empty DeliveryObj rather than null, so callers need no
            // null check.
            DeliveryObj obj = new DeliveryObj();
            if (entity != null)
            {
                ConvertHelper.Reflection(obj, entity);
            }
            return obj;
        }
        public async Task<InvoiceObj> GetInvoiceObj(SaleOrderMain orderObj)
        {
            SaleOrderAddress? entity = await GetOrderAddress(orderObj.Id, Enums.OrderAddress.Type.發票);
            return ConvertToInvoiceObj(orderObj, entity);
        }
        public InvoiceObj ConvertToInvoiceObj(SaleOrderMain orderObj, SaleOrderAddress? entity)
        {
            InvoiceObj obj = new InvoiceObj();
            if (entity != null)
            {
                ConvertHelper.Reflection(obj, entity);
            }
            // These order fields are set after ConvertHelper.Reflection, so they override anything
            // it wrote to the same properties. They are filled even when the order has no invoice
            // address.
            obj.EN_InvoiceType = orderObj.EN_InvoiceType;
            obj.InvoiceTaxNo = orderObj.InvoiceTaxNo;
            obj.InvoiceTitle = orderObj.InvoiceTitle;
            obj.EN_BillType = orderObj.EN_BillType;
            obj.MobileBarcode = orderObj.MobileBarcode;
            return obj;
        }
    }
}
