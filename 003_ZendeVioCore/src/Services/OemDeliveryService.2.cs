/*
 * Manages outbound and return addresses for OEM orders. It builds a pair of address rows from one
 * posted delivery object, lists an order's live addresses, and reads one address of a given type
 * into a delivery model. Rows with a DeleteDatetime count as deleted and are filtered out of both
 * queries.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.Oem.DeliveryOrderPut;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.OrderAddress;

namespace ZendeVio.Core.Services
{
    public class OemDeliveryService : IOemDeliveryService
    {
        private readonly IRepository<OemOrderAddress> _orderAddressRepo;
        public OemDeliveryService(IRepository<OemOrderAddress> orderAddressRepo)
        {
            _orderAddressRepo = orderAddressRepo;
        }

        /// <summary>
        /// Returns two unsaved rows with identical contact and address data, one typed 出貨 and one
        /// typed 回收. Nothing is written here, so the caller must add them to the repository.
        /// </summary>
        public List<OemOrderAddress> CreateDeliveryAddress(Models.Oem.DeliveryObj postBody)
        {
            return new List<OemOrderAddress>()
            {
                new OemOrderAddress() {
                    OrderId = postBody.OrderId,
                    EN_Type = (int)Type.出貨,
                    Receiver = postBody.Receiver,
                    Mobile = postBody.Mobile,
                    ZipCode = postBody.ZipCode,
                    County = postBody.County,
                    City = postBody.City,
                    Address = postBody.Address,
                    FreightAreaId = postBody.FreightAreaId
                },
                new OemOrderAddress() {
                    OrderId = postBody.OrderId,
                    EN_Type = (int)Type.回收,
                    Receiver = postBody.Receiver,
                    Mobile = postBody.Mobile,
                    ZipCode = postBody.ZipCode,
                    County = postBody.County,
                    City = postBody.City,
                    Address = postBody.Address,
                    FreightAreaId = postBody.FreightAreaId
                }
            };
        }

        public async Task<List<OemOrderAddress>> GetOrderAddressList(long orderId)
        {
            // Excludes soft-deleted rows and returns every remaining type for the order. The query
            // goes through the repository directly rather than ReadOnly(), unlike GetDeliveryObj.
            var ltorderAddress = await _orderAddressRepo.Where(r => r.DeleteDatetime == null &&
                                                               r.OrderId == orderId)
                                                     .ToListAsync();
            return ltorderAddress;
        }

        public async Task<Models.Oem.DeliveryObj> GetDeliveryObj(long orderId, Type enType)
        {
            // If several live rows share the order and type, FirstOrDefaultAsync takes whichever
            // the query yields first, since no ordering is applied.
            var obj = await _orderAddressRepo.ReadOnly()
                                          .FirstOrDefaultAsync(r => r.OrderId == orderId &&
                                                                    r.DeleteDatetime == null &&
                                                                    r.EN_Type == (int)enType);
            // Never returns null: with no matching row, callers get an empty DeliveryObj whose
            // fields keep their default values.
            var deliveryObj = new Models.Oem.DeliveryObj() { };
            if (obj != null)
            {
                ConvertHelper.Reflection(deliveryObj, obj);
            }
            // Serializes the result to JSON and appends it through Velvevio.Debug.AppendLog on
            // every call, including when the object is empty.
            Velvevio.Debug.AppendLog(JsonHelper.ToJson(deliveryObj));
            return deliveryObj;
        }
    }
}
