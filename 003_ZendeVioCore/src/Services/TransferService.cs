/*
 * Builds packing-style output models for the transfer records of one order. GetOneByOrder reads
 * the non-deleted transfer rows joined to their non-deleted order, logs the generated SQL, and
 * awaits GetTransfer once per row. GetTransfer maps the transfer header onto a packing item and
 * copies the order by reflection. It adds the owner store name and shipping delivery, then
 * batch-loads the order's details, stock links, stocks, products and attributes. From these it
 * assembles the top-level detail items, each with its stocks and four sub-detail lists.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.OrderDetail;
using static ZendeVio.Core.Models.OrderMain;
using static ZendeVio.Core.Models.Packing.Output;
using Microsoft.EntityFrameworkCore;
using OrderModel = ZendeVio.Core.Models.Packing.Output.OrderMainItem;
using TransferModel = ZendeVio.Core.Models.Packing.Output.PackingItem;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderDetailStock = ZendeVio.Core.Entities.OrderDetailStock;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;
using Stock = ZendeVio.Core.Entities.Stock;
using Store = ZendeVio.Core.Entities.Store;

namespace ZendeVio.Core.Services
{
    public class TransferService : ITransferService
    {
        /// <summary>
        /// The repositories are queried directly through ReadOnly for transfer, order, detail and
        /// detail-stock rows, while the injected services supply store, delivery, stock and product
        /// data.
        /// </summary>
        private readonly IRepository<TransferMain> _transferMainRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;

        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;

        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IStockService _stockService;
        private readonly IProductService _productService;

        public TransferService(IRepository<TransferMain> transferMainRepo,
                               IRepository<OrderMain> orderMainRepo,
                               IRepository<OrderDetail> orderDetailRepo,
                               IRepository<OrderDetailStock> orderDetailStockRepo,
                               IOrderService orderService,
                               IStoreService storeService,
                               IStockService stockService,
                               IProductService productService)
        {
            _transferMainRepo = transferMainRepo;
            _orderMainRepo = orderMainRepo;

            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;

            _orderService = orderService;
            _storeService = storeService;
            _stockService = stockService;
            _productService = productService;
        }

        public async Task<List<TransferModel>> GetOneByOrder(long orderMainId)
        {
            // The inner join drops any transfer whose order is missing or soft-deleted, so a
            // deleted order yields an empty list; no ordering is applied, so the row order is
            // whatever the database returns.
            var query = from transfer in _transferMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderMainId == orderMainId)
                        join order in _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null) on transfer.OrderMainId equals order.Id
                        select new { transfer = transfer, order = order };

            // ToQueryString renders the EF Core SQL for the composed query, so every call writes
            // that SQL to the log before executing it.
            Velvevio.Debug.AppendLog($"\r\n{query.ToQueryString()}\r\n");

            var ltResTransfer = await query.ToListAsync();

            var ltTransfers = new List<TransferModel>();

            // ToListAsync returns an empty list rather than null, so in practice only the count
            // decides whether the loop runs.
            if (ltResTransfer != null && ltResTransfer.Count > 0)
            {
                foreach (var res in ltResTransfer)
                {
                    // Calls run one after another, and each one repeats the full set of detail
                    // queries; since every row shares the same order, three transfers load the
                    // same order details three times.
                    var orderObj = await GetTransfer(res.transfer, res.order);

                    ltTransfers.Add(orderObj);
                }
            }

            return ltTransfers;
        }

        /// <summary>
        /// 取一筆調撥單資料
        /// </summary>
        public async Task<TransferModel> GetTransfer(TransferMain transferMainObj, OrderMain orderMainObj)
        {
            #region 箱號主檔

            // The packing type and status are fixed constants whatever the transfer holds, and
            // both ScheduleDate and ShippingDate take TransferDate.
            var transferObj = new TransferModel()
            {
                Id = transferMainObj.Id,
                EN_PackingType = (int)Enums.Packing.Type.租賃,
                OrderMainId = transferMainObj.OrderMainId,
                PackingNum = transferMainObj.TransferNum,
                ScheduleDate = transferMainObj.TransferDate,
                ShippingDate = transferMainObj.TransferDate,
                EN_Status = (int)Enums.Packing.Status.已出貨,
                Memo = transferMainObj.Memo
            };

            #endregion

            #region 訂單主檔

            transferObj.OrderObj = ConvertHelper.Reflection<OrderMain, OrderModel>(orderMainObj);

            // The store lookup runs only for a positive id, and a null store leaves the name as
            // copied from the order; a found store gives a name in the form "MarketName - Name".
            if (transferObj.OrderObj.OwnerStoreId > 0)
            {
                var storeObj = await _storeService.GetStore(transferObj.OrderObj.OwnerStoreId);

                if (storeObj != null)
                {
                    transferObj.OrderObj.OwnerStoreName = storeObj.MarketName + " - " + storeObj.Name;
                }
            }

            transferObj.OrderObj.Delivery = await _orderService.GetDeliveryObj(transferMainObj.OrderMainId, Enums.OrderAddress.Type.出貨);

            #endregion

            #region 訂單明細檔

            transferObj.OrderObj.Details = new DetailCharge() { List = new List<DetailItem>() };

            // All non-deleted details of the order are loaded here, including child rows, because
            // the sub-detail lists below are built from this same list.
            var ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == orderMainObj.Id).ToListAsync();

            // The id list is turned into an IN filter; with no details it is empty and so is the
            // result, which then makes ltStocksAll empty too.
            var ltDetailStocksAll = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();

            var ltStocksAll = await _stockService.GetStockByIds(ltDetailStocksAll.Select(o => o.StockId).ToList());

            var ltProducAll = await _productService.GetList(ltOrderDetailAll.Select(o => o.ProductId).ToList(), -1);

            var ltProductAttrsAll = await _productService.GetProductAttributes();

            // Only top-level rows pass: standalone rows with ParentProductId -1, or bundle heads
            // with a positive ParentProductId and ParentOrderDetailId -1. A row with
            // ParentProductId 5 and ParentOrderDetailId 12 is skipped at this level but stays in
            // ltOrderDetailAll for the sub-detail lists. Rows are sorted by StartDate, then
            // EndDate, then ProductName.
            foreach (var o in ltOrderDetailAll.Where(o => o.ParentProductId == -1 || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1)).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
            {
                var entity = new DetailItem();
                // The stock matching below uses entity.Id, so it relies on this reflective copy
                // carrying Id over from the detail row.
                ConvertHelper.Reflection(entity, o);

                #region 出貨明細

                entity.Stocks = new List<DetailStock>();

                // Without any stocks, Stocks stays an empty list rather than null.
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    var ltShipStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList();

                    #region 將本階層的庫存資訊整理好放在明細裡面

                    // Filtering the stock list, not the link rows, means a stock linked twice to
                    // the same detail appears once. Each entry takes the detail's BuyType and is
                    // ordered by PropertyNo.
                    entity.Stocks = ltStocksAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id)).Select(s => new DetailStock()
                    {
                        StockId = s.Id,
                        PropertyNo = s.PropertyNo,
                        EN_BuyType = entity.EN_BuyType
                    }).OrderBy(o => o.PropertyNo).ToList();

                    #endregion
                }

                #endregion

                // The name is set only for a positive id that matches an attribute of the
                // seat-width type; otherwise SeatWidthAttrName keeps its copied value.
                if (entity.SeatWidthAttrId != null && entity.SeatWidthAttrId > 0)
                {
                    var seatWidthAttr = ltProductAttrsAll.FirstOrDefault(o => o.EN_Type == (int)Enums.ProductAttributes.Type.座寬 && o.Id == entity.SeatWidthAttrId);

                    if (seatWidthAttr != null)
                    {
                        entity.SeatWidthAttrName = seatWidthAttr.Name;
                    }
                }

                #region 組合品明細

                // The helper receives the current top-level row together with the lists already
                // loaded for the whole order.
                var item = new Helpers.OrderHelper.TransformTo.SubDetail()
                {
                    mainDetailItem = o,
                    ltDetailAll = ltOrderDetailAll,
                    ltDetailStocksAll = ltDetailStocksAll,
                    ltStockAll = ltStocksAll,
                    ltProducAll = ltProducAll
                };

                #region 贈送明細

                // The same helper is called four times, once per buy type, and each result fills
                // its own list on the entity.
                entity.ltGifts = item.ltSubDetails(Enums.OrderDetail.BuyType.贈送_耗材);

                #endregion

                #region 組合品明細

                entity.ltBundles = item.ltSubDetails(Enums.OrderDetail.BuyType.租借_組合品);

                #endregion

                #region 配件耗材明細

                entity.ltSupplies = item.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材);

                #endregion

                #region 加購明細

                entity.ltAdditions = item.ltSubDetails(Enums.OrderDetail.BuyType.加購);

                #endregion

                #endregion

                // Items are appended in the sort order of the loop, so Details.List follows
                // StartDate, EndDate and ProductName.
                transferObj.OrderObj.Details.List.Add(entity);
            }

            #endregion

            return transferObj;
        }
    }
}
