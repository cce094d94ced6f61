/*
 * Builds recycle views for the admin side by joining recycle detail rows to order details,
 * products and stock records through read-only repository queries. Each query skips soft-deleted
 * rows, those whose DeleteDatetime is set, and uses inner joins, so a row appears only when every
 * linked record exists and passes its filters. Separate methods serve the regular catalogue and
 * the OEM catalogue, and each single-id overload forwards to its list overload. No state is shared
 * between calls beyond the injected repositories.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Recycle.Service;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Admin.Services
{
    public class RecycleService : IRecycleService
    {
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;
        private readonly IRepository<RecycleDetailStock> _recycleDetailStockRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<ProductMain> _productMainRepo;
        private readonly IRepository<Stock> _stockRepo;
        private readonly IRepository<OemOrderDetail> _oemOrderDetailRepo;
        private readonly IRepository<OemProductMain> _oemProductMainRepo;
        private readonly IRepository<OemStock> _oemStockRepo;

        /// <summary>
        /// Only stores the injected repositories; every query in this class reads through their
        /// ReadOnly() sources.
        /// </summary>
        public RecycleService(IRepository<RecycleDetail> recycleDetailRepo, IRepository<RecycleDetailStock> recycleDetailStockRepo, IRepository<OrderDetail> orderDetailRepo, IRepository<OrderDetailStock> orderDetailStockRepo, IRepository<ProductMain> productMainRepo, IRepository<Stock> stockRepo, 
            IRepository<OemOrderDetail> oemOrderDetailRepo, IRepository<OemProductMain> oemProductMainRepo, IRepository<OemStock> oemStockRepo)
        {
            _recycleDetailRepo = recycleDetailRepo;
            _recycleDetailStockRepo = recycleDetailStockRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _productMainRepo = productMainRepo;
            _stockRepo = stockRepo;
            _oemOrderDetailRepo = oemOrderDetailRepo;
            _oemProductMainRepo = oemProductMainRepo;
            _oemStockRepo = oemStockRepo;
        }
        /// <summary>
        /// Wraps the id in a one-element list, so the result matches the list overload called with
        /// that single id.
        /// </summary>
        public async Task<List<RecycleDetailItem>> GetRecycleDetailList(long recycleMainId)
        {
            var result = await GetRecycleDetailList(new List<long> { recycleMainId });
            return result;
        }
        /// <summary>
        /// Runs two queries against the same recycle ids, appends their results in order, then
        /// filters the combined list; an empty id list makes the Contains filter match nothing and
        /// returns an empty list.
        /// </summary>
        public async Task<List<RecycleDetailItem>> GetRecycleDetailList(List<long> recycleMainIds)
        {
            var mergedList = new List<RecycleDetailItem>();

            //부속품 포함 처리
            var query = _recycleDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && recycleMainIds.Contains(r.RecycleId))
            .Join(_orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_BuyType != 500), recycle => recycle.OrderDetailId, order => order.Id, (_recycle, _order) => new { recycleDetail = _recycle, orderDetail = _order })
            .Join(_productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Recovery == 1), obj => obj.orderDetail.ProductId, product => product.Id, (_obj, _product) => new RecycleDetailItem
            {
                recycleDetail = _obj.recycleDetail,
                orderDetail = _obj.orderDetail,
                product = _product,
            });
            // In this query a recycle detail's OrderDetailId matches the order detail's own Id,
            // and rows are dropped when the order detail has EN_BuyType 500 or the product's
            // EN_Recovery is not 1.
            var list1 = await query.ToListAsync();

            //부속품 미포함 처리
            var query2 = _recycleDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && recycleMainIds.Contains(r.RecycleId))
            .Join(_orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_BuyType != 500), recycle => recycle.OrderDetailId, order => order.OriginalId, (_recycle, _order) => new { recycleDetail = _recycle, orderDetail = _order })
            .Join(_productMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Recovery == 1), obj => obj.orderDetail.ProductId, product => product.Id, (_obj, _product) => new RecycleDetailItem
            {
                recycleDetail = _obj.recycleDetail,
                orderDetail = _obj.orderDetail,
                product = _product,
            });

            // This query matches the recycle detail's OrderDetailId against the order detail's
            // OriginalId instead, so one recycle detail can pair with several order details that
            // share that OriginalId.
            var list2 = await query2.ToListAsync();
            mergedList.AddRange(list1);
            mergedList.AddRange(list2);

            //부품은 예외처리
            var _mergedList = new List<RecycleDetailItem>();
            // This filter runs in memory after both queries are loaded, so rows it drops were
            // still fetched; it keeps only items whose order detail has OriginalId -1, whichever
            // query produced them.
            _mergedList = mergedList
                         .Where(x => x.orderDetail.OriginalId == -1)
                         .ToList();

            return _mergedList;
        }


        /// <summary>
        /// Pairs each live OrderDetailStock link for the given order detail ids with its live
        /// Stock, yielding one StockItem per link; an order detail with three linked stocks gives
        /// three items sharing the same detailId.
        /// </summary>
        public async Task<List<StockItem>> GetStockItem(List<long> orderDetailIds)
        {
            var query = _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orderDetailIds.Contains(r.OrderDetailId))
                .Join(_stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                detailStock => detailStock.StockId,
                stock => stock.Id,
                (_detailStock, _stock) => new StockItem
                {
                    detailId = _detailStock.OrderDetailId,
                    stockId = _stock.Id,
                    propertyNo = _stock.PropertyNo
                });
            var result = await query.ToListAsync();
            return result;
        }

        //oem
        public async Task<List<OemRecycleDetailItem>> GetOemRecycleDetailList(long recycleMainId)
        {
            var result = await GetOemRecycleDetailList(new List<long> { recycleMainId });
            return result;
        }
        /// <summary>
        /// Unlike the regular version, this joins only on the order detail's Id, applies no buy
        /// type or recovery filter, and does no in-memory filtering, so every live match is
        /// returned.
        /// </summary>
        public async Task<List<OemRecycleDetailItem>> GetOemRecycleDetailList(List<long> recycleMainIds)
        {
            var mergedList = new List<OemRecycleDetailItem>();

            //주문
            var queryOrder = _recycleDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && recycleMainIds.Contains(r.RecycleId))
            .Join(_oemOrderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null), recycle => recycle.OrderDetailId, order => order.Id, (_recycle, _order) => new { recycleDetail = _recycle, orderDetail = _order })
            .Join(_oemProductMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null), obj => obj.orderDetail.ProductId, product => product.Id, (_obj, _product) => new OemRecycleDetailItem
            {
                recycleDetail = _obj.recycleDetail,
                orderDetail = _obj.orderDetail,
                product = _product,
            });
            var listOrder = await queryOrder.ToListAsync();
            mergedList.AddRange(listOrder);

            return mergedList;
        }


        /// <summary>
        /// The ids are matched against RecycleDetailStock.RecycleDetailId, and each result's
        /// detailId holds that recycle detail id, not an order detail id. Stock data is read from
        /// the OEM stock table.
        /// </summary>
        public async Task<List<StockItem>> GetOemStockItem(List<long> orderDetailIds)
        {
            var query = _recycleDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && orderDetailIds.Contains(r.RecycleDetailId))
                .Join(_oemStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                detailStock => detailStock.StockId,
                stock => stock.Id,
                (_detailStock, _stock) => new StockItem
                {
                    detailId = _detailStock.RecycleDetailId,
                    stockId = _stock.Id,
                    propertyNo = _stock.PropertyNo
                });
            var result = await query.ToListAsync();
            return result;
        }
    }
}
