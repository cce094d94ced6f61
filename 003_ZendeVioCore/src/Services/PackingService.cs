/*
 * Reads and creates logistics shipment (packing) records for three kinds of order: rental, OEM and
 * sale. Every lookup ignores soft-deleted rows, meaning those with a non-null DeleteDatetime. The
 * single-item lookups throw a NotFound CustomException when nothing matches. GetOne copies the
 * packing header into a PackingItem and then uses EN_Type to choose one of three private
 * GetPacking overloads. Each overload reads the packing detail rows to learn which order detail
 * ids ship, then loads those details, their stock links and their stock rows, and fills that
 * kind's order object on the item. Create only inserts a new rental packing header that carries a
 * fresh sequence number.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.OrderDetail;
using static ZendeVio.Core.Models.OrderMain;
using static ZendeVio.Core.Models.Packing.Output;
using static ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Enums.Packing;
using static ZendeVio.Core.Helpers.OrderHelper;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMainItem = ZendeVio.Core.Models.Packing.Output.OrderMainItem;
using TransformTo = ZendeVio.Core.Helpers.OrderHelper.TransformTo;
using OrderDetailStock = ZendeVio.Core.Entities.OrderDetailStock;
using Stock = ZendeVio.Core.Entities.Stock;
using Store = ZendeVio.Core.Entities.Store;
using PackingMain = ZendeVio.Core.Entities.PackingMain;
using ProductAttributes = ZendeVio.Core.Entities.ProductAttributes;

namespace ZendeVio.Core.Services
{
    /// <summary>物流出貨單的服務層。</summary>
    public class PackingService : IPackingService
    {
        /// <summary>OEM 明細比對座寬時使用的屬性類型。</summary>
        private const int OemSeatWidthAttrType = 200;

        /// <summary>
        /// The first two repositories hold packing headers and packing rows. The rest come in
        /// header, detail and detail-stock groups for rental, OEM and sale orders, and each
        /// GetPacking overload reads one group.
        /// </summary>
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<OemOrderMain> _oemOrderMainRepo;
        private readonly IRepository<OemOrderDetail> _oemOrderDetailRepo;
        private readonly IRepository<OemOrderDetailStock> _oemOrderDetailStockRepo;
        private readonly IRepository<SaleOrderMain> _saleOrderMainRepo;
        private readonly IRepository<SaleOrderDetail> _saleOrderDetailRepo;
        private readonly IRepository<SaleOrderDetailStock> _saleOrderDetailStockRepo;
        /// <summary>
        /// These services are used for lookups during reads: store names, delivery addresses, stock
        /// rows, products and attributes, and the mattress category. The sequence service is used
        /// only by Create, to draw packing numbers.
        /// </summary>
        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IStockService _stockService;
        private readonly IOemDeliveryService _oemDeliveryService;
        private readonly IOemStockService _oemStockService;
        private readonly IProductService _productService;
        private readonly ISaleOrderService _saleOrderService;
        private readonly ISequenceService _sequenceService;
        private readonly ISysConfigService _sysConfigService;

        /// <summary>
        /// All twenty dependencies, eleven repositories and nine services, are only stored here. No
        /// query runs until a method is called.
        /// </summary>
        public PackingService(IRepository<PackingMain> packingMainRepo
                 , IRepository<PackingDetail> packingDetailRepo
                 , IRepository<OrderMain> orderMainRepo
                 , IRepository<OrderDetail> orderDetailRepo
                 , IRepository<OrderDetailStock> orderDetailStockRepo
                 , IRepository<OemOrderMain> oemOrderMainRepo
                 , IRepository<OemOrderDetail> oemOrderDetailRepo
                 , IRepository<OemOrderDetailStock> oemOrderDetailStockRepo
                 , IRepository<SaleOrderMain> saleOrderMainRepo
                 , IRepository<SaleOrderDetail> saleOrderDetailRepo
                 , IRepository<SaleOrderDetailStock> saleOrderDetailStockRepo
                 , IOrderService orderService
                 , IStoreService storeService
                 , IStockService stockService
                 , IOemDeliveryService oemDeliveryService
                 , IOemStockService oemStockService
                 , IProductService productService
                 , ISaleOrderService saleOrderService
                 , ISequenceService sequenceService
                 , ISysConfigService sysConfigService)
        {
            _packingMainRepo = packingMainRepo;
            _packingDetailRepo = packingDetailRepo;
            _orderMainRepo = orderMainRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _oemOrderMainRepo = oemOrderMainRepo;
            _oemOrderDetailRepo = oemOrderDetailRepo;
            _oemOrderDetailStockRepo = oemOrderDetailStockRepo;
            _saleOrderMainRepo = saleOrderMainRepo;
            _saleOrderDetailRepo = saleOrderDetailRepo;
            _saleOrderDetailStockRepo = saleOrderDetailStockRepo;
            _orderService = orderService;
            _storeService = storeService;
            _stockService = stockService;
            _oemDeliveryService = oemDeliveryService;
            _oemStockService = oemStockService;
            _productService = productService;
            _saleOrderService = saleOrderService;
            _sequenceService = sequenceService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>確認物流出貨單是否存在，並回傳 PackingMain。</summary>   
        /// <param name="id">物流出貨單主檔的primary key。</param>
        public async Task<PackingMain> CheckAndGetPackingMain(long id)
        {

            // A soft-deleted packing counts as missing, so it raises NotFound in the same way as
            // an id that does not exist.
            var result = await _packingMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (result == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            return result;
        }

        /// <summary>返回指定類型和訂單編號的出貨單</summary>
        /// <param name="orderMainId">訂單的流水號</param>
        /// <param name="enType">出貨單類型</param>
        public async Task<PackingMain> GetOneByOrderId(long orderMainId, Packing.Type enType)
        {
            Debug.AppendLog("=============== PackingService.GetOneByOrderId ===============");

            // The filter includes the type because OrderMainId points into the rental, OEM or sale
            // header table depending on EN_Type. An id alone is therefore ambiguous. If several
            // live packings match, FirstOrDefaultAsync returns whichever row the query yields
            // first.
            var resObj = await _packingMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.EN_Type == (int)enType && r.OrderMainId == orderMainId);
            if (resObj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return resObj;
        }

        /// <summary>透過物流出貨單主檔的【訂單流水號】查詢出租訂單的出貨單資料。</summary>
        /// <param name="orderMainId">訂單主檔的流水號。</param>
        public async Task<List<PackingItem>> GetOneByOrderId(long orderMainId)
        {
            Debug.AppendLog("=============== PackingService.GetOneByOrder ===============");

            // Only rental packings are read, and the inner join drops any packing whose order
            // header is missing or soft-deleted. Unlike the typed overload above, finding no rows
            // returns an empty list instead of throwing.
            var result = await _packingMainRepo.ReadOnly()
               .Where(r => r.DeleteDatetime == null && r.EN_Type == (int)Packing.Type.租賃 && r.OrderMainId == orderMainId)
               .Join(_orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null),
                packing => packing.OrderMainId,
                order => order.Id,
                (_packing, _orderMain) => new { packing = _packing, order = _orderMain })
               .ToListAsync();

            var resObj = new List<PackingItem>() { };

            // When the join finds nothing, the loop is skipped and the caller gets an empty list.
            if (result != null && result.Count > 0)
            {
                foreach (var item in result)
                {
                    // The header fields are copied the same way GetOne copies them, so both entry
                    // points return items of the same shape.
                    var s = new PackingItem()
                    {
                        Id = item.packing.Id,
                        EN_PackingType = item.packing.EN_Type,
                        OrderMainId = item.packing.OrderMainId,
                        PackingNum = item.packing.PackingNum,
                        ScheduleDate = item.packing.ScheduleDate,
                        ShippingDate = item.packing.ShippingDate,
                        EN_Status = item.packing.EN_Status,
                        Memo = item.packing.Memo
                    };
                    // The rental overload is awaited once for each packing, one after another.
                    // Every call runs its own set of detail, stock and product queries.
                    await GetPacking(s, item.packing, item.order);
                    resObj.Add(s);
                }

            }

            return resObj;
        }

        /// <summary>透過物流出貨單的流水號。</summary>
        /// <param name="packingMainId">物流出貨單主檔的流水號。</param>
        public async Task<PackingItem> GetOne(long packingMainId)
        {
            Debug.AppendLog("=============== PackingService.GetOne ===============");

            // The read-only query loads the header without tracking it for change, which is enough
            // for this read.
            var entity = await _packingMainRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.Id == packingMainId)
                .FirstOrDefaultAsync();
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // 帶入物流出貨單主檔資料
            var resObj = new PackingItem()
            {
                Id = entity.Id,
                EN_PackingType = entity.EN_Type,
                OrderMainId = entity.OrderMainId,
                PackingNum = entity.PackingNum,
                ScheduleDate = entity.ScheduleDate,
                ShippingDate = entity.ShippingDate,
                EN_Status = entity.EN_Status,
                Memo = entity.Memo
            };

            // EN_Type decides which header table OrderMainId is looked up in. An order header that
            // is missing or deleted, or a type outside these three, returns the item with only its
            // header fields and no order object set.
            if (entity.EN_Type == (int)Packing.Type.租賃)
            {
                var orderMain = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync();
                if (orderMain != null)
                {
                    await GetPacking(resObj, entity, orderMain);
                }
            }
            else if (entity.EN_Type == (int)Packing.Type.代工)
            {
                var oemOrderMain = await _oemOrderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync();
                if (oemOrderMain != null)
                {
                    await GetPacking(resObj, entity, oemOrderMain);
                }
            }
            else if (entity.EN_Type == (int)Packing.Type.銷售)
            {
                var saleOrderMain = await _saleOrderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync();
                if (saleOrderMain != null)
                {
                    await GetPacking(resObj, entity, saleOrderMain);
                }
            }

            return resObj;
        }
        /// <summary>出租訂單要出貨的資訊</summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, OrderMain orderMainObj)
        {
            // Both COD flags stay false unless the order's source is the channel (通路) source and
            // its owner store has the matching flag equal to 1. Any other stored value also counts
            // as false.
            bool isCodConsumableFee = false;
            bool isCodFreight = false;
            string ownerStoreName = "";
            string ownerStoreShortName = "";
            // An OwnerStoreId of zero or less means no owner store, so both names stay empty
            // strings. The same happens when the store lookup returns null.
            if (orderMainObj.OwnerStoreId > 0)
            {
                var storeResult = await _storeService.GetStore(orderMainObj.OwnerStoreId);
                if (storeResult != null)
                {
                    // The display name is the market name, " - ", then the store name. For
                    // example, market "North" and store "A1" give "North - A1".
                    ownerStoreName = storeResult.MarketName + " - " + storeResult.Name;
                    ownerStoreShortName = storeResult.ShortName;
                    if (orderMainObj.EN_Source == (int)Enums.OrderMain.Source.通路)
                    {
                        isCodConsumableFee = storeResult.Is_CodConsumableFee == 1;
                        isCodFreight = storeResult.Is_CodFreight == 1;
                    }
                }
            }
            // The header is projected into an OrderMainItem first. Store names, delivery and COD
            // flags are set on it afterwards, so these assignments overwrite whatever the
            // projection produced for the same properties.
            resObj.OrderObj = orderMainObj.Reflection<OrderMain, OrderMainItem>();
            resObj.OrderObj.OwnerStoreName = ownerStoreName;
            resObj.OrderObj.OwnerStoreShortName = ownerStoreShortName;
            // Only the shipping-type (出貨) address of the order is loaded for the packing view.
            resObj.OrderObj.Delivery = await _orderService.GetDeliveryObj(packingMainObj.OrderMainId, Enums.OrderAddress.Type.出貨);
            resObj.OrderObj.IsCodConsumableFee = isCodConsumableFee;
            resObj.OrderObj.IsCodFreight = isCodFreight;
            // The detail list starts empty and is filled by the sorted loop below. The COD flags
            // are held both on this container and on each row.
            resObj.OrderObj.Details = new DetailCharge()
            {
                List = new List<DetailItem>(),
                IsCodConsumableFee = isCodConsumableFee,
                IsCodFreight = isCodFreight
            };


            // 訂單要送的商品
            var packingDetails = await _packingDetailRepo.ReadOnly()
                               .Where(r => r.PackingId == packingMainObj.Id)
                               .Select(r => r.OrderDetailId)
                               .ToListAsync();
            // 訂單的商品主明細檔
            var ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == orderMainObj.Id && packingDetails.Contains(r.Id)).ToListAsync();
            // 訂單的商品主明細檔序號
            var ltDetailStocksAll = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // 訂單的商品主明細檔序號的庫存檔
            var ltStocksAll = await _stockService.GetStockByIds(ltDetailStocksAll.Select(o => o.StockId).ToList());
            // 取得明細檔商品的屬性
            var pids = ltOrderDetailAll.Select(o => o.ProductId).ToList();
            // Parent product ids are added so that the parents' codes are loaded for the family
            // sort key. Distinct removes repeats before the product query.
            pids.AddRange(ltOrderDetailAll.Where(o => o.ParentProductId > 0).Select(o => o.ParentProductId));
            // Products, the mattress category and every product attribute are each loaded once
            // here and reused for every detail row in the loop.
            var ltProducAll = await _productService.GetList(pids.Distinct().ToList());
            // 取得床墊的分類
            var mattressCateId = await _sysConfigService.GetCateId_Mattress();
            // 讀出所有製品分類
            var ltAttributesAll = await _productService.GetProductAttributes();
            // 母商品代碼字典，供排序歸組
            var dcParentProductCode = (ltProducAll ?? new List<ProductMain>())
                .GroupBy(o => o.Id)
                .ToDictionary(g => g.Key, g => g.First().ProductCode ?? string.Empty);
            // 预先载入座宽字典，供排序直接取得座宽 cm 值
            var dcSeatWidthCm = Helpers.OrderHelper.BuildSeatWidthCmMap(ltAttributesAll);

            // 排序：状态、租期、所属母商品、购买类型、商品代码、座宽
            foreach (var item in ltOrderDetailAll
                .Where(o => o.ParentProductId == -1
                    || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1))
                .OrderBy(o => o.EN_Status)
                .ThenBy(o => o.StartDate).ThenBy(o => o.EndDate)
                .ThenBy(o => OrderHelper.ProductFamilySortKey(o.ParentProductId, dcParentProductCode), StringComparer.InvariantCulture)
                .ThenBy(o => o.EN_BuyType)
                .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                .ThenBy(o => OrderHelper.SeatWidthSortKey(o.SeatWidthAttrId, dcSeatWidthCm))
                .ThenBy(o => o.Id)
                .ToList())
            {
                // Only top-level rows reach this loop: standalone items, whose ParentProductId is
                // -1, and the main row of a parent product, whose ParentProductId is positive and
                // ParentOrderDetailId is -1. Child rows are left out here and handed to the
                // sub-detail helper through the full list. Id is the last sort key, so two rows
                // that tie on every other key still come out in a fixed order.
                var entity = new DetailItem();
                // Reflection fills the view row from the detail entity. The COD flags and the
                // mattress category are then set per row because they come from the store and
                // system configuration, not from the detail.
                entity.Reflection(item);
                entity.IsCodConsumableFee = isCodConsumableFee;
                entity.IsCodFreight = isCodFreight;
                entity.MattressCateId = mattressCateId;

                // 把明細檔序號和庫存檔做關連
                entity.Stocks = new List<DetailStock>();
                // Stocks stays empty when no stock rows were found. The match below uses
                // entity.Id, so it relies on Reflection having copied the detail's Id.
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    var ltShipStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList(); // 實際出貨的商品庫存序號
                    // Only stocks linked to this detail through the detail-stock table are kept,
                    // sorted by property number, and each one is given the row's buy type.
                    entity.Stocks = ltStocksAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id)).Select(s => new DetailStock() { StockId = s.Id, PropertyNo = s.PropertyNo, EN_BuyType = entity.EN_BuyType }).OrderBy(o => o.PropertyNo).ToList();
                }

                // The seat-width name is filled only when the attribute id is positive and an
                // attribute of the 座寬 type with that id exists. Otherwise the name keeps the value
                // Reflection gave it.
                if (entity.SeatWidthAttrId > 0)
                {
                    var s = ltAttributesAll.FirstOrDefault(o => o.EN_Type == (int)Enums.ProductAttributes.Type.座寬 && o.Id == entity.SeatWidthAttrId);
                    if (s != null)
                    {
                        entity.SeatWidthAttrName = s.Name;
                    }
                }
                // The helper gets this main row together with the complete detail, stock-link,
                // stock and product lists, including the child rows the loop's filter skipped.
                // Each call below asks it for the sub-items of one buy type.
                var subDetailTransform = new TransformTo.SubDetail()
                {
                    mainDetailItem = item,
                    ltDetailAll = ltOrderDetailAll,
                    ltDetailStocksAll = ltDetailStocksAll,
                    ltStockAll = ltStocksAll,
                    ltProducAll = ltProducAll
                };
                // Four separate lists are built: gifted consumables, rental bundles, added rental
                // accessories and add-on purchases. Each list is keyed by its own buy type.
                entity.ltGifts = subDetailTransform.ltSubDetails(Enums.OrderDetail.BuyType.贈送_耗材);
                entity.ltBundles = subDetailTransform.ltSubDetails(Enums.OrderDetail.BuyType.租借_組合品);
                entity.ltSupplies = subDetailTransform.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材);
                entity.ltAdditions = subDetailTransform.ltSubDetails(Enums.OrderDetail.BuyType.加購);

                // Rows are appended in the sorted order, so the output list keeps that order.
                resObj.OrderObj.Details.List.Add(entity);
            }
        }

        /// <summary>OEM的出貨資訊。</summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, OemOrderMain oemOrderMainObj)
        {

            // 訂單要送的商品
            var orderDetailIds = await _packingDetailRepo.ReadOnly()
                               .Where(r => r.PackingId == packingMainObj.Id)
                               .Select(r => r.OrderDetailId)
                               .ToListAsync();
            // 訂單要送的商品主明細檔
            var ltOemOrderDetailAll = await _oemOrderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == oemOrderMainObj.Id && orderDetailIds.Contains(r.Id)).ToListAsync();
            // 訂單要送的商品主明細檔序號
            var ltOemDetailStocksAll = await _oemOrderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOemOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // 訂單要送的商品主明細檔序號的庫存檔
            var ltOemStocksAll = await _oemStockService.GetStockByIds(ltOemDetailStocksAll.Select(o => o.StockId).ToList());
            // 讀出所有製品分類
            var ltAttributesAll = await _productService.GetProductAttributes();


            // The OEM view skips the store, COD, product and family-sort steps used for rentals.
            // It lists every loaded detail with no top-level filter.
            resObj.OemOrderObj = oemOrderMainObj.Reflection<OemOrderMain, OemMainItem>();
            // The delivery comes from the OEM delivery service, using the shipping address type as
            // the rental path does.
            resObj.OemOrderObj.Delivery = await _oemDeliveryService.GetDeliveryObj(packingMainObj.OrderMainId, Enums.OrderAddress.Type.出貨);
            resObj.OemOrderObj.List = new List<OemDetailItem>();
            // Rows are built in query order here. Sorting happens once, after the loop.
            foreach (var item in ltOemOrderDetailAll)
            {
                var entity = new OemDetailItem();
                entity.Reflection(item);
                if (entity.SeatWidthAttrId > 0)
                {
                    // The OEM path matches the seat width against the constant attribute type 200
                    // (OemSeatWidthAttrType) instead of the 座寬 enum that the rental and sale paths
                    // use.
                    var s = ltAttributesAll.Where(o => o.EN_Type == OemSeatWidthAttrType && o.Id == entity.SeatWidthAttrId).FirstOrDefault();
                    if (s != null)
                    {
                        entity.SeatWidthAttrName = s.Name;
                    }
                }

                // 把明細檔序號和庫存檔做關連
                entity.Stocks = new List<OemDetailStock>();
                // As in the rental path, Stocks stays empty when no stock rows were loaded.
                // Otherwise it holds only this detail's linked stocks, sorted by property number.
                if (ltOemStocksAll != null && ltOemStocksAll.Count > 0)
                {
                    var ltShipStocks = ltOemDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList(); // 實際出貨的商品庫存序號
                    entity.Stocks = ltOemStocksAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id)).Select(s => new OemDetailStock() { StockId = s.Id, PropertyNo = s.PropertyNo }).OrderBy(o => o.PropertyNo).ToList();
                }

                resObj.OemOrderObj.List.Add(entity);

            }
            // OrderBy is a stable sort, so rows with the same ProductName keep their query order.
            resObj.OemOrderObj.List = resObj.OemOrderObj.List.OrderBy(o => o.ProductName).ToList();
        }

        /// <summary>銷售的出貨資訊。</summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, SaleOrderMain saleOrderMainObj)
        {

            // 訂單要送的商品
            var orderDetailIds = await _packingDetailRepo.ReadOnly()
                               .Where(r => r.PackingId == packingMainObj.Id)
                               .Select(r => r.OrderDetailId)
                               .ToListAsync();
            // 訂單要送的商品主明細檔
            var ltSaleOrderDetailAll = await _saleOrderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == saleOrderMainObj.Id && orderDetailIds.Contains(r.Id)).ToListAsync();
            // 訂單要送的商品主明細檔序號
            var ltSaleDetailStocksAll = await _saleOrderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltSaleOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // 訂單要送的商品主明細檔序號的庫存檔
            var ltStocksAll = await _stockService.GetStockByIds(ltSaleDetailStocksAll.Select(o => o.StockId).ToList());
            // 讀出所有製品分類
            var ltAttributesAll = await _productService.GetProductAttributes();

            // The sale header is projected first, and delivery and the detail list are attached
            // afterwards.
            resObj.SaleOrderObj = saleOrderMainObj.Reflection<SaleOrderMain, SaleMainItem>();
            // Unlike the other two paths, the sale delivery lookup takes only the order id and no
            // address type.
            resObj.SaleOrderObj.Delivery = await _saleOrderService.GetDeliveryObj(packingMainObj.OrderMainId);
            resObj.SaleOrderObj.List = new List<SaleDetailItem>();
            // As in the OEM path, every loaded detail becomes a row, with no parent or child
            // filter and no sub-item lists.
            foreach (var item in ltSaleOrderDetailAll)
            {
                var entity = new SaleDetailItem();
                entity.Reflection(item);
                if (entity.SeatWidthAttrId > 0)
                {
                    // The seat-width name is resolved with the 座寬 attribute type, as in the rental
                    // path. An id of zero or less, or no match, leaves the name unchanged.
                    var s = ltAttributesAll.Where(o => o.EN_Type == (int)Enums.ProductAttributes.Type.座寬 && o.Id == entity.SeatWidthAttrId).FirstOrDefault();
                    if (s != null)
                    {
                        entity.SeatWidthAttrName = s.Name;
                    }
                }

                // 把明細檔序號和庫存檔做關連
                entity.Stocks = new List<SaleDetailStock>();
                // Stocks stays empty when no stock rows were loaded. Otherwise it holds only the
                // stocks linked to this detail, sorted by property number.
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    var ltShipStocks = ltSaleDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList(); // 實際出貨的商品庫存序號
                    entity.Stocks = ltStocksAll.Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id)).Select(s => new SaleDetailStock() { StockId = s.Id, PropertyNo = s.PropertyNo }).OrderBy(o => o.PropertyNo).ToList();
                }

                resObj.SaleOrderObj.List.Add(entity);

            }
            // The final order is by ProductName alone. The stable sort keeps query order among
            // rows with equal names.
            resObj.SaleOrderObj.List = resObj.SaleOrderObj.List.OrderBy(o => o.ProductName).ToList();
        }

        /// <summary>新增物流出貨單主檔。</summary>
        /// <param name="orderMainId">訂單主檔的流水號。</param>
        /// <param name="scheduleDate">預計出貨日。</param>
        /// <param name="enCarryBed">是否客戶自取。</param>
        /// <param name="modifierId">登入者的用戶流水號。</param>
        public async Task<PackingMain> Create(long orderMainId, DateTime scheduleDate, Packing.CarryBed enCarryBed, long modifierId)
        {
            // Every call draws a new number from the Packing sequence, passing the modifier id,
            // before the row is built.
            var packingNum = await _sequenceService.GetNum(Enums.Sequence.Type.Packing, modifierId); // 流水號

            // New packings created here are always rental packings with the pending-shipment (待出貨)
            // status. Is_CarryBed stores the enum's integer value, and ShippingDate is left unset.
            var resObj = new PackingMain()
            {
                EN_Type = (int)Packing.Type.租賃,
                OrderMainId = orderMainId,
                PackingNum = packingNum,
                ScheduleDate = scheduleDate,
                EN_Status = (int)Packing.Status.待出貨,
                Is_CarryBed = (int)enCarryBed,
                Memo = "訂單轉出貨單"
            };
            // The entity returned by the repository replaces the local one, so the caller receives
            // what AddAsync gave back.
            resObj = await _packingMainRepo.AddAsync(resObj, modifierId);

            return resObj;
        }
    }
}
