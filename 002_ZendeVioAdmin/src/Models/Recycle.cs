/*
 * Request and service-layer models for recycle records, declared on the partial Recycle class that
 * the next two files of this document extend. Input covers the list query with its filters and
 * paging, the recycle payload of detail lines with stock units, and the QC checklist. Service
 * bundles entity rows for each recycle detail, in a regular and an OEM form.
 */
using ZendeVio.Core.Entities;

namespace ZendeVio.Admin.Models;

public partial class Recycle
{
    public partial class Input
    {
        public class GetRecycleList
        {
            /// <summary>
            /// Nullable filters can be left out entirely, while RecycleStatus and the three id
            /// filters hold 0 when not given.
            /// </summary>
            public int? RecycleId { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string RecycleNum { get; set; }
            public string OrderNum { get; set; }
            public string PropertyNo { get; set; }
            public string Keyword { get; set; }
            public DateTime? ScheduleStartDate { get; set; }
            public DateTime? ScheduleEndDate { get; set; }
            public int RecycleStatus { get; set; }
            /// <summary>
            /// Each list holds raw enum integers, allowing several values per filter.
            /// </summary>
            public List<int> Sources { get; set; }
            public List<int> RentedFors { get; set; }
            public List<int> ShippingMethods { get; set; }
            public List<int> RecycleTypes { get; set; }
            public long OemMarketId { get; set; }
            public long MarketId { get; set; }
            public long StoreId { get; set; }
            public int? IsEmptyReceiptsOnly { get; set; }
            public int? IsUnRefundOnly { get; set; }

            // paging
            public int CurrentPage { get; set; }
            /// <summary>
            /// CurrentPage and PageSize select one page of the filtered result.
            /// </summary>
            public int PageSize { get; set; }
        }

        public class RecycleItem
        {
            public long Id { get; set; }
            public List<RecycleDetailItem> Details { get; set; }
        }

        public class RecycleDetailItem
        {
            public long Id { get; set; }
            public long ProductId { get; set; }
            public long ParentProductId { get; set; }
            public int EN_ProductType { get; set; }
            /// <summary>
            /// Stocks lists the individual stock units attached to this detail line.
            /// </summary>
            public List<Core.Models.OrderDetail.DetailStock> Stocks { get; set; }
        }

        /// <summary>
        /// Each QcItem marks one stock unit by StockId with the recycle type chosen for it and
        /// whether it was ticked; Qc wraps the whole checklist.
        /// </summary>
        public class QcItem
        {
            public int EN_RecycleType { get; set; }
            public long StockId { get; set; }
            public bool IsChecked { get; set; }
        }
        public class Qc
        {
            public List<QcItem> List { get; set; }
        }
    }

    public class Service
    {
        //回收明細
        public class RecycleDetailItem
        {
            /// <summary>
            /// Each instance joins one recycle detail entity with its order detail and product
            /// entity.
            /// </summary>
            public ZendeVio.Core.Entities.RecycleDetail recycleDetail { get; set; }
            public ZendeVio.Core.Entities.OrderDetail orderDetail { get; set; }
            public ZendeVio.Core.Entities.ProductMain product { get; set; }
        }
        /// <summary>
        /// The OEM variant has the same shape but uses the OEM order detail and OEM product
        /// entities.
        /// </summary>
        public class OemRecycleDetailItem
        {
            public ZendeVio.Core.Entities.RecycleDetail recycleDetail { get; set; }
            public ZendeVio.Core.Entities.OemOrderDetail orderDetail { get; set; }
            public ZendeVio.Core.Entities.OemProductMain product { get; set; }
        }
        public class StockItem
        {
            public long detailId { get; set; }
            public long stockId { get; set; }
            public string propertyNo { get; set; }
        }
    }
}
