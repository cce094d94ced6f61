/*
 * Computes shipping charges for rental orders. There are two kinds: a freight charge that depends
 * on the freight type and on the delivery area found from a zip code, and a per-floor fee for bed
 * items. Base rates come from the Freight and FloorFee tables. A store-specific override replaces
 * a base rate, and a market-specific override is used only when the store has none. GetFreight
 * turns the merged rates into one row per type, area and zip code. HandleOrderFreightage, for an
 * order model, and UpdateOrderDetailsFreightage, for stored order details, use those rows to
 * charge one item per date group, and FillFloorFee adds the floor fee the same way.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.ApiStatus;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Keeps no state beyond the injected repositories and services, so each call reads current
    /// rows from the repositories.
    /// </summary>
    public class FreightService : IFreightService
    {
        /// <summary>
        /// Areas group zip codes; the ZipCodes column holds a JSON list of PostCode that
        /// GetFreightAreas and GetFreight deserialise.
        /// </summary>
        private readonly IRepository<FreightArea> _freightAreaRepo;
        private readonly IRepository<FreightType> _freightTypeRepo;
        private readonly IRepository<Freight> _freightRepo;

        /// <summary>
        /// Override tables for freight rates, keyed by TypeId and AreaId; store rows take
        /// precedence over market rows in GetCustomizeFreight.
        /// </summary>
        private readonly IRepository<MarketFreight> _marketFreightRepo;
        private readonly IRepository<StoreFreight> _storeFreightRepo;

        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;

        /// <summary>
        /// Base floor fees keyed by Floor, overridden by the store and market floor fee tables in
        /// GetFloorFees.
        /// </summary>
        private readonly IRepository<FloorFee> _floorFeeRepo;

        private readonly IRepository<MarketFloorFee> _marketFloorFeeRepo;

        private readonly IRepository<StoreFloorFee> _storeFloorFeeRepo;

        /// <summary>
        /// Used only to find the market of an order's owner store.
        /// </summary>
        private readonly IStoreService _storeService;

        /// <summary>
        /// Supplies the freight type id that marks bed items, which is the only type that gets
        /// floor fees or floor checks.
        /// </summary>
        private readonly ISysConfigService _sysConfigService;

        public FreightService(
            IRepository<FreightArea> freightAreaRepo, 
            IRepository<FreightType> freightTypeRepo, 
            IRepository<Freight> freightRepo, 
            IRepository<MarketFreight> marketFreightRepo,
            IRepository<StoreFreight> storeFreightRepo,
            IRepository<OrderDetail> orderDetailRepo, 
            IRepository<OrderAddress> orderAddressRepo,
            IRepository<FloorFee> floorFeeRepo,
            IRepository<MarketFloorFee> marketFloorFeeRepo,
            IRepository<StoreFloorFee> storeFloorFeeRepo,
            IStoreService storeService,
            ISysConfigService sysConfigService)
        {
            _freightAreaRepo = freightAreaRepo;
            _freightTypeRepo = freightTypeRepo;
            _freightRepo = freightRepo;

            _marketFreightRepo = marketFreightRepo;
            _storeFreightRepo = storeFreightRepo;

            _orderDetailRepo = orderDetailRepo;
            _orderAddressRepo = orderAddressRepo;

            _floorFeeRepo = floorFeeRepo;
            _marketFloorFeeRepo = marketFloorFeeRepo;
            _storeFloorFeeRepo = storeFloorFeeRepo;

            _storeService = storeService;
            _sysConfigService = sysConfigService;
        }

        /// <summary>
        /// Returns every non-deleted base floor fee, ordered by floor. For each floor, the store's
        /// override replaces the fee when one exists, otherwise the market's override does. Passing
        /// an id of zero or below skips that lookup. Floors that exist only in override tables are
        /// never returned. Example: base floor 3 costs 200, the market charges 250 and the store
        /// charges 300, so the result for floor 3 is 300 with StoreId set.
        /// </summary>
        public async Task<List<Models.Customize.FloorFee>> GetFloorFees(long storeId = -1, long marketId = -1)
        {
            var ltRes = await _floorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Floor).Select(r => new Models.Customize.FloorFee { Floor = r.Floor, Fee = r.Fee }).ToListAsync();

            List<StoreFloorFee> ltStoreFees = new List<StoreFloorFee>();
            if (storeId > 0)
            {
                ltStoreFees = await _storeFloorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId).ToListAsync();
            }
            List<MarketFloorFee> ltMarketFees = new List<MarketFloorFee>();
            if (marketId > 0)
            {
                ltMarketFees = await _marketFloorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId).ToListAsync();
            }

            // The store override is checked first, so the market override is consulted only for
            // floors the store leaves alone; with duplicate override rows for a floor, the first
            // one read wins.
            foreach(var item in ltRes)
            {
                var store = ltStoreFees.FirstOrDefault(o => o.Floor == item.Floor);
                if (store != null)
                {
                    item.StoreId = store.StoreId;
                    item.Fee = store.Fee;
                }
                else
                {
                    var market = ltMarketFees.FirstOrDefault(o => o.Floor == item.Floor);
                    if (market != null)
                    {
                        item.MarketId = market.MarketId;
                        item.Fee = market.Fee;
                    }
                }
            }

            return ltRes;
        }

        /// <summary>
        /// Validates the elevator and floor input only for house-shipping orders that include the
        /// bed freight type; every other order returns without checks.
        /// </summary>
        public async Task CheckFloor(int enShippingMethod, IEnumerable<long> freightTypeIds, int enElevator, int floor)
        {
            if (enShippingMethod != (int)ShippingMethodEnum.HouseShipping)
            {
                return;
            }

            var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
            if (!freightTypeIds.Contains(bedFreightTypeId))
            {
                return;
            }

            // Scaffolding passes for any floor, Free passes only when the floor has a base
            // FloorFee row, and any other elevator value falls through to the exception.
            if (enElevator == (int)ElevatorEnum.Scaffolding)
            {
                return;
            }
            else if (enElevator == (int)ElevatorEnum.Free)
            {
                // Checks only the base table, so a floor that exists only as a store or market
                // override fails this check.
                var floors = await _floorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).Select(r => r.Floor).ToListAsync();
                if (floors.Contains(floor))
                {
                    return;
                }
            }

            throw new CustomException<ApiStatus>(ApiStatusEnum.EmptyFloor);
        }

        /// <summary>
        /// Generic so the same rule serves both the order model items and the OrderDetail entities,
        /// through the selector delegates. It acts only when the elevator is Free and the floor's
        /// fee is above zero. It groups items by date and, within each group ordered by name, gives
        /// the fee to the first bed item only. Example: beds "A" and "B" on the same start date,
        /// floor fee 200: "A" gets 200 and "B" is left as the caller set it.
        /// </summary>
        private static void FillFloorFee<T>(
            List<T> list,
            Func<T, DateTime?> dateOf,
            Func<T, long> freightTypeOf,
            Func<T, string> nameOf,
            long bedFreightTypeId,
            List<Models.Customize.FloorFee> ltFloorFees,
            int enElevator,
            int floor,
            Action<T, decimal> setFee)
        {
            if (enElevator != (int)ElevatorEnum.Free)
            {
                return;
            }

            // A floor missing from the list counts the same as a zero fee, so no item is changed.
            var fee = ltFloorFees.FirstOrDefault(o => o.Floor == floor)?.Fee ?? 0;
            if (fee <= 0)
            {
                return;
            }

            // Each distinct date value, including null, forms its own group, so each date is
            // charged at most one floor fee.
            foreach (var dt in list.GroupBy(dateOf))
            {
                var od = dt.OrderBy(nameOf).FirstOrDefault(o => freightTypeOf(o) == bedFreightTypeId);
                if (od != null)
                {
                    setFee(od, fee);
                }
            }
        }

        /// <summary>
        /// Lists non-deleted areas by name. It filters on DeleteDatetime only, not Status, and a
        /// null ZipCodes column becomes an empty list so callers can query zips without null
        /// checks.
        /// </summary>
        public async Task<List<Models.FreightArea.Output>> GetFreightAreas()
        {
            var areas = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Name).ToListAsync();

            var res = new List<Models.FreightArea.Output>();
            foreach (var area in areas)
            {
                var item = new Models.FreightArea.Output
                {
                    Id = area.Id,
                    Name = area.Name,
                    ModelNo = area.ModelNo,
                    ZipCodes = new List<PostCode>()
                };
                if (area.ZipCodes != null)
                {
                    item.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(area.ZipCodes);
                }
                res.Add(item);
            }

            return res;
        }

        /// <summary>
        /// Returns active types (Status 1), each with its base freight rates per area; store and
        /// market overrides are not applied here.
        /// </summary>
        public async Task<List<Models.FreightType.Output>> GetFreightTypes()
        {
            var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).ToListAsync();

            var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();

            return types.Select(o => new Models.FreightType.Output
            {
                Id = o.Id,
                Name = o.Name,
                Freights = freights.Where(x => x.TypeId == o.Id).Select(d => new Models.FreightType.Freight
                {
                    AreaId = d.AreaId,
                    Freightage = d.Freightage
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Projects every base rate and replaces its Freightage with the store override for the
        /// same TypeId and AreaId, or else the market override. Only pairs present in the base
        /// table appear, and StoreId or MarketId is set on the item to show which override applied.
        /// Ids of zero or below skip the override query.
        /// </summary>
        public async Task<List<Models.Customize.Freight>> GetCustomizeFreight(long storeId = -1, long marketId = -1)
        {
            var ltRes = new List<Models.Customize.Freight>();

            var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Select(r => new Models.Customize.Freight
                {
                    TypeId = r.TypeId,
                    AreaId = r.AreaId,
                    Freightage = r.Freightage
                }).ToListAsync();

            // Null means no store override was requested; it is checked before use, unlike an
            // empty list, which would just find no match.
            List<Models.Customize.Freight> storeFreights = null;
            if (storeId > 0)
            {
                storeFreights = await _storeFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId)
                    .Select(r => new Models.Customize.Freight
                    {
                        StoreId = r.StoreId,
                        TypeId = r.TypeId,
                        AreaId = r.AreaId,
                        Freightage = r.Freightage
                    }).ToListAsync();
            }

            List<Models.Customize.Freight> marketFreights = null;
            if (marketId > 0)
            {
                marketFreights = await _marketFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId)
                    .Select(r => new Models.Customize.Freight
                    {
                        MarketId = r.MarketId,
                        TypeId = r.TypeId,
                        AreaId = r.AreaId,
                        Freightage = r.Freightage
                    }).ToListAsync();
            }

            // The base items are changed in place and added to ltRes, so the result holds the same
            // objects as freights.
            foreach (var item in freights)
            {
                Models.Customize.Freight store = null;
                if (storeFreights != null)
                {
                    store = storeFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);
                }

                if (store != null)
                {
                    item.StoreId = store.StoreId;
                    item.Freightage = store.Freightage;
                }
                else if (marketFreights != null)
                {
                    var market = marketFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);
                    if (market != null)
                    {
                        item.MarketId = market.MarketId;
                        item.Freightage = market.Freightage;
                    }
                }
                ltRes.Add(item);
            }

            return ltRes;
        }

        /// <summary>
        /// Flattens the merged rates into one output row per type, rate, area and zip code, keeping
        /// only active types and active areas. Example: the Bed type has a rate of 500 for the area
        /// North with zips 100 and 101, giving two rows. A rate whose area is inactive or deleted
        /// produces no rows. The same zip can appear in several rows, and callers choose among them
        /// by the highest Freightage.
        /// </summary>
        public async Task<List<Models.Freight.Output>> GetFreight(long storeId = -1, long marketId = -1)
        {
            var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).ToListAsync();
            var customizeFreights = await GetCustomizeFreight(storeId, marketId);
            var freightAreas = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).OrderBy(r => r.Name).ToListAsync();

            var res = new List<Models.Freight.Output>();
            foreach (var type in types)
            {
                foreach (var freight in customizeFreights.Where(o => o.TypeId == type.Id))
                {
                    foreach (var freightArea in freightAreas.Where(o => o.Id == freight.AreaId))
                    {
                        // An area with no zip list produces no rows.
                        foreach (var zipCode in freightArea.ZipCodes == null ? new List<PostCode>() : JsonHelper.Deserialize<List<PostCode>>(freightArea.ZipCodes))
                        {
                            res.Add(new Models.Freight.Output
                            {
                                TypeId = type.Id,
                                TypeName = type.Name,
                                Freightage = freight.Freightage,
                                AreaId = freightArea.Id,
                                AreaName = freightArea.Name,
                                Zip = zipCode.Zip
                            });
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the id of the first area, in name order, whose zip list holds exactly this zip,
        /// or -1 for a null or empty zip or no match. Because it uses GetFreightAreas, inactive
        /// areas can match.
        /// </summary>
        public async Task<long> GetFreightAreaId(string zip)
        {
            if (zip != null && zip.Length > 0)
            {
                var list = await GetFreightAreas();
                if (list != null)
                {
                    var areas = list.Where(o => o.ZipCodes.Select(d => d.Zip).Contains(zip)).ToList();

                    if (areas != null && areas.Count > 0)
                    {
                        return areas[0].Id;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Recomputes the freight and floor charges of an in-memory order and returns the same
        /// object. Items are reset to zero, then house-shipping orders are charged per start date
        /// for delivery and per end date for takeback, followed by floor fees. Orders with any
        /// other shipping method come back with all charges at zero.
        /// </summary>
        public async Task<Models.Freight.Order> HandleOrderFreightage(Models.Freight.Order freightOrderObj, long storeId, long marketId)
        {
            // A null or empty item list is returned untouched, without reset.
            if (freightOrderObj.ltDetailItems != null && freightOrderObj.ltDetailItems.Count > 0)
            {
                // This sort sets only the order of the returned list; the grouping below orders
                // each date group by ProductName on its own.
                freightOrderObj.ltDetailItems = freightOrderObj.ltDetailItems
                    .OrderBy(o => o.StartDate)
                    .ThenBy(o => o.EndDate)
                    .ThenBy(o => o.ProductName)
                    .ToList();

                foreach (var item in freightOrderObj.ltDetailItems)
                {
                    // Clears earlier values so items that are not charged end at zero, including
                    // area ids.
                    item.DeliveryAreaId = 0;
                    item.DeliveryFreightage = 0;
                    item.TakebackAreaId = 0;
                    item.TakebackFreightage = 0;

                    item.DeliveryFloorFee = 0;
                    item.TakebackFloorFee = 0;
                }

                if (freightOrderObj.EN_ShippingMethod == (int)ShippingMethodEnum.HouseShipping)
                {
                    // 投放區
                    if (freightOrderObj.ZipCode != null && freightOrderObj.ZipCode.Length > 0)
                    {
                        // With no zip code, freight stays zero while floor fees are still computed
                        // below.
                        var freights = await GetFreight(storeId, marketId);
                        if (freights != null && freights.Count > 0)
                        {
                            // Example: items "A" (Bed) and "B" (Sofa) share a start date, and zip
                            // 100 has Bed 500 and Sofa 300. The Bed row wins, so "A" gets 500 and
                            // "B" stays at 0. Each date pays once, at the price of its costliest
                            // type.
                            foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.StartDate)
                                .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                            {
                                // Only rows for this zip whose type occurs in the group count;
                                // OrderByDescending picks the highest rate.
                                var freight = freights.Where(o => o.Zip == freightOrderObj.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                                if (freight == null)
                                {
                                    // Any date group with no matching rate aborts the whole
                                    // calculation.
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);
                                }
                                // Ensures only the first item by name with the winning type
                                // carries the charge.
                                var flag = false;
                                foreach (var od in dateObj.list)
                                {
                                    if (!flag && od.FreightTypeId == freight.TypeId)
                                    {
                                        od.DeliveryAreaId = freight.AreaId;
                                        od.DeliveryFreightage = freight.Freightage;
                                        flag = true;
                                    }
                                }
                            }

                            // Same rule for takeback, grouped by EndDate, filling the takeback
                            // fields.
                            foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.EndDate)
                                .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                            {
                                var freight = freights.Where(o => o.Zip == freightOrderObj.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                                if (freight == null)
                                {
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);
                                }
                                var flag = false;
                                foreach (var od in dateObj.list)
                                {
                                    if (!flag && od.FreightTypeId == freight.TypeId)
                                    {
                                        od.TakebackAreaId = freight.AreaId;
                                        od.TakebackFreightage = freight.Freightage;
                                        flag = true;
                                    }
                                }
                            }

                        }
                    }

                    // Runs even when no zip was given or no freight rows exist.
                    var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
                    var ltFloorFees = await GetFloorFees(storeId, marketId);
                    FillFloorFee(freightOrderObj.ltDetailItems, o => o.StartDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, freightOrderObj.DeliveryEN_Elevator, freightOrderObj.DeliveryFloor, (o, fee) => o.DeliveryFloorFee = fee);
                    FillFloorFee(freightOrderObj.ltDetailItems, o => o.EndDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, freightOrderObj.TakebackEN_Elevator, freightOrderObj.TakebackFloor, (o, fee) => o.TakebackFloorFee = fee);

                    // Applied last, so a cleared charge flag removes both the freight and the
                    // floor fee set above.
                    foreach (var item in freightOrderObj.ltDetailItems)
                    {
                        if (!freightOrderObj.IsChargeDeliveryFreight)
                        {
                            item.DeliveryFreightage = 0;
                            item.DeliveryFloorFee = 0;
                        }

                        if (!freightOrderObj.IsChargeTakebackFreight)
                        {
                            item.TakebackFreightage = 0;
                            item.TakebackFloorFee = 0;
                        }

                    }
                }
            }

            return freightOrderObj;
        }

        /// <summary>
        /// Applies the same charging rules to stored top-level order details and saves them with
        /// modifierId. The zip, elevator and floor come from the order's Taking and Returning
        /// addresses instead of the order model. Overrides come from the owner store and that
        /// store's market. Unlike HandleOrderFreightage, it sets no area ids.
        /// </summary>
        public async Task UpdateOrderDetailsFreightage(OrderMain orderObj, long modifierId)
        {
            #region "判斷是否需要計算運費"
            // Writes a section marker to the debug log before any work.
            Velvevio.Debug.AppendLog($"======================== FreightService.UpdateOrderDetailsFreightage ========================", true);

            // When EN_ShippingMethod is 9999, nothing is read or written.
            if (orderObj.EN_ShippingMethod != 9999)
            {

                // Only non-deleted top-level details, with ParentProductId -1, are charged.
                var details = await _orderDetailRepo
                    .Where(r => r.OrderId == orderObj.Id && r.ParentProductId == -1 && r.DeleteDatetime == null)
                    .ToListAsync();

                if (details != null && details.Count > 0)
                {
                    foreach (var item in details)
                    {
                        item.DeliveryFreightage = 0;
                        item.TakebackFreightage = 0;

                        item.DeliveryFloorFee = 0;
                        item.TakebackFloorFee = 0;
                    }

                    if (orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.HouseShipping)
                    {
                        // Addresses are loaded once and reused for the zip lookup and the floor
                        // fees.
                        var addresses = await _orderAddressRepo.Where(r => r.DeleteDatetime == null && r.OrderId == orderObj.Id).ToListAsync();

                        // A value of -1 makes GetFreight and GetFloorFees skip market overrides
                        // when the store or its market is not found.
                        long marketId = -1; //訂單建立者所屬market

                        if (orderObj.OwnerStoreId > 0)
                        {
                            var store = await _storeService.GetOne(orderObj.OwnerStoreId);
                            if (store != null)
                            {
                                marketId = store.MarketId;
                            }
                        }

                        var freights = await GetFreight(orderObj.OwnerStoreId, marketId);
                        if (freights != null && freights.Count > 0)
                        {
                            // Without a Taking address, the loop breaks on its first pass, so
                            // delivery freight stays zero.
                            var takeZipCode = addresses.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.Taking);
                            foreach (var dateObj in details.GroupBy(o => o.StartDate)
                                .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                            {
                                if (takeZipCode == null)
                                {
                                    break;
                                }
                                // Same selection as in HandleOrderFreightage: the highest rate for
                                // this zip among the types in the start-date group, or
                                // FreightAreaError if none matches.
                                var freight = freights.Where(o => o.Zip == takeZipCode.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                                if (freight == null)
                                {
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);
                                }

                                var isDone = false;
                                foreach (var od in dateObj.list)
                                {
                                    if (!isDone && od.FreightTypeId == freight.TypeId)
                                    {
                                        od.DeliveryFreightage = freight.Freightage;
                                        isDone = true;
                                    }
                                }
                            }
                            // Without a Returning address, takeback freight stays zero.
                            var returnZipCode = addresses.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.Returning);
                            foreach (var dateObj in details.GroupBy(o => o.EndDate)
                                .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                            {
                                if (returnZipCode == null)
                                {
                                    break;
                                }
                                var freight = freights.Where(o => o.Zip == returnZipCode.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                                if (freight == null)
                                {
                                    throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);
                                }

                                var isDone = false;
                                foreach (var od in dateObj.list)
                                {
                                    if (!isDone && od.FreightTypeId == freight.TypeId)
                                    {
                                        od.TakebackFreightage = freight.Freightage;
                                        isDone = true;
                                    }
                                }
                            }

                        }

                        // Floor fees are computed only for the address types that exist, using
                        // each address's own elevator and floor.
                        var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
                        var ltFloorFees = await GetFloorFees(orderObj.OwnerStoreId, marketId);
                        var dt1 = addresses.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.Taking);
                        var dt2 = addresses.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.Returning);
                        if (dt1 != null)
                        {
                            FillFloorFee(details, o => o.StartDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, dt1.EN_Elevator, dt1.Floor, (o, fee) => o.DeliveryFloorFee = fee);
                        }
                        if (dt2 != null)
                        {
                            FillFloorFee(details, o => o.EndDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, dt2.EN_Elevator, dt2.Floor, (o, fee) => o.TakebackFloorFee = fee);
                        }

                        // Charge flags are applied last, so a cleared flag removes both freight
                        // and floor fee.
                        foreach (var item in details)
                        {
                            if (!orderObj.IsChargeDeliveryFreight)
                            {
                                item.DeliveryFreightage = 0;
                                item.DeliveryFloorFee = 0;
                            }

                            if (!orderObj.IsChargeTakebackFreight)
                            {
                                item.TakebackFreightage = 0;
                                item.TakebackFloorFee = 0;
                            }
                        }
                        // Saves the recomputed details in the house-shipping branch.
                        await _orderDetailRepo.UpdateRangeAsync(details, modifierId);
                    }
                    else if (OrderHelper.IsShipToStore(orderObj.EN_ShippingMethod)
                        || orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.PickupStore
                        || orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.DeliveryMarket)
                    {
                        // For store and market pickup methods, the reset zero charges are saved;
                        // for any other method, the changed details are not saved here.
                        await _orderDetailRepo.UpdateRangeAsync(details, modifierId);
                    }
                }


            }

            #endregion
        }
    }
}
