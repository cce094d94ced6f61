/*
 * Serves the admin side's OEM operations over EF Core repositories: product and seat-width
 * attribute lookups, freight pricing by zip code, billing lists for shipments, take-backs,
 * cleaning and repairs, invoice objects built from those lists, verification flag updates and soft
 * deletion of recycle orders. GetFreights is the shared core: it flattens a market's freight
 * types, rates and areas into one row per zip code, and HandleFreightage, GetFreightAreaId,
 * HandleRecycleFreightage and GetShipmentBillList all search those rows. A caller first fetches a
 * bill list and then hands it to the matching Get...InvoiceObj method, which groups it into
 * invoice lines. Reads use ReadOnly() queries, while methods that change rows load them through
 * the tracking repository and save with a modifier id.
 */
using ZendeVio.Admin.Interfaces;
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Oem;
using static ZendeVio.Admin.Models.Oem.Report;
using static ZendeVio.Admin.Models.Oem.Report.OemBill;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Oem;
using static ZendeVio.Core.Enums.Product;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.ProductAttributes;
using ListItem = ZendeVio.Core.Models.ProductAttributes.ListItem;
using Market = ZendeVio.Core.Entities.Market;
using PostCode = ZendeVio.Core.Models.PostCode;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Transactions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Admin.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected repositories and services, so each call
    /// queries the database afresh and calls do not depend on one another.
    /// </summary>
    public class OemService : IOemService
    {
        private readonly IRepository<OemProductMain> _productRepo;
        private readonly IRepository<ZendeVio.Core.Entities.ProductAttributes> _productAttributesRepo;
        private readonly IRepository<OemFreightArea> _freightAreaRepo;
        private readonly IRepository<OemFreightType> _freightTypeRepo;
        private readonly IRepository<OemFreight> _freightRepo;
        private readonly IRepository<OemOrderMain> _orderMainRepo;
        /// <summary>
        /// The V-prefixed repositories back list and report rows; in this class they are only
        /// queried through ReadOnly() and never written.
        /// </summary>
        private readonly IRepository<VShipMainList> _shipMainListRepo;
        private readonly IRepository<VRecycleMainList> _recycleMainListRepo;
        private readonly IRepository<VOemStockEventReport> _stockEventReportRepo;
        private readonly IRepository<VOemStockRepairingReport> _stockRepairingReportRepo;
        private readonly IRepository<OemOrderDetail> _orderDetailRepo;
        private readonly IRepository<OemOrderDetailStock> _orderDetailStockRepo;
        private readonly IRepository<OemStock> _stockRepo;
        private readonly IRepository<RecycleDetail> _recycleDetailRepo;
        private readonly IRepository<RecycleDetailStock> _recycleDetailStockRepo;
        private readonly IRepository<OemCharge> _oemChargeRepo;
        private readonly IRepository<OemStockEventLog> _stockEventLogRepo;
        private readonly IRepository<OemStockRepairing> _stockRepairingRepo;
        private readonly IRepository<PackingMain> _packingMainRepo;
        private readonly IRepository<RecycleMain> _recycleMainRepo;
        private readonly ISysConfigService _sysConfigService;
        private readonly IReportHelperService _reportHelperService;

        public OemService(IRepository<OemProductMain> productRepo, IRepository<ZendeVio.Core.Entities.ProductAttributes> productAttributesRepo, IRepository<OemFreightArea> freightAreaRepo, IRepository<OemFreightType> freightTypeRepo, IRepository<OemFreight> freightRepo, IRepository<OemOrderMain> orderMainRepo, IRepository<VShipMainList> shipMainListRepo, IRepository<VRecycleMainList> recycleMainListRepo, IRepository<VOemStockEventReport> stockEventReportRepo, IRepository<VOemStockRepairingReport> stockRepairingReportRepo, IRepository<OemOrderDetail> orderDetailRepo, IRepository<OemOrderDetailStock> orderDetailStockRepo, IRepository<OemStock> stockRepo, IRepository<RecycleDetail> recycleDetailRepo, IRepository<RecycleDetailStock> recycleDetailStockRepo, IRepository<OemCharge> oemChargeRepo, IRepository<OemStockEventLog> stockEventLogRepo, IRepository<OemStockRepairing> stockRepairingRepo, IRepository<PackingMain> packingMainRepo, IRepository<RecycleMain> recycleMainRepo, ISysConfigService sysConfigService, IReportHelperService reportHelperService)
        {
            _productRepo = productRepo;
            _productAttributesRepo = productAttributesRepo;
            _freightAreaRepo = freightAreaRepo;
            _freightTypeRepo = freightTypeRepo;
            _freightRepo = freightRepo;
            _orderMainRepo = orderMainRepo;
            _shipMainListRepo = shipMainListRepo;
            _recycleMainListRepo = recycleMainListRepo;
            _stockEventReportRepo = stockEventReportRepo;
            _stockRepairingReportRepo = stockRepairingReportRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderDetailStockRepo = orderDetailStockRepo;
            _stockRepo = stockRepo;
            _recycleDetailRepo = recycleDetailRepo;
            _recycleDetailStockRepo = recycleDetailStockRepo;
            _oemChargeRepo = oemChargeRepo;
            _stockEventLogRepo = stockEventLogRepo;
            _stockRepairingRepo = stockRepairingRepo;
            _packingMainRepo = packingMainRepo;
            _recycleMainRepo = recycleMainRepo;
            _sysConfigService = sysConfigService;
            _reportHelperService = reportHelperService;
        }

        /// <summary>
        /// Returns non-deleted products whose ids are in the given list; a null status skips the
        /// status test, otherwise the enum is compared as its int value. Ids with no matching row
        /// are simply absent, and an empty id list gives an empty result.
        /// </summary>
        public async Task<List<OemProductMain>> GetProductList(List<long> productMainIds, Status? status = null)
        {
            return await _productRepo.ReadOnly().Where(r => productMainIds.Contains(r.Id) && r.DeleteDatetime == null && (status == null || r.Status == (int)status)).ToListAsync();
        }

        /// <summary>
        /// A null enType returns attributes of every type; in all cases only rows that are not
        /// deleted and have EN_Status 1 are kept.
        /// </summary>
        public async Task<List<ZendeVio.Core.Entities.ProductAttributes>> GetProductAttributes(ZendeVio.Core.Enums.ProductAttributes.Type? enType)
        {
            return await _productAttributesRepo.ReadOnly().Where(r => (enType == null || r.EN_Type == (int)enType) && r.DeleteDatetime == null && r.EN_Status == 1).ToListAsync();
        }

        /// <summary>
        /// StockQty counts stocks whose SeatWidthAttrId equals the attribute id, whatever the
        /// attribute type, and is 0 when no stock list is passed. Example: attributes A (Sort 2)
        /// and B (Sort 1) with three stocks on A give B with 0 first, then A with 3.
        /// </summary>
        public async Task<List<ListItem>> GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type? enType, List<OemStock> ltStockAll = null)
        {
            List<ZendeVio.Core.Entities.ProductAttributes> ltAttrs = await GetProductAttributes(enType);

            return ltAttrs.Select(o => new ListItem()
            {
                Id = o.Id,
                Sort = o.Sort,
                Name = o.Name,
                StockQty = ltStockAll != null ? ltStockAll.Count(s => s.SeatWidthAttrId == o.Id) : 0,
            }).OrderBy(o => o.Sort).ThenBy(o => o.Name).ToList();
        }

        /// <summary>
        /// The category list comes from system configuration on every call; the result is true only
        /// when categoryId is one of its entries.
        /// </summary>
        public async Task<bool> IsWheelchair(long categoryId)
        {
            List<long> categoryIds = await _sysConfigService.GetOemCategoryIds_Wheelchair();

            return categoryIds.Contains(categoryId);
        }

        /// <summary>
        /// Returns null when the product is missing, soft-deleted or not in status 上架.
        /// </summary>
        public async Task<OemProductMain> GetProductMain(long productMainId)
        {
            return await _productRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == productMainId && r.DeleteDatetime == null && r.Status == (int)Status.上架);
        }

        /// <summary>
        /// Callers must handle null, not an empty list: null comes back when the product is not
        /// found as 上架 or its category is not in the configured list. Otherwise the 座寬 attributes
        /// are returned with stock counts from ltStockAll.
        /// </summary>
        public async Task<List<ListItem>> GetltSeatWidthAttrs(long productMainId, List<OemStock> ltStockAll = null)
        {
            OemProductMain productMain = await GetProductMain(productMainId);
            if (productMain != null && await IsWheelchair(productMain.CategoryId))
            {
                return await GetltAttributes(ZendeVio.Core.Enums.ProductAttributes.Type.座寬, ltStockAll);
            }
            
            return null;
        }

        /// <summary>
        /// Changes the Freightage of the passed details in place and returns the same list object.
        /// Each detail gets the full rate of its product's freight type for the zip; no quantity is
        /// applied.
        /// </summary>
        public async Task<List<OemOrderDetail>> HandleFreightage(long marketId, string zipCode, List<OemOrderDetail> ltDetails)
        {
            // Loads the non-deleted products referenced by the details in one query so the loop
            // below can match them in memory.
            List<OemProductMain> ltProducts = await _productRepo.Where(r => r.DeleteDatetime == null && ltDetails.Select(o => o.ProductId).Contains(r.Id)).ToListAsync();
            foreach(OemOrderDetail p in ltDetails)
            {
                // Every detail starts at 0, so a blank zip, a market with no freight rows or a
                // detail whose product is missing all leave a zero freight.
                p.Freightage = 0;
            }

            // A null or empty zip skips pricing entirely and raises no error.
            if (zipCode != null && zipCode.Length > 0)
            {
                // When the market has no freight rows at all, the details keep 0 instead of
                // raising FreightAreaError.
                List<FreightObj> cnt = await GetFreights(marketId);
                if (cnt != null && cnt.Count > 0)
                {
                    List<FreightObj> list = cnt.Where(o => o.Zip == zipCode).ToList();
                    // Reached when the market has freight rows but none for this zip; the whole
                    // call fails and no detail is priced.
                    if (list == null || list.Count == 0) //查無地區
                    {
                        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);
                    }

                    foreach (OemOrderDetail detailItem in ltDetails)
                    {
                        // A detail whose product was not loaded (deleted or unknown id) keeps its
                        // zero freight and does not raise.
                        OemProductMain productObj = ltProducts.FirstOrDefault(o=>o.Id == detailItem.ProductId);
                        if (productObj != null) //先找出 productMain 再依 freightTypeId 找出 freight ，再把金額帶回訂單明細
                        {
                            // Several rows can match when the zip appears in more than one area or
                            // rate for the same freight type; the highest rate wins. Example: zip
                            // listed in areas charging 100 and 150 for type 3 gives 150.
                            FreightObj dt = list.Where(o => o.TypeId == productObj.FreightTypeId).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            if (dt == null)
                            {
                                // Raised when the zip exists for the market but not under this
                                // product's freight type.
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError); //查無地區                        
                            }
                            detailItem.Freightage = dt.Freightage;
                        }
                    }
                }
            }

            return ltDetails;
        }

        /// <summary>
        /// Builds one FreightObj per combination of active type, rate row of that type, active area
        /// that the rate points to, and zip code in that area. Rate rows are loaded for every
        /// market and only narrowed by matching type ids in memory.
        /// </summary>
        public async Task<List<FreightObj>> GetFreights(long marketId)
        {
            // Types and areas are limited to the market and to status 上架, so rates pointing to
            // inactive areas or types produce no rows.
            List<OemFreightType> ltFreightTypes = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == (int)Core.Enums.FreightType.Status.上架 && r.MarketId == marketId).ToListAsync();
            List<OemFreight> ltFreights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();
            List<OemFreightArea> ltFreightAreas = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == (int)Core.Enums.FreightArea.Status.上架 && r.MarketId == marketId).OrderBy(r => r.Name).ToListAsync();

            List<FreightObj> tempList = new List<FreightObj>();
            // Rows come out in the order the types and rates were read and, per rate, areas in
            // name order; FirstOrDefault callers such as GetFreightAreaId depend on this order.
            // Example: type T with a rate to area A1 (zips 100, 101) and one to A2 (zip 200)
            // yields three rows.
            foreach(OemFreightType type in ltFreightTypes) //貨運 type
            {
                foreach(OemFreight freight in ltFreights.Where(o => o.TypeId == type.Id)) //freight
                {
                    foreach (OemFreightArea area in ltFreightAreas.Where(o=>o.Id == freight.AreaId)) //area
                    {
                        // ZipCodes holds a JSON array of PostCode; a null column is read as "[]"
                        // and a null deserialization result as an empty list, so such an area adds
                        // no rows.
                        foreach(PostCode pc in JsonHelper.Deserialize<List<PostCode>>(area.ZipCodes ?? "[]") ?? new List<PostCode>()) //針對郵遞區號拆成多組進行比對
                        {
                            tempList.Add(new FreightObj()
                            {
                                TypeId = type.Id,
                                TypeName = type.Name,
                                Freightage = freight.Freightage,
                                AreaId = area.Id,
                                AreaName = area.Name,
                                ModelNo = area.ModelNo,
                                Zip = pc.Zip,
                            });
                        }
                    }
                }
            }

            return tempList;
        }

        /// <summary>
        /// Returns the AreaId of the first row for the zip across all freight types, so a zip
        /// listed in several areas resolves to whichever comes first from GetFreights. -1 means a
        /// blank zip or no area for it in this market.
        /// </summary>
        public async Task<long> GetFreightAreaId(long marketId, string zip)
        {
            if (zip != null && zip.Length > 0)
            {
                List<FreightObj> cnt = await GetFreights(marketId);
                if (cnt != null)
                {
                    FreightObj obj = cnt.FirstOrDefault(o => o.Zip == zip);
                    if (obj != null)
                    {
                        return obj.AreaId;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns one amount for the whole take-back rather than per product: the highest rate for
        /// the zip among the freight types used by the products. Example: products of types 1 and 2
        /// with zip rates 80 and 120 give 120.
        /// </summary>
        public async Task<decimal> HandleRecycleFreightage(long marketId, string zipCode, List<long> productIds)
        {
            Velvevio.Debug.AppendLog("=============== OemService.HandleRecycleFreightage ===============");

            // Stays 0 when the zip is blank, no product ids are given or the market has no freight
            // rows.
            decimal freightage = default;
            if (zipCode != null && zipCode.Length > 0)
            {
                Velvevio.Debug.AppendLog("marketId: " + marketId);
                Velvevio.Debug.AppendLog("zipCode: " + zipCode);

                if (productIds != null && productIds.Count > 0)
                {
                    Velvevio.Debug.AppendLog("productIds: " + JsonHelper.ToJson(productIds));

                    // Unknown or deleted product ids drop out here; if none remain, no freight row
                    // can match below and FreightAreaError is thrown.
                    List<OemProductMain> ltProducts = await _productRepo.Where(r => r.DeleteDatetime == null && productIds.Contains(r.Id)).ToListAsync();
                    List<FreightObj> cnt = await GetFreights(marketId);
                    if (cnt != null && cnt.Count > 0)
                    {                        
                        Velvevio.Debug.AppendLog(JsonHelper.ToJson(cnt));

                        // Matches on both the zip and membership of the row's TypeId in the
                        // products' freight types, then takes the largest Freightage.
                        FreightObj list = cnt.Where(o => o.Zip == zipCode && ltProducts.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                        if (list == null)
                        {
                            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError); //查無地區                        
                        }

                        freightage = list.Freightage;
                    }
                }
            }

            return freightage;
        }

        /// <summary>
        /// Loads through the tracking repository so the caller can change the returned order and
        /// save it; a missing or soft-deleted order raises NotFound.
        /// </summary>
        public async Task<OemOrderMain> CheckAndGetOemOrderMain(long id)
        {
            OemOrderMain orderMain = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMain == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return orderMain;
        }

        /// <summary>
        /// Same lookup and NotFound rule as CheckAndGetOemOrderMain, but the query is ReadOnly(),
        /// for callers that only read the order.
        /// </summary>
        public async Task<OemOrderMain> CheckAndReadOemOrderMain(long id)
        {
            OemOrderMain orderMain = await _orderMainRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMain == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            return orderMain;
        }

        /// <summary>
        /// Sets EN_Verified on records chosen by ChargeType: ChargeTypeId is a stock event log id
        /// for 清消, a packing id for 出貨, a recycle id for 收回 and a repairing id for 維修; other types
        /// are ignored. Ids without a row are skipped silently.
        /// </summary>
        public async Task ChangeVerified(List<UpdateVerified> postData, Core.Enums.Report.Verified enVerified, long modifierId)
        {
            try
            {
                Velvevio.Debug.AppendLog(JsonHelper.ToJson(postData));
                if (postData != null && postData.Count > 0)
                {
                    // Each charge type group is saved with its own UpdateRangeAsync call and no
                    // shared transaction, so when a later group fails the earlier groups stay
                    // saved; the exception is logged and rethrown.
                    List<IGrouping<short, UpdateVerified>> ltTypes = postData.GroupBy(o => o.ChargeType).ToList();
                    foreach (IGrouping<short, UpdateVerified> item in ltTypes)
                    {
                        if (item.Key == (int)ChargeType.清消)
                        {
                            List<OemStockEventLog> ltStockEventLogs = await _stockEventLogRepo.Where(r => item.ToList().Select(o => o.ChargeTypeId).Contains(r.Id)).ToListAsync();                            
                            foreach (OemStockEventLog detail in ltStockEventLogs)
                            {
                                detail.EN_Verified = (int)enVerified;
                            }

                            await _stockEventLogRepo.UpdateRangeAsync(ltStockEventLogs, modifierId);
                        }
                        else if (item.Key == (int)ChargeType.出貨)
                        {
                            List<PackingMain> ltPackingMains = await _packingMainRepo.Where(r => item.ToList().Select(o => o.ChargeTypeId).Contains(r.Id)).ToListAsync();
                            foreach (PackingMain packing in ltPackingMains)
                            {
                                packing.EN_Verified = (int)enVerified;
                            }

                            await _packingMainRepo.UpdateRangeAsync(ltPackingMains, modifierId);
                        }
                        else if(item.Key == (int)ChargeType.收回)
                        {
                            List<RecycleMain> ltRecycleMains = await _recycleMainRepo.Where(r => item.ToList().Select(o => o.ChargeTypeId).Contains(r.Id)).ToListAsync();
                            foreach (RecycleMain recycle in ltRecycleMains)
                            {
                                recycle.EN_Verified = (int)enVerified;
                            }

                            await _recycleMainRepo.UpdateRangeAsync(ltRecycleMains, modifierId);
                        }
                        else if (item.Key == (int)ChargeType.維修)
                        {
                            List<OemStockRepairing> ltStockRepairings = await _stockRepairingRepo.Where(r => item.ToList().Select(o => o.ChargeTypeId).Contains(r.Id)).ToListAsync();
                            foreach (OemStockRepairing repairing in ltStockRepairings)
                            {
                                repairing.EN_Verified = (int)enVerified;
                            }

                            await _stockRepairingRepo.UpdateRangeAsync(ltStockRepairings, modifierId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }            
        }

        /// <summary>
        /// Merges 出貨 rows from the shipment list view and 收回 rows from the recycle list view into
        /// one list, each carrying its freight names and stock items. MarketId -1 means every
        /// market and Verified -1 means either state.
        /// </summary>
        public async Task<List<ResultItem>> GetShipmentBillList(Query postBody)
        {
            try
            {
                List<ResultItem> entities = new List<ResultItem>();
                // Freight rows are loaded only for postBody.MarketId, so freight names are filled
                // only for items whose zip, type and area match a row of that market id.
                List<FreightObj> ltFreightAll = await GetFreights(postBody.MarketId);

                //出貨單
                var queryPacking = _shipMainListRepo.ReadOnly().Where(r => r.EN_PackingType == (int)Core.Enums.Packing.Type.代工
                    && (postBody.MarketId == -1 || r.OemMarketId == postBody.MarketId)
                    && ((r.EN_Status == (int)Core.Enums.Packing.Status.已出貨 && r.ReceivedDate >= postBody.StartDate && r.ReceivedDate < ((DateTime)postBody.EndDate).AddDays(1)) ||
                    (r.EN_Status == (int)Core.Enums.Packing.Status.申請出貨中止 || r.EN_Status == (int)Core.Enums.Packing.Status.確認出貨中止) && r.ScheduleDate >= postBody.StartDate && r.ScheduleDate < ((DateTime)postBody.EndDate).AddDays(1))
                    && (postBody.Verified == -1 || r.EN_Verified == postBody.Verified)
                ).Select(r => new ResultItem()
                {
                    ChargeType = ChargeType.出貨,
                    IsCancel = r.EN_Status == (int)Core.Enums.Packing.Status.已出貨 ? false : true,
                    ChargeTypeId = r.Id,
                    ChargeTypeNum = r.PackingNum,
                    OrderMainId = r.OrderMainId,
                    MarketId = (long)r.OemMarketId,
                    ScheduleDate = r.ScheduleDate,
                    EventDate = r.EN_Status == (int)Core.Enums.Packing.Status.已出貨 ? ((DateTime)r.ReceivedDate).Date : ((DateTime)r.ScheduleDate).Date,
                    Receiver = r.Receiver,
                    ZipCode = r.ZipCode,
                    FreightTypeId = r.OemFreightTypeId,
                    FreightAreaId = r.OemFreightAreaId,
                    FreightTypeName = "",
                    FreightAreaName = "",
                    FreightModelNo = "",
                    Charge = r.OemFreightage, 
                    Qty = 1,
                    EN_Verified = r.EN_Verified,
                    Memo = r.Memo
                });
                // Writes the SQL generated for the packing query to the debug log before it runs.
                Velvevio.Debug.AppendLog(queryPacking.ToQueryString() + "\r\n", false);

                // The date window includes the whole EndDate day by comparing with less than
                // EndDate plus one day, so equal start and end dates select that full day. Shipped
                // rows are dated by ReceivedDate, while 申請出貨中止 and 確認出貨中止 rows are dated by
                // ScheduleDate and flagged IsCancel.
                List<ResultItem> ltPackingAll = await queryPacking.ToListAsync();
                if (ltPackingAll != null && ltPackingAll.Count > 0)
                {
                    // Order details for all packings are fetched in one query, then stocks are
                    // joined through the order detail stock rows; the per-packing split happens in
                    // memory below.
                    List<OemOrderDetail> ltOrderDetailAll = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltPackingAll.Select(o => o.OrderMainId).Contains(r.OrderId)).ToListAsync();
                    // Each StockItem's OrderDetailId holds the order detail id, which the loop
                    // uses to assign stocks; the list is sorted by product, seat width attribute
                    // and property number, and that order carries into each item.
                    var ltStockAll = await (
                            from stock in _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                            join detailStock in _orderDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltOrderDetailAll.Select(o => o.Id).Contains(r.OrderDetailId))
                            on stock.Id equals detailStock.StockId
                            select new StockItem() { StockId = stock.Id, ProductId = stock.ProductId, PropertyNo = stock.PropertyNo, SeatWidthAttrId = stock.SeatWidthAttrId, OrderDetailId = detailStock.OrderDetailId }
                        )
                        .OrderBy(o => o.ProductId)
                        .ThenBy(o => o.SeatWidthAttrId)
                        .ThenBy(o => o.PropertyNo)
                        .ToListAsync();

                    foreach (ResultItem item in ltPackingAll)
                    {
                        // Names come from the first freight row matching zip, type and area;
                        // without one they stay as empty strings.
                        FreightObj freight = ltFreightAll.FirstOrDefault(o => o.Zip == item.ZipCode && o.TypeId == item.FreightTypeId && o.AreaId == item.FreightAreaId);
                        if (freight != null)
                        {
                            item.FreightTypeName = freight.TypeName;
                            item.FreightAreaName = freight.AreaName;
                            item.FreightModelNo = freight.ModelNo;
                        }

                        // Stocks are gathered from every detail of the order, so when two packings
                        // share an order both receive the same full stock list.
                        List<OemOrderDetail> ltOrderDetails = ltOrderDetailAll.Where(o => o.OrderId == item.OrderMainId).ToList();
                        item.Stocks = ltStockAll.Where(o => ltOrderDetails.Select(p => p.Id).Contains(o.OrderDetailId)).ToList();
                    }

                    entities.AddRange(ltPackingAll);
                }

                //回收單
                var queryRecycle = _recycleMainListRepo.ReadOnly().Where(r => r.EN_RecycleType == (int)Core.Enums.Recycle.Type.代工 && (postBody.MarketId == -1 || r.OemMarketId == postBody.MarketId) && r.ScheduleDate >= postBody.StartDate && r.ScheduleDate < ((DateTime)postBody.EndDate).AddDays(1) && (r.EN_Status == (int)Core.Enums.Recycle.Status.已回收 || r.EN_Status == (int)Core.Enums.Recycle.Status.申請中止回收 || r.EN_Status == (int)Core.Enums.Recycle.Status.確認中止回收)
                    && (postBody.Verified == -1 || r.EN_Verified == postBody.Verified)    
                ).Select(r => new ResultItem()
                {
                    ChargeType = ChargeType.收回,
                    IsCancel = r.EN_Status == (int)Core.Enums.Recycle.Status.已回收 ? false : true,
                    ChargeTypeId = r.Id,
                    ChargeTypeNum = r.RecycleNum,
                    OrderMainId = r.OrderMainId,
                    MarketId = (long)r.OemMarketId,
                    ScheduleDate = ((DateTime)r.ScheduleDate).Date,
                    EventDate = (r.EN_Status == (int)Core.Enums.Recycle.Status.已回收 && r.ScheduleDate != null) ? ((DateTime)r.ScheduleDate).Date : ((DateTime)r.ApplyDate).Date,
                    Receiver = r.Receiver,
                    ZipCode = r.ZipCode,
                    FreightTypeId = r.FreightTypeId,
                    FreightAreaId = r.FreightAreaId,
                    FreightTypeName = "",
                    FreightAreaName = "",
                    FreightModelNo = "",
                    Charge = r.Freightage,
                    Qty = 1,
                    EN_Verified = r.EN_Verified,
                    Memo = r.Memo
                });
                Velvevio.Debug.AppendLog(queryRecycle.ToQueryString() + "\r\n", false);

                // Recycle rows are all dated by ScheduleDate, including 申請中止回收 and 確認中止回收 ones,
                // which are flagged IsCancel. EventDate uses ScheduleDate only for 已回收 rows that
                // have one and ApplyDate otherwise.
                List<ResultItem> ltRecycleAll = await queryRecycle.ToListAsync();
                if (ltRecycleAll != null && ltRecycleAll.Count > 0)
                {
                    // Recycle details are keyed by the recycle id (ChargeTypeId), not by the order
                    // as with packings, so each recycle gets only its own lines.
                    List<RecycleDetail> ltRecycleDetailAll = await _recycleDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltRecycleAll.Select(o => o.ChargeTypeId).Contains(r.RecycleId)).ToListAsync();
                    // OrderDetailId of each StockItem here holds the recycle detail id, reusing
                    // the same field for the per-recycle split below.
                    var ltStockAll = await (
                            from stock in _stockRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                            join detailStock in _recycleDetailStockRepo.ReadOnly().Where(r => r.DeleteDatetime == null && ltRecycleDetailAll.Select(o => o.Id).Contains(r.RecycleDetailId))
                            on stock.Id equals detailStock.StockId
                            select new StockItem() { StockId = stock.Id, ProductId = stock.ProductId, PropertyNo = stock.PropertyNo, SeatWidthAttrId = stock.SeatWidthAttrId, OrderDetailId = detailStock.RecycleDetailId }
                        )
                        .OrderBy(o => o.ProductId)
                        .ThenBy(o => o.SeatWidthAttrId)
                        .ThenBy(o => o.PropertyNo)
                        .ToListAsync();

                    foreach (ResultItem item in ltRecycleAll)
                    {
                        // Same freight name rule as for packings: empty strings remain when no row
                        // of the loaded market matches.
                        FreightObj freight = ltFreightAll.FirstOrDefault(o => o.Zip == item.ZipCode && o.TypeId == item.FreightTypeId && o.AreaId == item.FreightAreaId);
                        if (freight != null)
                        {
                            item.FreightTypeName = freight.TypeName;
                            item.FreightAreaName = freight.AreaName;
                            item.FreightModelNo = freight.ModelNo;
                        }

                        List<RecycleDetail> ltRecycleDetails = ltRecycleDetailAll.Where(o => o.RecycleId == item.ChargeTypeId).ToList();
                        item.Stocks = ltStockAll.Where(o => ltRecycleDetails.Select(p => p.Id).Contains(o.OrderDetailId)).ToList();
                    }

                    entities.AddRange(ltRecycleAll);
                }

                // The merged list is sorted by EventDate, then by the numeric ChargeType value, so
                // on the same day the charge type with the lower enum value comes first.
                return entities.OrderBy(o => o.EventDate).ThenBy(o => o.ChargeType).ToList();
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Lists Release stock events as 清消 charges within the inclusive date window. There is no
        /// order or receiver, so OrderMainId is -1 and Receiver and FreightAreaName are "--".
        /// </summary>
        public async Task<List<ResultItem>> GetCleanBillList(Query postBody)
        {
            try
            {
                var query = _stockEventReportRepo.ReadOnly().Where(r =>
                    r.EN_EventType == (int)Velvevio.Enums.StockEventLog.EventType.Release
                    && (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
                    && r.EventDate >= postBody.StartDate && r.EventDate < postBody.EndDate.AddDays(1)
                    && (postBody.Verified == -1 || r.EN_Verified == postBody.Verified)
                ).Select(r => new ResultItem()
                {
                    ChargeType = ChargeType.清消,
                    ChargeTypeId = r.Id,
                    OrderMainId = -1,
                    MarketId = r.MarketId,
                    EventDate = r.EventDate.Date,
                    Receiver = "--",
                    FreightAreaName = "--",
                    ModelNo = r.ModelNo,
                    ChargeName = r.ChargeName,
                    Charge = r.Charge,
                    Qty = 1,
                    EN_Verified = r.EN_Verified,
                    PropertyNo = r.PropertyNo,
                    ProductName = r.ProductName,
                    ProductCode = r.ProductCode
                });
                Velvevio.Debug.AppendLog(query.ToQueryString() + "\r\n", false);

                List<ResultItem> list = await query.ToListAsync();

                // Sorting in memory after the query puts the list in a fixed order by date, charge
                // type, model number, product name and property number.
                return list.OrderBy(o => o.EventDate).ThenBy(o => o.ChargeType).ThenBy(o => o.ModelNo).ThenBy(o => o.ProductName).ThenBy(o => o.PropertyNo).ToList();
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Only repair rows that are not deleted and cost more than 0 are billed, filtered by
        /// RepaireDate over the inclusive date window.
        /// </summary>
        public async Task<List<RepairItem>> GetRepairBillList(Query postBody)
        {
            try
            {
                var query = _stockRepairingReportRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Cost > 0
                    && (postBody.MarketId == -1 || r.MarketId == postBody.MarketId)
                    && r.RepaireDate >= postBody.StartDate
                    && r.RepaireDate < postBody.EndDate.AddDays(1)
                    && (postBody.Verified == -1 || r.EN_Verified == postBody.Verified)
                );
                Velvevio.Debug.AppendLog(query.ToQueryString() + "\r\n", false);

                List<VOemStockRepairingReport> ltRecords = await query.ToListAsync();

                List<RepairItem> list = new List<RepairItem>();
                foreach (var item in ltRecords)
                {
                    RepairItem one = new RepairItem();
                    // Each view row is copied into a new RepairItem through
                    // ConvertHelper.Reflection.
                    ConvertHelper.Reflection(one, item);

                    list.Add(one);
                }

                // Id is the final sort key, so repairs that tie on date, product and property
                // number still come out in a fixed order.
                return list.OrderBy(o => o.RepaireDate).ThenBy(o => o.ProductName).ThenBy(o => o.PropertyNo).ThenBy(o => o.Id).ToList();
            }
            catch (Exception ex)
            {
                Velvevio.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Drops cancelled items and groups the rest by charge type, freight type name and area
        /// name, with Qty counting the items. ReceivedAmt is the first item's Charge, a per-unit
        /// amount rather than a total. Example: three shipments of one type and area at 100 each
        /// give Qty 3 and ReceivedAmt 100. Items whose names stayed empty share one group.
        /// </summary>
        public InvoiceObj GetShipmentBillInvoiceObj(List<ResultItem> entities, Market market)
        {
            List<InvoiceItem> list = entities.Where(o=>!o.IsCancel).GroupBy(o => new { o.ChargeType, o.FreightTypeName, o.FreightAreaName }).Select(g => new InvoiceItem()
            {
                ChargeType = g.Key.ChargeType,
                ProductCode = g.Key.FreightAreaName + "-" + g.Key.FreightTypeName,
                ChargeName = g.First().FreightTypeId + "." + g.First().FreightAreaId,
                ModelNo = g.First().FreightModelNo,
                Qty = g.Sum(o => o.Qty),
                ReceivedAmt = g.First().Charge,
            })
            .OrderBy(o => o.ModelNo).ThenBy(o => o.ChargeName).ThenBy(o => o.ProductCode).ThenBy(o => o.ChargeType)
            .ToList();

            // Buyer details for the market come from the report helper.
            InvoiceBuyer buyer = _reportHelperService.SetInvoiceBuyer(market);

            InvoiceObj invoice = new InvoiceObj();
            // The year part is the current four-digit year minus 1911, followed by the month and
            // day as two-digit values separated by dots.
            invoice.ApplyDate = (DateTime.Today.Year - 1911).ToString() + DateTime.Today.ToString(".MM.dd");
            invoice.Buyer = buyer;
            invoice.List = list;
            return invoice;
        }

        /// <summary>
        /// Groups every entity by charge type, ChargeName and ModelNo, with no cancel filter, since
        /// clean bill items never set IsCancel. Qty counts the items and ReceivedAmt is the first
        /// item's Charge. The list is not sorted, so lines follow the order in which each group
        /// first appears in the input.
        /// </summary>
        public InvoiceObj GetCleanBillInvoiceObj(List<ResultItem> entities, Market market)
        {
            List<InvoiceItem> list = entities.GroupBy(o => new { o.ChargeType, o.ChargeName, o.ModelNo }).Select(g => new InvoiceItem()
            {
                ChargeType = g.Key.ChargeType,
                ProductCode = "--",
                ModelNo = g.Key.ModelNo,
                ChargeName = g.Key.ChargeName,
                Qty = g.Sum(o => o.Qty),
                ReceivedAmt = g.First().Charge,
            })
            .ToList();

            InvoiceBuyer buyer = _reportHelperService.SetInvoiceBuyer(market);

            InvoiceObj invoice = new InvoiceObj();
            invoice.ApplyDate = (DateTime.Today.Year - 1911).ToString() + DateTime.Today.ToString(".MM.dd");
            invoice.Buyer = buyer;
            invoice.List = list;
            return invoice;
        }

        /// <summary>
        /// Bills all repairs as one 維修 line with Qty 1 and the summed Cost; for example, costs of
        /// 300 and 200 give a single line of 500. An empty input gives an invoice with no lines.
        /// </summary>
        public InvoiceObj GetRepairBillInvoiceObj(List<RepairItem> entities, Market market)
        {
            List<InvoiceItem> list = new List<InvoiceItem>();

            if (entities.Count > 0)
            {
                list.Add(new InvoiceItem()
                {
                    ChargeType = ChargeType.維修,
                    ProductCode = "--",
                    ModelNo = "",
                    Qty = 1,
                    ReceivedAmt = entities.Sum(o => o.Cost),
                });
            }

            InvoiceBuyer buyer = _reportHelperService.SetInvoiceBuyer(market);

            InvoiceObj invoice = new InvoiceObj();
            invoice.ApplyDate = (DateTime.Today.Year - 1911).ToString() + DateTime.Today.ToString(".MM.dd");
            invoice.Buyer = buyer;
            invoice.List = list;
            return invoice;
        }

        /// <summary>
        /// Soft-deletes a take-back (recycle) order with its lines and their stock rows. Only a
        /// recycle still 待回收 with no scheduled date may go; the result's Value is a JSON object
        /// whose HttpStatusCode is 200 on success, 404 when the recycle is missing and 400 when it
        /// can no longer be changed.
        /// </summary>
        public async Task<JsonResult> DeleteRecycle(long id, long modifierId)
        {
            // Loaded through the tracking repository because the same entity is marked deleted
            // inside the transaction below.
            RecycleMain recycleMain = await _recycleMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (recycleMain == null)
            {
                return RecycleResult(HttpStatusCode.NotFound, ApiStatus.ApiStatusEnum.NotFound);
            }
            // A recycle that already has a ScheduleDate counts as no longer changeable, even while
            // it is still 待回收.
            if (recycleMain.EN_Status != (int)Core.Enums.Recycle.Status.待回收 || recycleMain.ScheduleDate != null)
            {
                return RecycleResult(HttpStatusCode.BadRequest, ApiStatus.ApiStatusEnum.RecycleModifyError);
            }

            // Lines and their stock rows are read before the transaction opens, so only the three
            // mark-delete calls run inside it.
            List<RecycleDetail> ltDetails = await _recycleDetailRepo.Where(r => r.RecycleId == id && r.DeleteDatetime == null).ToListAsync();
            List<long> ltDetailIds = ltDetails.Select(o => o.Id).ToList();
            List<RecycleDetailStock> ltDetailStocks = await _recycleDetailStockRepo.Where(r => ltDetailIds.Contains(r.RecycleDetailId) && r.DeleteDatetime == null).ToListAsync();

            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction flow across the
            // awaits; if the scope is disposed without reaching Complete, the transaction is
            // aborted.
            using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // Deletion runs from stock rows to lines to the main record, so every child is
                // marked before its parent.
                await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltDetailStocks, modifierId);
                await _recycleDetailRepo.MarkDeleteRangeAsync(ltDetails, modifierId);
                await _recycleMainRepo.MarkDeleteAsync(recycleMain, modifierId);
                tran.Complete();
            }

            return RecycleResult(HttpStatusCode.OK, ApiStatus.ApiStatusEnum.Success);
        }

        /// <summary>
        /// Only the JSON body carries the status: HttpStatusCode and Code are int values, and
        /// Message is the display value of the code. The JsonResult's own StatusCode property is
        /// left unset here.
        /// </summary>
        private static JsonResult RecycleResult(HttpStatusCode httpStatusCode, ApiStatus.ApiStatusEnum code)
        {
            return new JsonResult(new JObject
            {
                ["HttpStatusCode"] = (int)httpStatusCode,
                ["Code"] = (int)code,
                ["Message"] = EnumHelper<ApiStatus.ApiStatusEnum>.GetDisplayValue(code)
            });
        }
    }
}
