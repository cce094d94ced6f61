/*
 * Serves lookup data to clients over GET endpoints. Holiday dates, service counties and contract
 * and title texts come from the system config service, and freight types and areas come from the
 * freight service. The members of several order enums are returned as lists. One POST endpoint
 * handles an image upload against the upload directory fixed at construction. Each endpoint
 * returns its result as received, except the shipping-method list, which is filtered first.
 */
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using ZendeVio.Core.Enums;
using RentOrderEnum = ZendeVio.Core.Enums.OrderMain;
using OrderEnum = ZendeVio.Core.Enums.OrderDetail;
using Microsoft.Extensions.Configuration;
using ZendeVio.Core.Helpers;
using FreightArea = ZendeVio.Core.Models.FreightArea;
using FreightType = ZendeVio.Core.Models.FreightType;

namespace ZendeVio.Web.WebApi
{
    public class UniversalController : BaseApiController
    {
        private readonly ISysConfigService _sysConfigService;
        private readonly IFreightService _freightService;
        private readonly string _uploadDirectory;
        public UniversalController(ISysConfigService sysConfigService, IFreightService freightService, IConfiguration config)
        {
            _sysConfigService = sysConfigService;
            _freightService = freightService;
            // The configured upload directory is made absolute once, so a relative setting is
            // resolved against the process's current directory; Path.GetFullPath throws on a
            // missing setting, so construction then fails.
            _uploadDirectory = Path.GetFullPath(config.GetValue<string>("UploadDirectory"));
        }

        [HttpGet]
        public async Task<List<DateTime>> GetHoliday()
        {
            var result = await _sysConfigService.GetHoliday();
            return result;
        }

        [HttpGet]
        public async Task<List<string>> GetServiceCounty()
        {
            var result = await _sysConfigService.GetServiceCounty();
            return result;
        }
        [HttpGet]
        public async Task<List<FreightType.Output>> GetFreightTypes()
        {
            var result = await _freightService.GetFreightTypes();
            return result;
        }

        [HttpGet]
        public async Task<List<FreightArea.Output>> GetFreightAreas()
        {
            var result = await _freightService.GetFreightAreas();
            return result;
        }

        [HttpGet]
        public async Task<long> GetFreightAreaId([FromQuery] string zip)
        {
            var result = await _freightService.GetFreightAreaId(zip);
            return result;
        }

        [HttpGet]
        public object GetOrderMainType()
        {
            var result = EnumHelper<RentOrderEnum.Type>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetRentedFor()
        {
            var result = EnumHelper<RentOrderEnum.RentedFor>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetOrderMainPayMethod()
        {
            var result = EnumHelper<RentOrderEnum.PayMethod>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetShippingMethod()
        {
            var result = EnumHelper<RentOrderEnum.ShippingMethod>.EnumToList();
            // The list is walked from its end, so removing an item never shifts an element still
            // to be visited. With four items at indexes 0 to 3, removing index 3 leaves 0 to 2 in
            // place for the next steps.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                var _result = result[i];
                // Shipping methods whose numeric value is 9999 or more are left out of the
                // returned list.
                if ((int)_result.Value >= 9999)
                {
                    result.Remove(_result);
                }
            }
            return result;
        }
        [HttpGet]
        public object GetOrderMainStatus()
        {
            var result = EnumHelper<RentOrderEnum.Status>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetPaymentStatus()
        {
            var result = EnumHelper<RentOrderEnum.PaymentStatus>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetOrderSource()
        {
            var result = EnumHelper<RentOrderEnum.Source>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetBillType()
        {
            var result = EnumHelper<RentOrderEnum.BillType>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetInvoiceType()
        {
            var result = EnumHelper<RentOrderEnum.InvoiceType>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetPeriodType()
        {
            var result = EnumHelper<OrderEnum.PeriodType>.EnumToList();
            return result;
        }
        [HttpGet]
        public object GetShipPlace()
        {
            var result = EnumHelper<OrderEnum.ShipPlace>.EnumToList();
            return result;
        }
        [HttpPost]
        public object UploadImage()
        {
            // The raw request and the absolute upload directory resolved in the constructor are
            // handed to FileHelper, whose return value is sent back as the response.
            return FileHelper._UploadImage(null, null, 90, Request, _uploadDirectory);
        }

        [HttpGet]
        public async Task<string> GetContractCustomerLessor()
        {
            var result = await _sysConfigService.GetContractCustomerLessor();
            return result;
        }

        [HttpGet]
        public async Task<string> GetContractStoreSupplier()
        {
            var result = await _sysConfigService.GetContractStoreSupplier();
            return result;
        }
        [HttpGet]
        public async Task<string> GetPackingTitle()
        {
            var result = await _sysConfigService.GetPackingTitle();
            return result;
        }
        [HttpGet]
        public async Task<string> GetRecycleTitle()
        {
            var result = await _sysConfigService.GetRecycleTitle();
            return result;
        }
    }
}
