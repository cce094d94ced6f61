/*
 * Builds packing-list views of the stock transfers that belong to an order. GetOneByOrder pairs
 * each non-deleted transfer with its non-deleted order and passes each pair to GetTransfer.
 * GetTransfer maps the transfer onto a PackingItem with fixed type and status codes, copies the
 * order, and adds the owner store name and the shipping delivery info. It then batch-loads the
 * order's details, their stock links, the stocks, the products and the attributes. From these it
 * assembles the top-level detail lines, each with its stocks and four sub-detail groups.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.OrderDetail;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.Member;
using ZendeVio.Core.Models.OrderDetail;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Core.Models.Packing.Output;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.Store.Output;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NPOI.OpenXmlFormats.Dml;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Core.Helpers.OrderHelper.TransformTo;

namespace ZendeVio.Core.Services
{
    public class TransferService : ITransferService
    {
        private readonly IRepository<TransferMain> _transferMainRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;

        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IStockService _stockService;
        private readonly IProductService _productService;

        public TransferService(
            IRepository<TransferMain> transferMainRepo,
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


        /// <summary>
        /// 一個訂單一筆調撥單
        /// </summary>
        /// <param name="orderMainId"></param>
        /// <returns></returns>
        public async Task<List<PackingItem>> GetOneByOrder(long orderMainId)
        {
            // Both sides drop soft-deleted rows through DeleteDatetime == null, so a transfer
            // whose order is deleted is excluded. The query stays deferred until ToListAsync.
            var lt = _transferMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderMainId == orderMainId)
                .Join(_orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null), 
                transfer => transfer.OrderMainId, order => order.Id, 
                (_transfer, _orderMain) => new { transfer = _transfer, order = _orderMain });
            
            // ToQueryString renders the SQL without running it, so the logged text matches the
            // query that runs next.
            Velvevio.Debug.AppendLog($"\r\n{lt.ToQueryString()}\r\n");

            var ltItem = await lt.ToListAsync();
            List<PackingItem> oTransfers = new List<PackingItem>();

            if (ltItem != null && ltItem.Count > 0)
            {
                // Each pair is awaited in turn, and each GetTransfer call runs its own queries.
                // Results keep the database's return order because no OrderBy is applied.
                foreach (var itemTo in ltItem)
                {
                    oTransfers.Add(await GetTransfer(itemTo.transfer, itemTo.order));
                }
            }


            // Returns an empty list when the order has no matching transfers.
            return oTransfers;
        }


        /// <summary>
        /// 取得調撥明細
        /// </summary>
        /// <param name="transferMainObj"></param>
        /// <param name="orderMainObj"></param>
        /// <returns></returns>
        public async Task<PackingItem> GetTransfer(TransferMain transferMainObj, OrderMain orderMainObj)
        {
            // EN_PackingType and EN_Status are fixed values rather than read from the transfer.
            // ScheduleDate and ShippingDate both take TransferDate.
            PackingItem transferObj = new PackingItem
            {
                Id = transferMainObj.Id,
                EN_PackingType = 100,
                OrderMainId = transferMainObj.OrderMainId,
                PackingNum = transferMainObj.TransferNum,
                ScheduleDate = transferMainObj.TransferDate,
                ShippingDate = transferMainObj.TransferDate,
                EN_Status = 400,
                Memo = transferMainObj.Memo
            };

            transferObj.OrderObj = ConvertHelper.Reflection<OrderMain, OrderMainItem>(orderMainObj);
            // The store lookup runs only for a positive id. For example, MarketName "A" and Name
            // "B" give "A - B". The name stays unset if the lookup returns null.
            if (transferObj.OrderObj.OwnerStoreId > 0)
            {
                GetOne objOwnerStoreGetOne = await _storeService.GetStore(transferObj.OrderObj.OwnerStoreId);
                if (objOwnerStoreGetOne != null)
                {
                    transferObj.OrderObj.OwnerStoreName = objOwnerStoreGetOne.MarketName + " - " + objOwnerStoreGetOne.Name;
                }                
            }

            //出貨收件資訊
            transferObj.OrderObj.Delivery = await _orderService.GetDeliveryObj(transferMainObj.OrderMainId, OrderAddress.Type.出貨);

            // The list is created empty so that the Add calls below work, and an order without
            // details still yields a non-null list.
            transferObj.OrderObj.Details = new DetailCharge();
            transferObj.OrderObj.Details.List = new List<DetailItem>();

            // Loads every non-deleted detail of the order, child rows included. The parent filter
            // is applied later in memory, so the child rows stay available for the sub-detail
            // groups.
            var ltOrderDetailAll = await _orderDetailRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.OrderId == orderMainObj.Id)
                .ToListAsync();


            //訂單產品明細 陣列
            var ltDetailStocksAll = await _orderDetailStockRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId))
                .ToListAsync();

            //庫存細項 陣列
            var ltStocksAll = await _stockService.GetStockByIds(ltDetailStocksAll.Select(o => o.StockId).ToList());
            //商品基本檔 陣列 
            var ltProducAll = await _productService.GetList(ltOrderDetailAll.Select(o => o.ProductId).ToList());
            //尺寸、顏色、型號 陣列
            var ltProductAttributes = await _productService.GetProductAttributes();

            // Only rows with ParentProductId -1 become top-level lines. They are sorted by
            // StartDate, then EndDate, then ProductName.
            foreach (var itemDetail in ltOrderDetailAll.Where(o => o.ParentProductId == -1).
                OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
            {
                DetailItem detailObj = new DetailItem();
                ConvertHelper.Reflection(detailObj, itemDetail);
                // Stocks is reset after the copy so it is an empty, non-null list when no stocks
                // match.
                detailObj.Stocks = new List<DetailStock>();

                // The detail's link rows give the stock ids, and matching stocks become
                // DetailStock entries carrying the detail's buy type, sorted by PropertyNo. For
                // example, links to stocks 5 and 9 give two entries.
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    var ltShipStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == detailObj.Id).ToList();
                    detailObj.Stocks = ltStocksAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id)).
                        Select(s => new DetailStock
                        {
                            StockId = s.Id,
                            PropertyNo = s.PropertyNo,
                            EN_BuyType = detailObj.EN_BuyType,
                        }).OrderBy(o => o.PropertyNo).ToList();
                }

                if (detailObj.SeatWidthAttrId > 0)
                {
                    // The name is taken only from an attribute with EN_Type 100 and the same id.
                    // If there is no match, SeatWidthAttrName keeps whatever the copy set.
                    var seatWidthAttr = ltProductAttributes.FirstOrDefault(o => o.EN_Type == 100 && o.Id == detailObj.SeatWidthAttrId);
                    if (seatWidthAttr != null)
                    {
                        detailObj.SeatWidthAttrName = seatWidthAttr.Name;
                    }
                }

                // Passes the current top-level row together with the full preloaded lists, so each
                // group below is built from the same data.
                SubDetail subDetail = new SubDetail()
                {
                    mainDetailItem = itemDetail,
                    ltDetailAll = ltOrderDetailAll,
                    ltDetailStocksAll = ltDetailStocksAll,
                    ltStockAll = ltStocksAll,
                    ltProducAll = ltProducAll,
                };

                // ltSubDetails is called once per buy type to fill four separate groups on the
                // line.
                detailObj.ltGifts = subDetail.ltSubDetails(BuyType.贈送_耗材);
                detailObj.ltBundles = subDetail.ltSubDetails(BuyType.租借_組合品);
                detailObj.ltSupplies = subDetail.ltSubDetails(BuyType.加租_配件耗材);
                detailObj.ltAdditions = subDetail.ltSubDetails(BuyType.加購);

                transferObj.OrderObj.Details.List.Add(detailObj);
            }

            // Each top-level detail has been added in the sorted order above.
            return transferObj;
        }

    }
}
