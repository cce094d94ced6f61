/*
 * Declares the OEM stock operations: writing status history logs singly or in batches, paged
 * history reads, status option lists, market-scoped listing, barcode lookup, and source and
 * availability queries by one or several ids. It also covers lookup by stock ids and QC
 * confirmation. The single-id and list overloads share the same optional seatWidthAttrId, which
 * defaults to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Models.OemStockService;
using static ZendeVio.Core.Models.OemStockService.Input;
using static ZendeVio.Core.Models.StockService.Output;
namespace ZendeVio.Core.Interfaces
{
    public interface IOemStockService
    {
        /// <summary>
        /// 寫入輔具貨況歷程 (DB須先儲存OemProductStock變動後再存Log)
        /// </summary>
        Task CreateLog(Create input, long creatorId);

        /// <summary>
        /// 寫入輔具貨況歷程 (DB須先儲存OemProductStock變動後再存Log)
        /// </summary>
        Task CreateLog(List<Create> inputs, long creatorId);

        /// <summary>
        /// 取歷程
        /// </summary>
        Task<object> GetHistory(int currentPage, int pageSize, long stockId);

        /// <summary>
        /// 輔具貨況列舉 -> 可調整成 BE 直送列表查詢的可搜狀態
        /// </summary>
        List<Enums.Stock.Status> ltOemStockStatus();

        /// <summary>
        /// 輔具貨況 -> name / value
        /// </summary>
        List<object> OemStockStatus();

        /// <summary>
        /// 進銷存列表
        /// </summary>
        Task<object> GetList(long marketId, Query postBody);

        /// <summary>
        /// 用產編或條碼查貨況
        /// </summary>
        Task<object> GetByBarcode(string barcode);

        /// <summary>
        /// 查詢系統產品貨源
        /// </summary>
        Task<List<OemStock>> GetProductStocks(long productMainId, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null);

        /// <summary>
        /// List overload of the source query above, for several product main ids; enStatus stays
        /// nullable as in the single form.
        /// </summary>
        Task<List<OemStock>> GetProductStocks(List<long> productMainIds, Enums.Stock.Status? enStatus, long? seatWidthAttrId = null);

        /// <summary>
        /// 查詢系統商品貨源
        /// </summary>
        Task<List<AvailableItem>> GetAvailableStockList(long productId, long? seatWidthAttrId = null);

        /// <summary>
        /// List overload of the availability query for several product ids, with the same null
        /// default for seat width.
        /// </summary>
        Task<List<AvailableItem>> GetAvailableStockList(List<long> productIds, long? seatWidthAttrId = null);

        /// <summary>
        /// Fetches stock records by their own ids rather than by product.
        /// </summary>
        Task<List<OemStock>> GetStockByIds(List<long> stockIds);

        /// <summary>
        /// QC確認
        /// </summary>
        Task ConfirmQC(Models.Stock.Input.ConfirmQC postBody, long creatorId);
    }
}
