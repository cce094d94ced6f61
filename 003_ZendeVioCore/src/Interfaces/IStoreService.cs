/*
 * Reads markets and stores, their stock lists and groups, and store QR codes. Lookups come as
 * output models or as raw Store and Market entities.
 */
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Models.Market.Output;
using static ZendeVio.Core.Models.Store.Input;
using static ZendeVio.Core.Models.Store.Output;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Core.Interfaces
{
    public interface IStoreService
    {
        Task<List<ZendeVio.Core.Models.Store.Output.GetOne>> GetMarketStoreList(long marketId);
        /// <summary>
        /// ExcludeOem defaults to true, so callers must pass false to change that default.
        /// </summary>
        Task<List<ZendeVio.Core.Models.Market.Output.GetOne>> GetMarketList(bool ExcludeOem = true);
        Task<ZendeVio.Core.Models.Market.Output.GetOne> GetMarket(long marketId);
        Task<ZendeVio.Core.Models.Store.Output.GetOne> GetStore(long storeId);
        Task<object> GetDisplayStockList(GetStockList postBody);
        Task<object> GetRentingStockList(GetStockList postBody);
        Task<object> GetDisplayStockGroups(GetStockList postBody);
        Task<object> GetRentingStockGroups(GetStockList postBody);
        Task<Store> GetOne(long id);
        Task<Market> GetOneMarket(long id);
        Task<Store> GetByRefCode(string code);
        /// <summary>
        /// Returns IQueryable&lt;long&gt;, so callers can compose the ids into a further query
        /// before it executes.
        /// </summary>
        IQueryable<long> GetStoreIds(long marketId, long storeId);
        Task<List<Store>> GetList(List<long> ltStoreIds);
        Task<List<Store>> GetStoreAll();
        Task<List<Market>> GetMarketAll();
        Task<List<ZendeVio.Core.Models.Store.Output.StoreWithMarket>> GetStoreWithMarketList(List<long> ltStoreIds = null);
        Task<StoreWithMarket> GetStoreWithMarket(long storeId);
        /// <summary>
        /// The caller supplies the upload directory; size defaults to 10 and quiet zones are drawn
        /// unless false is passed.
        /// </summary>
        Task<object> GetByQRCode(long id, string _uploadDirectory, int size = 10, bool drawQuietZones = true);
        /// <summary>
        /// Synchronous, taking raw image bytes and the same directory argument as GetByQRCode.
        /// </summary>
        object CreateQrCodeImg(byte[] src, string _uploadDirectory);
    }
}
