/*
 * CreateDeliveryAddress builds OemOrderAddress entities from one DeliveryObj synchronously.
 * Reading addresses back, by order id or by order id and address type, is asynchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Models.Oem;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Core.Interfaces
{
    public interface IOemDeliveryService
    {
        List<OemOrderAddress> CreateDeliveryAddress(DeliveryObj postBody);

        Task<List<OemOrderAddress>> GetOrderAddressList(long orderId);

        /// <summary>
        /// 將地址撈出來轉成物件
        /// </summary>
        Task<DeliveryObj> GetDeliveryObj(long orderId, Enums.OrderAddress.Type enType);
    }
}
