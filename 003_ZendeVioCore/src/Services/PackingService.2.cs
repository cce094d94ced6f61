/*
 * Assembles read models for packing records by linking each packing header to the order it ships
 * and to the order detail lines listed in its packing details. Each packing has a type value that
 * picks the order table. Type.一般 goes to OrderMain, Type.OEM to OemOrderMain and Type.販售 to
 * SaleOrderMain, and each has its own private GetPacking overload. Lookups skip soft-deleted rows
 * (DeleteDatetime not null) and throw a NotFound CustomException when a required row is missing.
 * The three overloads follow one pattern: read the detail ids from the packing, load those details
 * and their stock links, resolve stock records, fill seat-width attribute names, and attach
 * per-detail stock lists sorted by PropertyNo. Create draws a number from the sequence service and
 * inserts a new Type.一般 packing in the 未出貨 status.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Enums.Packing;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.OrderDetail;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Core.Models.Packing;
using ZendeVio.Core.Models.Packing.Output;
using ZendeVio.Core.Models.Store;
using ZendeVio.Core.Su;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Packing lookups and creation, with the repositories and services it needs supplied through
    /// the constructor; the class itself keeps no mutable state between calls.
    /// </summary>
    public class PackingService : IPackingService
    {
        /// <summary>
        /// Packing headers and the rows that tie each packing to individual order detail ids.
        /// </summary>
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<PackingDetail> _packingDetailRepo;

        /// <summary>
        /// Repositories for the OrderMain order family, used when a packing's type is Type.一般.
        /// </summary>
        private readonly IRepository<OrderMain> _orderMainRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderDetailStock> _orderDetailStockRepo;

        /// <summary>
        /// Repositories for the OemOrderMain order family, used when a packing's type is Type.OEM.
        /// </summary>
        private readonly IRepository<OemOrderMain> _oemOrderMainRepo;
        private readonly IRepository<OemOrderDetail> _oemOrderDetailRepo;
        private readonly IRepository<OemOrderDetailStock> _oemOrderDetailStockRepo;

        /// <summary>
        /// Repositories for the SaleOrderMain order family, used when a packing's type is Type.販售.
        /// </summary>
        private readonly IRepository<SaleOrderMain> _saleOrderMainRepo;
        private readonly IRepository<SaleOrderDetail> _saleOrderDetailRepo;
        private readonly IRepository<SaleOrderDetailStock> _saleOrderDetailStockRepo;

        /// <summary>
        /// Services for deliveries, stores, stocks, products, sequence numbers and system
        /// configuration, called while building read models.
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

        public PackingService(IRepository<PackingMain> packingMainRepo,
                              IRepository<PackingDetail> packingDetailRepo,
                              IRepository<OrderMain> orderMainRepo,
                              IRepository<OrderDetail> orderDetailRepo,
                              IRepository<OrderDetailStock> orderDetailStockRepo,
                              IRepository<OemOrderMain> oemOrderMainRepo,
                              IRepository<OemOrderDetail> oemOrderDetailRepo,
                              IRepository<OemOrderDetailStock> oemOrderDetailStockRepo,
                              IRepository<SaleOrderMain> saleOrderMainRepo,
                              IRepository<SaleOrderDetail> saleOrderDetailRepo,
                              IRepository<SaleOrderDetailStock> saleOrderDetailStockRepo,
                              IOrderService orderService,
                              IStoreService storeService,
                              IStockService stockService,
                              IOemDeliveryService oemDeliveryService,
                              IOemStockService oemStockService,
                              IProductService productService,
                              ISaleOrderService saleOrderService,
                              ISequenceService sequenceService,
                              ISysConfigService sysConfigService
                              )
        {
            // Each argument is stored as given; nothing here checks for null, so a missing
            // dependency only fails when a method first uses it.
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

        /// <summary>
        /// Check id And Get PackingMain Obj
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="CustomException{T}"></exception>
        public async Task<PackingMain> CheckAndGetPackingMain(long id)
        {
            // Only a row that is not soft-deleted counts, so a soft-deleted id gets the same
            // NotFound error as an id that never existed.
            var obj = await _packingMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (obj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            return obj;
        }

        /// <summary>
        /// Get One PackingMain Obj By OrderId
        /// </summary>
        /// <param name="orderMainId"></param>
        /// <param name="enType"></param>
        /// <returns></returns>
        /// <exception cref="CustomException{T}"></exception>
        public async Task<PackingMain> GetOneByOrderId(long orderMainId, Enums.Packing.Type enType)
        {
            Debug.AppendLog("=============== PackingService.GetOneByOrderId ===============");

            // EN_Type is stored as an int, so the enum is cast before comparing. If several live
            // packings share this order and type, only the first one the repository returns is
            // used.
            var obj = await _packingMainRepo.FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.EN_Type == (int)enType && r.OrderMainId == orderMainId);
            if (obj == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return obj;
        }

        /// <summary>
        /// Get List By OrderMainId
        /// </summary>
        /// <param name="orderMainId"></param>
        /// <returns></returns>
        public async Task<List<PackingItem>> GetOneByOrderId(long orderMainId)
        {
            Debug.AppendLog("=============== PackingService.GetOneByOrder ===============");
            // Despite the name, this returns every live Type.一般 packing for the order. The inner
            // join drops any packing whose OrderMain row is soft-deleted or missing, so such an
            // order yields an empty list rather than an error.
            var ltPackings = await _packingMainRepo.ReadOnly()
                                    .Where(r => r.DeleteDatetime == null && r.EN_Type == (int)Enums.Packing.Type.一般 && r.OrderMainId == orderMainId)
                                    .Join(_orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null), packing => packing.OrderMainId, order => order.Id, (_packing, _orderMain) => new { packing = _packing, order = _orderMain })
                                    .ToListAsync();
            var resObj = new List<PackingItem>();

            // With no matching rows the loop is skipped and an empty list comes back; no exception
            // is thrown here, unlike the single-item lookups.
            if (ltPackings != null && ltPackings.Count() > 0)
            {
                foreach (var item in ltPackings)
                {
                    // Header fields are copied straight from the packing row; the order part is
                    // filled in by GetPacking below.
                    var subRes = new PackingItem
                    {
                        Id = item.packing.Id,
                        EN_PackingType = item.packing.EN_Type,
                        OrderMainId = item.packing.OrderMainId,
                        PackingNum = item.packing.PackingNum,
                        ScheduleDate = item.packing.ScheduleDate,
                        ShippingDate = item.packing.ShippingDate,
                        EN_Status = item.packing.EN_Status,
                        Memo = item.packing.Memo,
                    };

                    // Each packing runs its own round of detail, stock and product queries, so the
                    // number of database calls grows with the number of packings.
                    await GetPacking(subRes, item.packing, item.order);

                    resObj.Add(subRes);
                }

            }
            return resObj;
        }

        /// <summary>
        /// Get One
        /// </summary>
        /// <param name="packingMainId"></param>
        /// <returns></returns>
        /// <exception cref="CustomException{T}"></exception>
        public async Task<PackingItem> GetOne(long packingMainId)
        {
            Debug.AppendLog("=============== PackingService.GetOne ===============");

            // Read-only query; a missing or soft-deleted packing throws NotFound before any order
            // lookup.
            var entity = await _packingMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == packingMainId).FirstOrDefaultAsync();
            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var resObj = new PackingItem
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

            // The packing type picks the order table, and therefore which GetPacking overload and
            // which order object on the result gets filled. A type outside these three branches
            // returns only the header fields, with every order object left unset.
            if (entity.EN_Type == (int)Enums.Packing.Type.一般)
            {
                // The order lookup skips soft-deleted orders, so a missing order is reported as not
                // found.
                var orderMainObj = await _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync() ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                await this.GetPacking(resObj, entity, orderMainObj);
            }
            else if (entity.EN_Type == (int)Enums.Packing.Type.OEM)
            {
                // The same OrderMainId column is looked up in the OEM order table for Type.OEM
                // packings; a soft-deleted OEM order gives NotFound.
                var oemOrderMainObj = await _oemOrderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync() ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                await this.GetPacking(resObj, entity, oemOrderMainObj);
            }
            else if (entity.EN_Type == (int)Enums.Packing.Type.販售)
            {
                // For Type.販售 packings, OrderMainId is looked up in the sale order table instead.
                var saleOrderMainObj = await _saleOrderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Id == entity.OrderMainId).FirstOrDefaultAsync() ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                await this.GetPacking(resObj, entity, saleOrderMainObj);
            }

            return resObj;
        }

        #region private Method
        /// <summary>
        /// Builds OrderObj for a Type.一般 packing from its OrderMain. It resolves the owner store's
        /// names and COD flags, then loads only the detail lines listed in this packing, and
        /// finally groups child lines under their top-level line.
        /// </summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, OrderMain orderMainObj)
        {
            // Store
            bool isCodConsumableFee = false;
            bool isCodFreight = false;
            string ownerStoreName = "";
            string ownerStoreShortName = "";
            // With no owner store id above zero, or no store returned, the names stay empty
            // strings and both COD flags stay false.
            if (orderMainObj.OwnerStoreId > 0)
            {
                var storeObj = await _storeService.GetStore(orderMainObj.OwnerStoreId);
                if (storeObj != null)
                {
                    ownerStoreName = storeObj.MarketName + " - " + storeObj.Name;
                    ownerStoreShortName = storeObj.ShortName;

                    // COD flags are taken from the store only for orders whose source is 手動建立; any
                    // other source keeps both flags false even if the store has them set.
                    if (orderMainObj.EN_Source == (int)Enums.OrderMain.Source.手動建立)
                    {
                        // Only the value 1 maps to true; zero or any other number is false.
                        isCodConsumableFee = storeObj.Is_CodConsumableFee == 1 ? true : false;
                        isCodFreight = storeObj.Is_CodFreight == 1 ? true : false;
                    }
                }
            }

            // Get Obj
            resObj.OrderObj = ConvertHelper.Reflection<OrderMain, OrderMainItem>(orderMainObj);
            // Set after the reflection copy so these computed names overwrite whatever the copy
            // placed there.
            resObj.OrderObj.OwnerStoreName = ownerStoreName;
            resObj.OrderObj.OwnerStoreShortName = ownerStoreShortName;
            // Delivery uses the 出貨 address type, keyed by the packing's OrderMainId, which in
            // GetOne and GetOneByOrderId is the id of the order passed in.
            resObj.OrderObj.Delivery = await _orderService.GetDeliveryObj(packingMainObj.OrderMainId, Enums.OrderAddress.Type.出貨);
            resObj.OrderObj.IsCodConsumableFee = isCodConsumableFee;
            resObj.OrderObj.IsCodFreight = isCodFreight;

            //Get OrderDetail
            resObj.OrderObj.Details = new DetailCharge
            {
                List = new List<DetailItem>(),
                IsCodConsumableFee = isCodConsumableFee,
                IsCodFreight = isCodFreight
            };

            // Detail ids linked to this packing; the PackingDetail rows themselves are not
            // filtered by DeleteDatetime here.
            var packingDetails = await _packingDetailRepo.ReadOnly().Where(r => r.PackingId == packingMainObj.Id).Select(r => r.OrderDetailId).ToListAsync();

            // Details must belong to this order, be live, and appear in the packing's id list, so
            // lines of the order that are not in this packing are left out.
            var ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == orderMainObj.Id && packingDetails.Contains(r.Id)).ToListAsync();

            // Stock links for just the loaded details; an empty detail list gives an empty id list
            // here.
            var ltDetailStocksAll = await _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // Stock records are fetched once for all links, then split per detail in the loop
            // below.
            var ltStocksAll = await _stockService.GetStockByIds(ltDetailStocksAll.Select(o => o.StockId).ToList());

            // Products for all loaded details, passed whole to the sub-detail helper so it can
            // look them up in memory.
            var ltProducAll = await _productService.GetList(ltOrderDetailAll.Select(o => o.ProductId).ToList(), -1, null);
            // Read once and copied onto every top-level detail item.
            var mattressCateId = await _sysConfigService.GetCateId_Mattress();

            // All product attributes are loaded once and searched in memory for each detail's seat
            // width.
            var ltAttributesAll = await _productService.GetProductAttributes();

            // Only top-level lines (ParentProductId == -1) become entries. For example, two lines
            // with the same StartDate and EndDate are ordered by ProductName. Child lines reach
            // the output only through the sub-detail lists built below.
            foreach (var mainDetailItem in ltOrderDetailAll
                                                .Where(o => o.ParentProductId == -1)
                                                .OrderBy(o => o.StartDate)
                                                .ThenBy(o => o.EndDate)
                                                .ThenBy(o => o.ProductName)
                                                .ToList()
                                                )
            {
                DetailItem entity = new();
                // Copies matching properties from the order detail onto the item; the copied Id is
                // what the stock lookup below matches on.
                ConvertHelper.Reflection<DetailItem, OrderDetail>(entity, mainDetailItem);
                entity.IsCodConsumableFee = isCodConsumableFee;
                entity.IsCodFreight = isCodFreight;
                entity.MattressCateId = mattressCateId;
                // Starts as an empty list so a detail with no stock links still has a non-null
                // Stocks list.
                entity.Stocks = new List<DetailStock>();
               
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    // Stocks for this detail only: the link rows give stock ids, each matching
                    // stock becomes one entry carrying the detail's EN_BuyType, and the result is
                    // sorted by PropertyNo.
                    var ltShipStocks = ltDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList();
                    entity.Stocks = ltStocksAll
                                        .Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id))
                                        .Select(s => new DetailStock
                                        {
                                            StockId = s.Id,
                                            PropertyNo = s.PropertyNo,
                                            EN_BuyType = entity.EN_BuyType
                                        })
                                        .OrderBy(o => o.PropertyNo)
                                        .ToList();
                }

                // Only ids above zero are looked up, and only among attributes of type 座高; with no
                // match the copied name is left as it was.
                if(entity.SeatWidthAttrId > 0)
                {
                    var subAttri = ltAttributesAll.FirstOrDefault(o => o.EN_Type == (int)Enums.ProductAttributes.Type.座高 && o.Id == entity.SeatWidthAttrId);
                    if(subAttri != null)
                    {
                        entity.SeatWidthAttrName = subAttri.Name;
                    }
                }

                // The helper receives the full preloaded sets, so child lines, their stocks and
                // products are resolved without more queries.
                var transformToDetail = new OrderHelper.TransformTo.SubDetail
                {
                    mainDetailItem = mainDetailItem,
                    ltDetailAll = ltOrderDetailAll,
                    ltDetailStocksAll = ltDetailStocksAll,
                    ltStockAll = ltStocksAll,
                    ltProducAll = ltProducAll
                };

                // Child lines are split into four lists, one per buy type: 贈送_耗材, 租借_組合品, 加租_配件耗材
                // and 加購.
                entity.ltGifts = transformToDetail.ltSubDetails(Enums.OrderDetail.BuyType.贈送_耗材);
                entity.ltBundles = transformToDetail.ltSubDetails(Enums.OrderDetail.BuyType.租借_組合品);
                entity.ltSupplies = transformToDetail.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材);
                entity.ltAdditions = transformToDetail.ltSubDetails(Enums.OrderDetail.BuyType.加購);

                resObj.OrderObj.Details.List.Add(entity);
            }
        }

        /// <summary>
        /// Builds OemOrderObj for a Type.OEM packing. Unlike the OrderMain overload there is no
        /// store lookup, no COD flag and no parent/child grouping; every linked detail becomes one
        /// entry.
        /// </summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, OemOrderMain oemOrderMainObj)
        {
            //Get OrderDetail
            var orderDetailIds = await _packingDetailRepo.ReadOnly().Where(r => r.PackingId == packingMainObj.Id).Select(r => r.OrderDetailId).ToListAsync();

            // Restricted to live details of this OEM order that appear in the packing's detail id
            // list.
            var ltOemOrderDetailAll = await _oemOrderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == oemOrderMainObj.Id && orderDetailIds.Contains(r.Id)).ToListAsync();
            var ltOemDetailStocksAll = await _oemOrderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOemOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // OEM stocks come from the OEM stock service, not the stock service used by the other
            // two overloads.
            var ltOemStocksAll = await _oemStockService.GetStockByIds(ltOemDetailStocksAll.Select(o => o.StockId).ToList());

            var ltAttributesAll = await _productService.GetProductAttributes();

            resObj.OemOrderObj = ConvertHelper.Reflection<OemOrderMain, OemMainItem>(oemOrderMainObj);
            // The OEM delivery service is asked for the 出貨 address of this packing's order.
            resObj.OemOrderObj.Delivery = await _oemDeliveryService.GetDeliveryObj(packingMainObj.OrderMainId, Enums.OrderAddress.Type.出貨);
            resObj.OemOrderObj.List = new List<OemDetailItem>();
            // Entries are added in the order the query returned them and sorted only after the
            // loop.
            foreach (var mainDetailItem in ltOemOrderDetailAll)
            {
                OemDetailItem entity = new();
                ConvertHelper.Reflection<OemDetailItem, OemOrderDetail>(entity, mainDetailItem);

                if (entity.SeatWidthAttrId > 0)
                {
                    // OEM details match against attributes of type OEM座高, while the other two
                    // overloads use 座高.
                    var subAttri = ltAttributesAll.FirstOrDefault(o => o.EN_Type == (int)Enums.ProductAttributes.Type.OEM座高 && o.Id == entity.SeatWidthAttrId);
                    if (subAttri != null)
                    {
                        entity.SeatWidthAttrName = subAttri.Name;
                    }
                }

                // Empty by default; stays empty when no OEM stocks were found at all.
                entity.Stocks = new List<OemDetailStock>();
                if (ltOemStocksAll != null && ltOemStocksAll.Count > 0)
                {
                    // Link rows for this detail pick its stocks, which are then ordered by
                    // PropertyNo.
                    var ltShipStocks = ltOemDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList();
                    entity.Stocks = ltOemStocksAll
                                        .Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id))
                                        .Select(s => new OemDetailStock
                                        {
                                            StockId = s.Id,
                                            PropertyNo = s.PropertyNo,
                                        })
                                        .OrderBy(o => o.PropertyNo)
                                        .ToList();
                }

                resObj.OemOrderObj.List.Add(entity);
            }

            // Final order is by ProductName; LINQ OrderBy is stable, so lines with equal names
            // keep their query order.
            resObj.OemOrderObj.List = resObj.OemOrderObj.List.OrderBy(o => o.ProductName).ToList();
        }

        /// <summary>
        /// Builds SaleOrderObj for a Type.販售 packing the same way as the OEM overload, but with the
        /// sale repositories and the general stock service.
        /// </summary>
        private async Task GetPacking(PackingItem resObj, PackingMain packingMainObj, SaleOrderMain saleOrderMainObj)
        {
            //Get OrderDetail
            var orderDetailIds = await _packingDetailRepo.ReadOnly().Where(r => r.PackingId == packingMainObj.Id).Select(r => r.OrderDetailId).ToListAsync();

            // Only live lines of this sale order that are listed in the packing are loaded.
            var ltSaleOrderDetailAll = await _saleOrderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.OrderId == saleOrderMainObj.Id && orderDetailIds.Contains(r.Id)).ToListAsync();
            var ltSaleDetailStocksAll = await _saleOrderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltSaleOrderDetailAll.Select(o => o.Id).ToList().Contains(r.OrderDetailId)).ToListAsync();
            // Sale stocks are looked up through the same stock service as OrderMain packings.
            var ltStocksAll = await _stockService.GetStockByIds(ltSaleDetailStocksAll.Select(o => o.StockId).ToList());

            var ltAttributesAll = await _productService.GetProductAttributes();

            resObj.SaleOrderObj = ConvertHelper.Reflection<SaleOrderMain, SaleMainItem>(saleOrderMainObj);
            // The sale delivery lookup takes only the order id, with no address type.
            resObj.SaleOrderObj.Delivery = await _saleOrderService.GetDeliveryObj(packingMainObj.OrderMainId);
            resObj.SaleOrderObj.List = new List<SaleDetailItem>();
            foreach (var mainDetailItem in ltSaleOrderDetailAll)
            {
                SaleDetailItem entity = new();
                ConvertHelper.Reflection<SaleDetailItem, SaleOrderDetail>(entity, mainDetailItem);

                if (entity.SeatWidthAttrId > 0)
                {
                    // Seat width for sale lines uses the same 座高 attribute type as OrderMain
                    // lines.
                    var subAttri = ltAttributesAll.FirstOrDefault(o => o.EN_Type == (int)Enums.ProductAttributes.Type.座高 && o.Id == entity.SeatWidthAttrId);
                    if (subAttri != null)
                    {
                        entity.SeatWidthAttrName = subAttri.Name;
                    }
                }

                // Empty by default so the list is never null, even without stock links.
                entity.Stocks = new List<SaleDetailStock>();
                if (ltStocksAll != null && ltStocksAll.Count > 0)
                {
                    // Stock ids linked to this detail select its stock records, sorted by
                    // PropertyNo.
                    var ltShipStocks = ltSaleDetailStocksAll.Where(o => o.OrderDetailId == entity.Id).ToList();
                    entity.Stocks = ltStocksAll
                                        .Where(s => ltShipStocks.Select(o => o.StockId).Contains(s.Id))
                                        .Select(s => new SaleDetailStock
                                        {
                                            StockId = s.Id,
                                            PropertyNo = s.PropertyNo,
                                        })
                                        .OrderBy(o => o.PropertyNo)
                                        .ToList();
                }

                resObj.SaleOrderObj.List.Add(entity);
            }

            // Entries end up sorted by ProductName, with ties kept in query order.
            resObj.SaleOrderObj.List = resObj.SaleOrderObj.List.OrderBy(o => o.ProductName).ToList();
        }
        #endregion

        /// <summary>
        /// Create
        /// </summary>
        /// <param name="orderMainId"></param>
        /// <param name="scheduleDate"></param>
        /// <param name="enCarryBed"></param>
        /// <param name="modifierId"></param>
        /// <returns></returns>
        public async Task<PackingMain> Create(long orderMainId, DateTime scheduleDate, Enums.Packing.CarryBed enCarryBed, long modifierId)
        {
            // A new number is drawn from the Packing sequence before the row exists, under the
            // modifier's id.
            var packingNum = await _sequenceService.GetNum(Enums.Sequence.Type.Packing, modifierId);

            // Always a Type.一般 packing in the 未出貨 status with a fixed memo; ShippingDate is not
            // set, and no PackingDetail rows are added here.
            var obj = new PackingMain
            {
                EN_Type = (int)Enums.Packing.Type.一般,
                OrderMainId = orderMainId,
                PackingNum = packingNum,
                ScheduleDate = scheduleDate,
                EN_Status = (int)Enums.Packing.Status.未出貨,
                Is_CarryBed = (int)enCarryBed,
                Memo = "訂單轉出貨單"
            };

            // The entity returned by AddAsync replaces the local object and is what the caller
            // receives.
            obj = await _packingMainRepo.AddAsync(obj, modifierId);

            return obj;
        }
    }
}
