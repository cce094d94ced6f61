/*
 * Reads named settings from the SysConfig store and turns each raw stored string into the shape
 * callers need: plain text, a number, a list or dates. Every other public getter reaches GetOne
 * through one of two private helpers. Those helpers replace a missing row or an empty value with a
 * fixed fallback. List getters parse comma-separated or JSON text, and the site and document text
 * getters also strip spaces. This class keeps no cache, so each call queries the repository again.
 */
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Core.Services
{
    public class SysConfigService : ISysConfigService
    {
        /// <summary>
        /// The only field, so every lookup is a fresh query through this repository.
        /// </summary>
        private readonly IRepository<SysConfig> _sysConfigRepo;
        public SysConfigService
        (
            IRepository<SysConfig> sysConfigRepo
        )
        {
            _sysConfigRepo = sysConfigRepo;
        }

        /// <summary>
        /// Returns null when no row has the key. If several rows share a key, FirstOrDefaultAsync
        /// takes one with no ordering applied, so keys are expected to be unique.
        /// </summary>
        public async Task<SysConfig> GetOne(string key)
        {
            var response = await _sysConfigRepo.ReadOnly()
                .FirstOrDefaultAsync(x => x.Key == key);
            return response;
        }

        /// <summary>
        /// Treats no row, a null Value and an empty Value the same way and returns "" for all
        /// three, so callers can test Length or call Trim without a null check. A value made only
        /// of whitespace is returned unchanged.
        /// </summary>
        private async Task<string> GetConfigString(string key)
        {
            var response = await GetOne(key);
            var result = "";
            if (response != null && response.Value != null && response.Value.Length > 0)
            {
                result = response.Value;
            }
            return result;
        }

        /// <summary>
        /// A missing or empty setting yields -1, which callers can compare against to detect "not
        /// configured". A present value must be a whole number within Int64 range. "abc" makes
        /// Convert.ToInt64 throw FormatException, and an out-of-range value throws
        /// OverflowException; both reach the caller. "7" returns 7.
        /// </summary>
        private async Task<long> GetConfigLong(string key)
        {
            var response = await GetOne(key);
            var result = (long)-1;
            if (response != null && response.Value != null && response.Value.Length > 0)
            {
                result = Convert.ToInt64(response.Value);
            }
            return result;
        }

        public async Task<string> GetSystemName()
        {
            return await GetConfigString(SYS_CONFIG.SystemName);
        }

        public async Task<string> GetUrlZendeVio()
        {
            return await GetConfigString(SYS_CONFIG.UrlZendeVio);
        }

        public async Task<string> GetUrlZendeVioAdmin()
        {
            return await GetConfigString(SYS_CONFIG.UrlZendeVioAdmin);
        }

        public async Task<List<string>> GetAdminAccounts()
        {
            var configValue = await GetConfigString(SYS_CONFIG.系統管理者帳號);
            var response = new List<string>();
            if (configValue.Length > 0)
            {
                // Pieces are trimmed but not deduplicated, so "alice, bob" yields "alice" and
                // "bob", and both accounts match in IsSystemManager.
                response = configValue.Split(',').Select(account => account.Trim()).ToList();
            }
            return response;
        }

        /// <summary>
        /// A non-empty value is expected to be a JSON array of strings, such as ["A","B"], which
        /// JsonHelper deserializes. An empty or missing setting gives an empty list.
        /// </summary>
        public async Task<List<string>> GetServiceCounty()
        {
            var configValue = await GetConfigString(SYS_CONFIG.開放租賃縣市);
            var response = new List<string>();
            if (configValue.Length > 0)
            {
                response = JsonHelper.Deserialize<List<string>>(configValue);
            }
            return response;
        }

        /// <summary>
        /// The stored text is passed to DateHelper.Decompress to rebuild the date list. An empty or
        /// missing setting gives an empty list without calling the decoder.
        /// </summary>
        public async Task<List<DateTime>> GetHoliday()
        {
            var configValue = await GetConfigString(SYS_CONFIG.國定假日);
            var response = new List<DateTime>();
            if (configValue.Length > 0)
            {
                response = DateHelper.Decompress(configValue);
            }
            return response;
        }

        /// <summary>
        /// These four numeric getters return -1 when their setting is absent, as GetConfigLong
        /// defines.
        /// </summary>
        public async Task<long> GetCateId_Wheelchair()
        {
            return await GetConfigLong(SYS_CONFIG.輔具分類編號_輪椅);
        }

        public async Task<long> GetCateId_Mattress()
        {
            return await GetConfigLong(SYS_CONFIG.輔具分類編號_床墊);
        }

        public async Task<long> GetCateId_ElectricBed()
        {
            return await GetConfigLong(SYS_CONFIG.輔具分類編號_電動床);
        }

        public async Task<long> GetBedFreightTypeId()
        {
            return await GetConfigLong(SYS_CONFIG.運費類型編號_居家照顧床);
        }

        /// <summary>
        /// Entries are not trimmed here, but Convert.ToInt64 accepts surrounding whitespace, so
        /// "12, 34" yields 12 and 34. An empty entry, as in "12,,34" or a trailing comma, throws
        /// FormatException instead of being skipped.
        /// </summary>
        public async Task<List<long>> GetOemCategoryIds_Wheelchair()
        {
            var configValue = await GetConfigString(SYS_CONFIG.代工輔具分類編號_輪椅);
            var response = new List<long>();
            if (configValue.Length > 0)
            {
                response = configValue.Split(',').Select(id => Convert.ToInt64(id)).ToList();
            }
            return response;
        }

        /// <summary>
        /// List.Contains uses ordinal, case-sensitive equality against the trimmed entries, so
        /// "Alice" does not match "alice". A null Username returns false because Split never
        /// produces null entries. The admin setting is re-read on every call.
        /// </summary>
        public async Task<bool> IsSystemManager(string Username)
        {
            var admins = await GetAdminAccounts();
            return admins.Contains(Username);
        }

        /// <summary>
        /// Returned untrimmed, unlike the contact and site getters further down, so spaces in the
        /// stored value reach the caller.
        /// </summary>
        public async Task<string> GetStockPrintConfig_Company()
        {
            return await GetConfigString(SYS_CONFIG.輔具產編列印_公司名稱);
        }
        public async Task<string> GetStockPrintConfig_Phone()
        {
            return await GetConfigString(SYS_CONFIG.輔具產編列印_電話);
        }

        /// <summary>
        /// The SMS body getters return the stored text verbatim, or "" when the setting is unset.
        /// </summary>
        public async Task<string> GetSmsBodyPayment()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_付款通知);
        }

        public async Task<string> GetSmsBodyResetPassword()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_忘記密碼);
        }

        public async Task<string> GetSmsBodyUpcomingExpiryNotify()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_即將到期通知);
        }

        public async Task<string> GetSmsBodyExpiryNotify()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_到期通知);
        }

        public async Task<string> GetSmsBodyUpcomingExpiryNotify_AgentOrder()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_即將到期通知_佳醫代客下單);
        }

        public async Task<string> GetSmsBodyExpiryNotify_AgentOrder()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_到期通知_佳醫代客下單);
        }

        public async Task<string> GetSmsBodyUpcomingExpiryNotifyAgent()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_即將到期通知_小編);
        }

        public async Task<string> GetSmsBodyExpiryNotifyAgent()
        {
            return await GetConfigString(SYS_CONFIG.簡訊_到期通知_小編);
        }

        public async Task<string> GetExportConfig_Company()
        {
            return await GetConfigString(SYS_CONFIG.對帳報表匯出_公司名稱);
        }

        public async Task<string> GetExportConfig_ZipCode()
        {
            return await GetConfigString(SYS_CONFIG.對帳報表匯出_公司郵遞區號);
        }

        public async Task<string> GetExportConfig_Address()
        {
            return await GetConfigString(SYS_CONFIG.對帳報表匯出_公司地址);
        }

        public async Task<string> GetExportConfig_Phone()
        {
            return await GetConfigString(SYS_CONFIG.對帳報表匯出_公司電話);
        }

        /// <summary>
        /// Trim strips leading and trailing whitespace of any kind. Replace then removes every
        /// remaining ordinary space, including inner ones, so "02 1234 5678" becomes "0212345678",
        /// while inner tabs or newlines survive. Each getter from here through GetRecycleTitle does
        /// the same. A missing setting gives "", so Trim never sees null.
        /// </summary>
        public async Task<string> GetContactUsConfig_Address()
        {
            return (await GetConfigString(SYS_CONFIG.官網聯絡我們_地址)).Trim().Replace(" ", "");
        }

        public async Task<string> GetContactUsConfig_Email()
        {
            return (await GetConfigString(SYS_CONFIG.官網聯絡我們_信箱)).Trim().Replace(" ", "");
        }

        public async Task<string> GetContactUsConfig_Phone()
        {
            return (await GetConfigString(SYS_CONFIG.官網聯絡我們_電話)).Trim().Replace(" ", "");
        }

        public async Task<string> GetContactUsConfig_Fax()
        {
            return (await GetConfigString(SYS_CONFIG.官網聯絡我們_傳真)).Trim().Replace(" ", "");
        }

        public async Task<string> GetCopyright()
        {
            return (await GetConfigString(SYS_CONFIG.官網_Copyright)).Trim().Replace(" ", "");
        }

        public async Task<string> GetHeadTitle()
        {
            return (await GetConfigString(SYS_CONFIG.官網_HeadTitle)).Trim().Replace(" ", "");
        }

        public async Task<string> GetContractCustomerLessor()
        {
            return (await GetConfigString(SYS_CONFIG.合約書_直客_出租人)).Trim().Replace(" ", "");
        }

        public async Task<string> GetContractStoreSupplier()
        {
            return (await GetConfigString(SYS_CONFIG.合約書_門市_供貨廠商)).Trim().Replace(" ", "");
        }

        public async Task<string> GetPackingTitle()
        {
            return (await GetConfigString(SYS_CONFIG.出貨單標題_租賃)).Trim().Replace(" ", "");
        }

        public async Task<string> GetRecycleTitle()
        {
            return (await GetConfigString(SYS_CONFIG.回收單標題_租賃)).Trim().Replace(" ", "");
        }

        /// <summary>
        /// Returned without trimming, so the account name is passed on exactly as stored. "" means
        /// the setting is absent or empty.
        /// </summary>
        public async Task<string> GetCustomerOrderAgentAccount()
        {
            return await GetConfigString(SYS_CONFIG.佳醫代客下單帳號);
        }
    }
}
