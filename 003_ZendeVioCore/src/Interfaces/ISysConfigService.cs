/*
 * Read-only access to system configuration: GetOne fetches a SysConfig by string key, and named
 * getters return URLs, account lists, service counties, holidays, category ids, print, export and
 * contact texts, and SMS message bodies. Every member returns a Task. The SMS body getters share
 * names with the message kinds in ISmsModelService, including separate agent-order variants.
 */
using ZendeVio.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface ISysConfigService
    {
        Task<SysConfig> GetOne(string key);
        Task<string> GetSystemName();
        Task<string> GetUrlZendeVio();
        Task<string> GetUrlZendeVioAdmin();
        Task<List<string>> GetAdminAccounts();
        Task<List<string>> GetServiceCounty();
        Task<List<DateTime>> GetHoliday();
        /// <summary>
        /// Each category-id getter returns a single long, while the OEM wheelchair getter below
        /// returns a list.
        /// </summary>
        Task<long> GetCateId_Wheelchair();
        Task<long> GetCateId_Mattress();
        Task<long> GetCateId_ElectricBed();
        Task<long> GetBedFreightTypeId();
        Task<List<long>> GetOemCategoryIds_Wheelchair();
        /// <summary>
        /// Takes a username rather than a user id.
        /// </summary>
        Task<bool> IsSystemManager(string Username);
        Task<string> GetStockPrintConfig_Company();
        Task<string> GetStockPrintConfig_Phone();
        Task<string> GetSmsBodyPayment();
        Task<string> GetSmsBodyResetPassword();
        Task<string> GetSmsBodyUpcomingExpiryNotify();
        Task<string> GetSmsBodyExpiryNotify();
        Task<string> GetSmsBodyUpcomingExpiryNotify_AgentOrder();
        Task<string> GetSmsBodyExpiryNotify_AgentOrder();
        Task<string> GetSmsBodyUpcomingExpiryNotifyAgent();
        Task<string> GetSmsBodyExpiryNotifyAgent();
        Task<string> GetExportConfig_Company();
        Task<string> GetExportConfig_ZipCode();
        Task<string> GetExportConfig_Address();
        Task<string> GetExportConfig_Phone();
        Task<string> GetContactUsConfig_Address();
        Task<string> GetContactUsConfig_Email();
        Task<string> GetContactUsConfig_Phone();
        Task<string> GetContactUsConfig_Fax();
        Task<string> GetCopyright();
        Task<string> GetHeadTitle();
        Task<string> GetContractCustomerLessor();
        Task<string> GetContractStoreSupplier();
        Task<string> GetPackingTitle();
        Task<string> GetRecycleTitle();
        Task<string> GetCustomerOrderAgentAccount();
    }
}
