/*
 * Runs static checks on the stock units tied to an order line, using lists the caller has already
 * loaded. Units are found through OrderDetailStock rows that match either the line's Id or its
 * OriginalId, so a line carries over the units of the line it came from. IsRecycled checks stock
 * logs for 已回收 entries. IsClosed checks current stock statuses against a set supplied by the
 * caller. IsSubRecycled checks the statuses of sub-lines.
 */
using ZendeVio.Core.Entities;
using static ZendeVio.Core.Enums.Stock;

namespace ZendeVio.Admin.Helpers
{
    public class RecycleHelper
    {
        /// <summary>
        /// 檢查哪些產品已在回庫
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <param name="ltOrderDetailStockAll"></param>
        /// <param name="ltStockLogAll"></param>
        /// <returns></returns>
        public static bool IsRecycled(
            OrderDetail orderDetail,
            List<Core.Entities.OrderDetailStock> ltOrderDetailStockAll,
            List<Core.Entities.StockLog> ltStockLogAll)
        {
            // Duplicate links to the same unit are collapsed, so each unit is tested only once.
            var ltStockIds = ltOrderDetailStockAll
                .Where(s => s.OrderDetailId == orderDetail.Id
                         || s.OrderDetailId == orderDetail.OriginalId)
                .Select(s => s.StockId)
                .Distinct()
                .ToList();

            // With no linked units the answer is false, rather than the true that an empty All
            // would give.
            if (ltStockIds.Count == 0)
                return false;

            // Unlike the unit lookup above, OriginalId only counts here when it is positive.
            var relatedLogs = ltStockLogAll.Where(l =>
                l.Status == (int)Core.Enums.Stock.Status.已回收 &&
                l.OrderDetailId.HasValue &&
                (l.OrderDetailId.Value == orderDetail.Id ||
                 (orderDetail.OriginalId > 0 && l.OrderDetailId.Value == orderDetail.OriginalId))
            ).ToList();

            // True only when every unit has at least one 已回收 (returned, waiting for cleaning) log for this line or its
            // original.
            return ltStockIds.All(sid =>
                relatedLogs.Any(l => l.StockId == sid)
            );
        }

        /// <summary>
        /// 檢查結案＆已回庫＆維修完畢
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <param name="ltStockAll"></param>
        /// <param name="ltOrderDetailStockAll"></param>
        /// <returns></returns>
        public static bool IsClosed(
            OrderDetail orderDetail,
            List<Core.Entities.Stock> ltStockAll,
            List<Core.Entities.OrderDetailStock> ltOrderDetailStockAll,
            HashSet<int> terminalStatuses)
        {
            var stockIds = ltOrderDetailStockAll
                .Where(s => s.OrderDetailId == orderDetail.Id
                         || s.OrderDetailId == orderDetail.OriginalId)
                .Select(s => s.StockId)
                .ToList();

            // Linked ids that are missing from ltStockAll are ignored, so only the units actually
            // loaded decide the result.
            var relatedStocks = ltStockAll
                .Where(o => stockIds.Contains(o.Id))
                .ToList();

            // A line with no loaded linked units is never reported as closed.
            if (relatedStocks.Count == 0)
                return false;

            // Example: units in statuses {3, 5} with terminalStatuses {3, 5, 7} give true, while
            // adding one unit in status 2 gives false.
            return relatedStocks.All(s => terminalStatuses.Contains((int)s.Status));
        }

        /// <summary>
        /// 檢查子單狀態是否皆為「已取消」
        /// </summary>
        /// <param name="ltSubOrderDetails"></param>
        /// <returns>true: 所有下架子單皆為廢單狀態</returns>
        public static bool IsSubRecycled(List<OrderDetail> ltSubOrderDetails)
        {
            // A null or empty sub-line list counts as recycled.
            if (ltSubOrderDetails == null || ltSubOrderDetails.Count == 0)
                return true;
            var ltSubOrderDetail_StatusCount = ltSubOrderDetails
                .GroupBy(o => o.EN_Status)
                .Select(g => new { status = g.Key, count = g.Count() })
                .ToList();

            // True only when all sub-lines share the single status 訂單中止.
            if (ltSubOrderDetail_StatusCount.Count == 1 &&
                ltSubOrderDetail_StatusCount[0].status == (int)Core.Enums.OrderDetail.Status.訂單中止)
            {
                return true;
            }

            return false;
        }
    }
}
