/*
 * Manages stock units: writing stock logs, querying stock by product, store, id or barcode,
 * confirming QC and listing available stock. Several lookups have single-id and id-list overloads,
 * and store-scoped ones default the store id to -1. Status filters are nullable enum values,
 * except in GetList(long, int).
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.Stock;
using static ZendeVio.Core.Models.StockService;
using static ZendeVio.Core.Models.StockService.Input;
using static ZendeVio.Core.Models.StockService.Output;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.Stock;

namespace ZendeVio.Core.Interfaces
{
    public interface IStockService
    {
        Task CreateLog(Create input, long creatorId);
        /// <summary>
        /// The list overload writes several log entries under one creator id.
        /// </summary>
        Task CreateLog(List<Create> inputs, long creatorId);
        Task<object> GetHistory(int currentPage, int pageSize, long stockId);
        /// <summary>
        /// Both status helpers are synchronous and need no data access.
        /// </summary>
        List<Status> ltExcludeStockStatus();
        List<object> StockStatus();
        Task<object> GetList(Query postBody);
        Task<object> GetByBarcode(string barcode);
        /// <summary>
        /// Takes status as a plain int, unlike the Status? enum used by the other stock queries.
        /// </summary>
        Task<List<StockItem>> GetList(long productId, int status);
        Task<List<Entities.Stock>> GetStocks(long productMainId, Status? enStatus, long storeId = -1);
        Task<List<Entities.Stock>> GetStocks(List<long> productMainIds, Status? enStatus, long storeId = -1);
        Task<List<Entities.Stock>> GetStoreStocks(long storeId = -1);
        /// <summary>
        /// Per main stock id, the count of attached stock per product id.
        /// </summary>
        Task<Dictionary<long, Dictionary<long, int>>> GetStoreStockAttachedMap(List<Entities.Stock> ltStoreStockAll);
        /// <summary>
        /// Takes the same store stock list as GetStoreStockAttachedMap but returns stock entity
        /// lists per key rather than counts.
        /// </summary>
        Task<Dictionary<long, List<Entities.Stock>>> GetStoreStockAttachedStocks(List<Entities.Stock> ltStoreStockAll);
        /// <summary>
        /// seatWidthAttrId is optional and defaults to null, as in GetAvailableStockList.
        /// </summary>
        Task<List<Entities.Stock>> GetProductStocks(List<long> productMainIds, Status? enStatus, long? seatWidthAttrId = null);
        Task<List<Entities.Stock>> GetProductStocksWithRelations(long productMainId, Status? enStatus);
        Task<List<Entities.Stock>> GetStockByIds(List<long> stockIds);
        Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId);
        Task<object> GetStock(long stockId);
        Task<List<AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null);
        Task<List<AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null);
    }
}
