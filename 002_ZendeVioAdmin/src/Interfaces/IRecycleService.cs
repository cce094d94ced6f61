/*
 * Declares recycle detail and stock lookups, each in a regular and an OEM form. The detail queries
 * take either one recycle main id or a list of them, and the stock queries take order detail ids.
 */
using static ZendeVio.Admin.Models.Recycle.Service;

namespace ZendeVio.Admin.Interfaces
{
    public interface IRecycleService
    {
        Task<List<RecycleDetailItem>> GetRecycleDetailList(long recycleMainId);
        Task<List<RecycleDetailItem>> GetRecycleDetailList(List<long> recycleMainIds);
        Task<List<StockItem>> GetStockItem(List<long> orderDetailIds);
        Task<List<OemRecycleDetailItem>> GetOemRecycleDetailList(long recycleMainId);
        Task<List<OemRecycleDetailItem>> GetOemRecycleDetailList(List<long> recycleMainIds);
        Task<List<StockItem>> GetOemStockItem(List<long> orderDetailIds);
    }
}
