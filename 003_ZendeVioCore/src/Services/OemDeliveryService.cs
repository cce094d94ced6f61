/*
 * Creates matching shipping and return address rows for an OEM order and reads address rows back,
 * ignoring any with a DeleteDatetime.
 */
using System.Linq.Expressions;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.Oem;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Core.Services;

public class OemDeliveryService : IOemDeliveryService
{
    private readonly IRepository<OemOrderAddress> _orderAddressRepo;

    public OemDeliveryService(IRepository<OemOrderAddress> orderAddressRepo)
    {
        _orderAddressRepo = orderAddressRepo;
    }

    /// <summary>
    /// Both rows copy the same order id, receiver, mobile, address fields and FreightAreaId, and
    /// differ only in EN_Type (出貨 and 回收). Phone is not copied. The list is only built here, not
    /// added to the repository, so the caller must persist it.
    /// </summary>
    public List<OemOrderAddress> CreateDeliveryAddress(DeliveryObj postBody)
    {
        var deliveryAddress = new List<OemOrderAddress>
        {
            new OemOrderAddress
            {
                OrderId = postBody.OrderId,
                EN_Type = (int)Enums.OrderAddress.Type.出貨,
                Receiver = postBody.Receiver,
                Mobile = postBody.Mobile,
                ZipCode = postBody.ZipCode,
                County = postBody.County,
                City = postBody.City,
                Address = postBody.Address,
                FreightAreaId = postBody.FreightAreaId
            },
            new OemOrderAddress
            {
                OrderId = postBody.OrderId,
                EN_Type = (int)Enums.OrderAddress.Type.回收,
                Receiver = postBody.Receiver,
                Mobile = postBody.Mobile,
                ZipCode = postBody.ZipCode,
                County = postBody.County,
                City = postBody.City,
                Address = postBody.Address,
                FreightAreaId = postBody.FreightAreaId
            }
        };

        return deliveryAddress;
    }

    /// <summary>
    /// Returns rows of every type for the order, through the repository's default query rather than
    /// ReadOnly(). It gives an empty list when none match.
    /// </summary>
    public async Task<List<OemOrderAddress>> GetOrderAddressList(long orderId)
    {
        
        return await _orderAddressRepo
            .Where(r => r.DeleteDatetime == null && r.OrderId == orderId)
            .ToListAsync();
    }
    /// <summary>
    /// Takes the first non-deleted row of the given type with no ordering, so with duplicates the
    /// chosen row is not fixed. When nothing matches, an empty DeliveryObj is returned rather than
    /// null.
    /// </summary>
    public async Task<DeliveryObj> GetDeliveryObj(long orderId, Enums.OrderAddress.Type enType)
    {
        var addressDelivery = await _orderAddressRepo.ReadOnly()
            .FirstOrDefaultAsync(r => r.OrderId == orderId
                                      && r.DeleteDatetime == null
                                      && r.EN_Type == (int)enType);
        var addressObj = new DeliveryObj();
        if (addressDelivery != null)
        {
            ConvertHelper.Reflection(addressObj, addressDelivery);
        }
        // Every call serializes the result to JSON and appends it to the debug log.
        var debugTxt = JsonHelper.ToJson(addressObj);
        Velvevio.Debug.AppendLog(debugTxt, true);
        return addressObj;
    }
}
