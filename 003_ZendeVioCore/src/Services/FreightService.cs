/*
 * Prices rental-order shipping from headquarters freight and floor-fee tables, where a store's own
 * rows override headquarters and, failing that, a market's rows do. GetCustomizeFreight and
 * GetFloorFees merge those layers, and GetFreight flattens the freight layer into one row per
 * type, area and zip code. HandleOrderFreightage (on an in-memory order model) and
 * UpdateOrderDetailsFreightage (on stored details) use those rows the same way: per start date for
 * delivery and per end date for takeback, one line gets the highest matching freight. A bed-type
 * line may also get a floor fee when the address has no elevator. For renewals,
 * CalculateRenewTakeback returns the difference from takeback charges on earlier orders, and
 * UpdateRenewTakebackFreightage writes it back.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Middlewares;
using Microsoft.EntityFrameworkCore;
using static ZendeVio.Core.Models.Freight;
using ZendeVio.Core.Enums;
using Freight = ZendeVio.Core.Entities.Freight;
using FreightArea = ZendeVio.Core.Entities.FreightArea;
using FreightType = ZendeVio.Core.Entities.FreightType;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;
using Order = ZendeVio.Core.Models.Freight.Order;
using PostCode = ZendeVio.Core.Models.PostCode;

namespace ZendeVio.Core.Services;

/// <summary>
/// 運費相關服務
/// </summary>
public class FreightService : IFreightService
{
    /// <summary>
    /// Headquarters-level tables: areas map zip codes to a region, types group products, and
    /// freight rows price a type in an area.
    /// </summary>
    private readonly IRepository<FreightArea> _freightAreaRepo;
    private readonly IRepository<FreightType> _freightTypeRepo;
    private readonly IRepository<Freight> _freightRepo;
    /// <summary>
    /// Per-market and per-store freight rows; when GetCustomizeFreight merges them, a store row
    /// wins over a market row for the same type and area.
    /// </summary>
    private readonly IRepository<MarketFreight> _marketFreightRepo;
    private readonly IRepository<StoreFreight> _storeFreightRepo;
    /// <summary>
    /// Order tables are read for renewals and to find addresses, and order details are the rows
    /// whose freight fields are written.
    /// </summary>
    private readonly IRepository<OrderMain> _orderMainRepo;
    private readonly IRepository<OrderDetail> _orderDetailRepo;
    private readonly IRepository<OrderAddress> _orderAddressRepo;
    /// <summary>
    /// Floor-fee tables in the same three layers as freight; GetFloorFees merges them by floor
    /// number.
    /// </summary>
    private readonly IRepository<FloorFee> _floorFeeRepo;
    private readonly IRepository<MarketFloorFee> _marketFloorFeeRepo;
    private readonly IRepository<StoreFloorFee> _storeFloorFeeRepo;
    /// <summary>
    /// Used only to look up the owner store's MarketId so market-level prices can apply.
    /// </summary>
    private readonly IStoreService _storeService;
    /// <summary>
    /// Supplies the freight type id treated as a bed, the only type that can carry a floor fee.
    /// </summary>
    private readonly ISysConfigService _sysConfigService;

    /// <summary>
    /// 建構子
    /// </summary>
    public FreightService(
        IRepository<FreightArea> freightAreaRepo,
        IRepository<FreightType> freightTypeRepo,
        IRepository<Freight> freightRepo,
        IRepository<MarketFreight> marketFreightRepo,
        IRepository<StoreFreight> storeFreightRepo,
        IRepository<OrderMain> orderMainRepo,
        IRepository<OrderDetail> orderDetailRepo,
        IRepository<OrderAddress> orderAddressRepo,
        IRepository<FloorFee> floorFeeRepo,
        IRepository<MarketFloorFee> marketFloorFeeRepo,
        IRepository<StoreFloorFee> storeFloorFeeRepo,
        IStoreService storeService,
        ISysConfigService sysConfigService
    )
    {
        // Dependencies are only stored; no query runs until a method is called.
        _freightAreaRepo = freightAreaRepo;
        _freightTypeRepo = freightTypeRepo;
        _freightRepo = freightRepo;
        _marketFreightRepo = marketFreightRepo;
        _storeFreightRepo = storeFreightRepo;
        _orderMainRepo = orderMainRepo;
        _orderDetailRepo = orderDetailRepo;
        _orderAddressRepo = orderAddressRepo;
        _floorFeeRepo = floorFeeRepo;
        _marketFloorFeeRepo = marketFloorFeeRepo;
        _storeFloorFeeRepo = storeFloorFeeRepo;
        _storeService = storeService;
        _sysConfigService = sysConfigService;
    }

    /// <summary>
    /// 取得所有樓層費與個別樓層費
    /// </summary>
    public async Task<List<Models.Customize.FloorFee>> GetFloorFees(long storeId = -1, long marketId = -1)
    {
        // hq
        var ltRes = await _floorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Floor).Select(r => new Models.Customize.FloorFee { Floor = r.Floor, Fee = r.Fee }).ToListAsync();

        // 店家用
        var ltStoreFees = new List<StoreFloorFee>();
        // A store id of zero or less (the default -1) skips the store query, so only the
        // headquarters and possibly market fees apply.
        if (storeId > 0)
            ltStoreFees = await _storeFloorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId).ToListAsync();

        // 市場用
        var ltMarketFees = new List<MarketFloorFee>();
        if (marketId > 0)
            ltMarketFees = await _marketFloorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId).ToListAsync();

        // Store override beats market override. Example: headquarters floor 3 costs 200, the
        // store's floor 3 costs 150 and the market's floor 3 costs 180, so the result is 150 with
        // StoreId set. Floors that exist only in a store or market table and not in headquarters
        // never appear in the result.
        foreach (var item in ltRes)
        {
            // If a store has more than one live row for the same floor, the first one returned by
            // the query is used.
            var obj = ltStoreFees.FirstOrDefault(o => o.Floor == item.Floor);
            if (obj != null)
            {
                item.StoreId = obj.StoreId;
                item.Fee = obj.Fee;
            }
            else
            {
                // The market fee is consulted only when no store row matched this floor, so
                // MarketId is set only on floors the store did not override.
                var objMarket = ltMarketFees.FirstOrDefault(o => o.Floor == item.Floor);
                if (objMarket != null)
                {
                    item.MarketId = objMarket.MarketId;
                    item.Fee = objMarket.Fee;
                }
            }
        }

        // Entries with no override keep the headquarters fee and leave StoreId and MarketId unset.
        return ltRes;
    }

    /// <summary>
    /// 檢查並回傳樓層費
    /// </summary>
    public async Task CheckFloor(int enShippingMethod, IEnumerable<long> freightTypeIds, int enElevator, int floor)
    {
        // 配送到府
        if (enShippingMethod != (int)Enums.OrderMain.ShippingMethod.到府收送)
            return;

        // 床架類型檢查
        var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId();
        // Orders without a bed-type line never need a floor, so any floor value passes.
        if (!freightTypeIds.Contains(bedFreightTypeId))
            return;

        // 有電梯的狀況
        if (enElevator == (int)Enums.OrderAddress.Elevator.有電梯)
            return;

        // 無電梯的狀況
        if (enElevator == (int)Enums.OrderAddress.Elevator.無電梯)
        {
            // Only floors present in the headquarters table are valid; store and market tables are
            // not checked here.
            var ltFloors = await _floorFeeRepo.ReadOnly().Where(r => r.DeleteDatetime == null).Select(r => r.Floor).ToListAsync();
            if (ltFloors.Contains(floor))
                return;
        }

        // Reached when there is no elevator and the floor has no fee row, or when the elevator
        // value is neither 有電梯 nor 無電梯; either way the caller gets EmptyFloor.
        throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.EmptyFloor);
    }

    /// <summary>
    /// 將各日期群組內 freightType 等於 bedFreightTypeId 的第一個項目的指定欄位賦值為 Fee
    /// </summary>
    private static void FillFloorFee<T>(List<T> list, Func<T, DateTime?> dateOf, Func<T, long> freightTypeOf, Func<T, string> nameOf, long bedFreightTypeId, List<Models.Customize.FloorFee> ltFloorFees, int enElevator, int floor, Action<T, decimal> setFee)
    {
        // Floor fees apply only to the 無電梯 case; any other elevator value leaves every fee as it
        // was.
        if (enElevator != (int)Enums.OrderAddress.Elevator.無電梯)
            return;
        // A floor missing from the merged list, or one priced at zero, gives fee 0 and nothing is
        // set.
        var fee = ltFloorFees.FirstOrDefault(o => o.Floor == floor)?.Fee ?? 0M;
        if (fee <= 0)
            return;
        // At most one fee per date group. GroupBy also puts items whose date is null together in a
        // single group.
        foreach (var dateObj in list.GroupBy(dateOf))
        {
            // Among lines with the bed type, the one first by name is charged. Example: on one
            // date, beds "A" and "B" with a floor fee of 300 give "A" 300 and "B" nothing.
            var item = dateObj.OrderBy(nameOf).FirstOrDefault(o => freightTypeOf(o) == bedFreightTypeId);
            if (item != null)
                setFee(item, fee);
        }
    }

    /// <summary>
    /// 取得配送地區
    /// </summary>
    public async Task<List<Models.FreightArea.Output>> GetFreightAreas()
    {
        // Areas of every status are included here, unlike in GetFreight, which keeps only 上架
        // areas.
        var result = new List<Models.FreightArea.Output>();

        // 未刪除的配送地區
        var dt = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null).OrderBy(r => r.Name).ToListAsync();
        foreach (var item in dt)
        {
            var obj = new Models.FreightArea.Output
            {
                Id = item.Id,
                Name = item.Name,
                ModelNo = item.ModelNo,
                ZipCodes = new()
            };

            // ZipCodes is stored as a JSON array of PostCode; a null column or a null
            // deserialization result both become an empty list.
            if (item.ZipCodes != null)
                obj.ZipCodes = JsonHelper.Deserialize<List<PostCode>>(item.ZipCodes) ?? new();

            result.Add(obj);
        }

        return result;
    }

    /// <summary>
    /// 取得運費類型
    /// </summary>
    public async Task<List<Models.FreightType.Output>> GetFreightTypes()
    {
        // Only 上架 types are returned, but freight rows are taken regardless of their area's
        // status.
        var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == (int)Enums.FreightType.Status.上架).ToListAsync();
        var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();

        // 組裝
        var result = types.Select(o => new Models.FreightType.Output
        {
            Id = o.Id,
            Name = o.Name,
            Freights = freights.Where(x => x.TypeId == o.Id).Select(d => new Models.FreightType.Freight
            {
                AreaId = d.AreaId,
                Freightage = d.Freightage,
            }).ToList()
        });

        // Each type lists every live headquarters freight row for it; a type with no freight rows
        // gets an empty Freights list.
        return result.ToList();
    }

    /// <summary>
    /// 取得自訂的運費
    /// </summary>
    public async Task<List<Models.Customize.Freight>> GetCustomizeFreight(long storeId = -1, long marketId = -1)
    {
        // The result has exactly one entry per live headquarters freight row, so store or market
        // rows for a type and area absent from headquarters are ignored.
        var ltRes = new List<Models.Customize.Freight>();

        // hq
        var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).Select(r => new Models.Customize.Freight
        {
            TypeId = r.TypeId,
            AreaId = r.AreaId,
            Freightage = r.Freightage,
        }).ToListAsync();

        // 店家用
        List<Models.Customize.Freight>? storeFreights = null;
        // As in GetFloorFees, a store id of zero or less skips the store layer and leaves
        // storeFreights null.
        if (storeId > 0)
            storeFreights = await _storeFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId).Select(r => new Models.Customize.Freight
            {
                StoreId = r.StoreId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage,
            }).ToListAsync();

        // 市場
        List<Models.Customize.Freight>? marketFreights = null;
        // A market id of zero or less leaves marketFreights null, so only the headquarters and
        // store prices take part.
        if (marketId > 0)
            marketFreights = await _marketFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId).Select(r => new Models.Customize.Freight
            {
                MarketId = r.MarketId,
                TypeId = r.TypeId,
                AreaId = r.AreaId,
                Freightage = r.Freightage,
            }).ToListAsync();

        // 組
        foreach (var item in freights)
        {
            // Matching is by the (TypeId, AreaId) pair; the first store row for that pair is used.
            Models.Customize.Freight? storeFreight = null;
            if (storeFreights != null)
                storeFreight = storeFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);

            // Example: headquarters prices type 5 in area 2 at 800, the store at 700 and the
            // market at 750, so the item becomes 700 with StoreId set and the market value is
            // never consulted.
            if (storeFreight != null)
            {
                item.StoreId = storeFreight.StoreId;
                item.Freightage = storeFreight.Freightage;
            }
            else if (marketFreights != null)
            {
                // The market row is consulted only when the store had no row for this pair.
                var objMarket = marketFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);
                if (objMarket != null)
                {
                    item.MarketId = objMarket.MarketId;
                    item.Freightage = objMarket.Freightage;
                }
            }

            // Items are modified in place; they are new objects projected by the query, so no
            // entity is altered.
            ltRes.Add(item);
        }

        // Entries without overrides keep the headquarters price with StoreId and MarketId unset.
        return ltRes;
    }

    /// <summary>
    /// 取得運費
    /// </summary>
    public async Task<List<Output>> GetFreight(long storeId = -1, long marketId = -1)
    {
        // Flattened price list with one row per type, freight entry, area and zip code, which the
        // order methods filter by zip and type.
        var result = new List<Output>();

        // 類型
        var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == (int)Enums.FreightType.Status.上架).ToListAsync();

        // 查詢出所有自訂的運費價格
        var freights = await GetCustomizeFreight(storeId, marketId);

        // 配送地區
        var areas = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == (int)Enums.FreightArea.Status.上架).ToListAsync();

        // 組
        foreach (var type in types)
        {
            // Merged prices for types that are not 上架 drop out here because the loop runs only
            // over listed types.
            foreach (var freight in freights.Where(o => o.TypeId == type.Id))
            {
                // Prices for areas that are not 上架 also drop out, since only listed areas are in
                // the list.
                foreach (var area in areas.Where(o => o.Id == freight.AreaId))
                {
                    // A null ZipCodes column is read as an empty JSON array, so such an area
                    // contributes no rows.
                    foreach (var zipCode in JsonHelper.Deserialize<List<PostCode>>(area.ZipCodes ?? "[]") ?? new List<PostCode>())
                    {
                        // A zip code listed under two areas yields two rows for the same type, and
                        // callers that pick the highest freightage will choose the dearer one.
                        result.Add(new Output
                        {
                            TypeId = type.Id,
                            TypeName = type.Name,
                            Freightage = freight.Freightage,
                            AreaId = area.Id,
                            AreaName = area.Name,
                            Zip = zipCode.Zip,
                        });
                    }
                }
            }
        }

        // An empty list means no listed type has a price in any listed area; the order methods
        // then skip freight entirely.
        return result;
    }

    /// <summary>
    /// 取得地區ID
    /// </summary>
    public async Task<long> GetFreightAreaId(string zip)
    {
        // A null or empty zip returns -1 without querying.
        if (zip != null && zip.Length > 0)
        {
            // 配送地區可能會動態新增，不cache
            var areas = await GetFreightAreas();
            // GetFreightAreas never returns null, so this check does not change the outcome.
            if (areas != null)
            {
                // Areas come sorted by name and include every status, so when a zip is in several
                // areas the alphabetically first one wins.
                var dt = areas.Where(o => o.ZipCodes.Select(d => d.Zip).Contains(zip)).ToList();
                // The list from ToList is never null; only the Count check decides.
                if (dt != null && dt.Count > 0)
                    return dt[0].Id;
            }
        }

        // -1 means the zip code belongs to no area.
        return -1;
    }

    /// <summary>
    /// 處理訂單商品的運費
    /// </summary>
    public async Task<Order> HandleOrderFreightage(Order freightOrderObj, long storeId, long marketId)
    {
        // A null or empty detail list is returned untouched.
        if (freightOrderObj.ltDetailItems != null && freightOrderObj.ltDetailItems.Count > 0)
        {
            // 先排序
            freightOrderObj.ltDetailItems = freightOrderObj.ltDetailItems.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();

            // 歸零
            foreach (var item in freightOrderObj.ltDetailItems)
            {
                // Every line starts from zero so that values from an earlier calculation never
                // survive a change of address, dates or shipping method.
                item.DeliveryAreaId = 0;
                item.DeliveryFreightage = 0;
                item.TakebackAreaId = 0;
                item.TakebackFreightage = 0;
                item.DeliveryFloorFee = 0;
                item.TakebackFloorFee = 0;
            }

            // 到府
            if (freightOrderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.到府收送)
            {
                // 查出郵遞區號是否在指定地區內，如果是則取出金額
                if (freightOrderObj.ZipCode != null && freightOrderObj.ZipCode.Length > 0)
                {
                    // Prices are read fresh on each call, with store and market overrides applied
                    // for the given ids.
                    var ltFreights = await GetFreight(storeId, marketId);
                    // If there are no prices at all, freight is skipped silently; only a missing
                    // price for this particular zip and date group raises an error.
                    if (ltFreights != null && ltFreights.Count > 0)
                    {
                        // 租賃
                        foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.StartDate).Select(g => new { key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            // For each start date, only price rows for this zip whose type appears
                            // among that date's lines are considered, and the highest is chosen.
                            // Example: one date holds a bed priced 800 and a chair priced 300 for
                            // this zip, so 800 is used.
                            var freightObj = ltFreights.Where(o => o.Zip == freightOrderObj.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            // Throws FreightAreaError when the zip has no price for any type on
                            // that date, for example a zip outside every listed area.
                            if (freightObj == null)
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);

                            // Only the first line, by product name, of the winning type is
                            // charged; every other line on that date keeps the zero set above.
                            var isAssign = false;
                            foreach (var detailObj in dateObj.list)
                            {
                                // The chosen row's TypeId is one of the group's types, so exactly
                                // one line per date is assigned.
                                if (!isAssign && detailObj.FreightTypeId == freightObj.TypeId)
                                {
                                    // The area id is recorded along with the amount so that the
                                    // caller can tell which area priced the line.
                                    detailObj.DeliveryAreaId = freightObj.AreaId;
                                    detailObj.DeliveryFreightage = freightObj.Freightage;
                                    // The loop continues after the assignment, but the flag stops
                                    // any second line from being charged.
                                    isAssign = true;
                                }
                            }
                        }

                        // 取回
                        foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.EndDate).Select(g => new { key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            // Same selection for takeback, grouped by EndDate instead; a line can
                            // therefore carry both a delivery and a takeback charge.
                            var freightObj = ltFreights.Where(o => o.Zip == freightOrderObj.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            // A missing takeback price aborts the whole calculation, even though
                            // delivery was already filled in.
                            if (freightObj == null)
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);

                            // The flag resets for each end date, so each end date charges one
                            // line.
                            var isAssign = false;
                            foreach (var detailObj in dateObj.list)
                            {
                                // The same by-name order applies here, so the charged line on an
                                // end date can differ from the one charged on its start date.
                                if (!isAssign && detailObj.FreightTypeId == freightObj.TypeId)
                                {
                                    // Takeback fields only; the delivery fields set above are left
                                    // alone.
                                    detailObj.TakebackAreaId = freightObj.AreaId;
                                    detailObj.TakebackFreightage = freightObj.Freightage;
                                    // Assignment happens once per end-date group.
                                    isAssign = true;
                                }
                            }
                        }
                    }
                }

                // 處理樓層費
                var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId(); // 床架運費類型
                // Floor fees run even when the zip is empty and freight was skipped, so a floor
                // fee can exist without freight.
                var ltFloorFees = await GetFloorFees(storeId, marketId); // 樓層費用

                // 送 / 取 的樓層費
                FillFloorFee(freightOrderObj.ltDetailItems, o => o.StartDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, freightOrderObj.DeliveryEN_Elevator, freightOrderObj.DeliveryFloor, (o, fee) => o.DeliveryFloorFee = fee);
                // The takeback leg uses its own elevator and floor, so delivery and takeback floor
                // fees are independent of each other.
                FillFloorFee(freightOrderObj.ltDetailItems, o => o.EndDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, freightOrderObj.TakebackEN_Elevator, freightOrderObj.TakebackFloor, (o, fee) => o.TakebackFloorFee = fee);

                // 最後根據配送價格和取回價格的是否勾選
                foreach (var item in freightOrderObj.ltDetailItems)
                {
                    // The charge flags are applied last, so an unchecked leg ends at zero for both
                    // freight and floor fee, while area ids stay set.
                    if (!freightOrderObj.IsChargeDeliveryFreight)
                    {
                        // Delivery charges are cleared together with the floor fee of the same
                        // leg.
                        item.DeliveryFreightage = 0M;
                        item.DeliveryFloorFee = 0M;
                    }

                    // Takeback is cleared independently of delivery.
                    if (!freightOrderObj.IsChargeTakebackFreight)
                    {
                        // Clearing happens after assignment, so computed prices are discarded
                        // rather than never looked up; a missing price still throws.
                        item.TakebackFreightage = 0M;
                        item.TakebackFloorFee = 0M;
                    }
                }
            }
        }

        // The same object is returned, now with its lines re-sorted and freight fields filled in.
        return freightOrderObj;
    }

    /// <summary>
    /// 儲存並更新orderdetail的運費資訊
    /// </summary>
    public async Task UpdateOrderDetailsFreightage(OrderMain orderObj, long modifierId)
    {
        // Writes a marker line to the debug log before any work.
        Velvevio.Debug.AppendLog("======================== FreightService.UpdateOrderDetailsFreightage ========================");

        // 只更新出租商品，排除門市自取的
        if (orderObj.EN_ShippingMethod != (int)Enums.OrderMain.ShippingMethod.到店自取及歸還 && orderObj.EN_Type != (int)Enums.OrderMain.Type.續租)
        {
            // Only top-level lines with ParentProductId -1 carry freight. Renewal orders (their
            // takeback freight is set by UpdateRenewTakebackFreightage) and store pickup orders
            // are left untouched.
            var ltOrderDetails = await _orderDetailRepo.Where(r => r.OrderId == orderObj.Id && r.ParentProductId == -1 && r.DeleteDatetime == null).ToListAsync();
            // ToListAsync never returns null; an order with no top-level lines exits without
            // saving.
            if (ltOrderDetails != null && ltOrderDetails.Count > 0)
            {
                // Fees are zeroed before recalculation; area ids are not stored in this path.
                foreach (var item in ltOrderDetails)
                {
                    // Store-pickup shipping methods keep these zeros, which are saved further
                    // down.
                    item.DeliveryFreightage = 0;
                    item.TakebackFreightage = 0;
                    // Floor fees are reset along with freight, so a changed elevator or floor
                    // cannot leave a stale fee.
                    item.DeliveryFloorFee = 0;
                    item.TakebackFloorFee = 0;
                }

                // 到府
                if (orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.到府收送)
                {
                    // All live addresses of the order; the first of each type is used as the
                    // delivery and takeback address.
                    var ltOrderAddresses = await _orderAddressRepo.Where(r => r.DeleteDatetime == null && r.OrderId == orderObj.Id).ToListAsync();

                    // 取得郵遞區號
                    var deliveryZipCode = ltOrderAddresses.FirstOrDefault(o => o.EN_Type == (int)Enums.OrderAddress.Type.出貨);
                    // A missing address of either type means that leg gets no freight, but unlike
                    // HandleOrderFreightage no error is raised.
                    var takebackZipCode = ltOrderAddresses.FirstOrDefault(o => o.EN_Type == (int)Enums.OrderAddress.Type.回收);

                    // 查詢會員店家歸屬
                    var storeId = (long)-1;
                    // Without an owner store, both store and market overrides are skipped and
                    // headquarters prices apply.
                    if (orderObj.OwnerStoreId > 0)
                    {
                        // The local named storeId receives the store's MarketId and is passed
                        // below as the market argument.
                        var store = await _storeService.GetOne(orderObj.OwnerStoreId);
                        // If the store is not found, the market layer stays off.
                        if (store != null)
                            storeId = store.MarketId;
                    }

                    // 查出郵遞區號是否在指定地區內，如果是則取出金額
                    var dlFreights = await GetFreight(orderObj.OwnerStoreId, storeId);
                    // As in HandleOrderFreightage, an empty price list skips freight without an
                    // error.
                    if (dlFreights != null && dlFreights.Count > 0)
                    {
                        // 租賃
                        if (deliveryZipCode != null)
                        foreach (var dateObj in ltOrderDetails.GroupBy(o => o.StartDate).Select(g => new { key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            // Same rule as for in-memory orders: highest price for the delivery
                            // zip among the types on this start date.
                            var freightObj = dlFreights.Where(o => o.Zip == deliveryZipCode.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            // A delivery address whose zip has no price for that date's types
                            // aborts the update before anything is saved.
                            if (freightObj == null)
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);

                            // One line per start date is charged.
                            var isAssign = false;
                            foreach (var detailObj in dateObj.list)
                            {
                                // Lines on each date are ordered by product name, so the same line
                                // is chosen each time the inputs are the same.
                                if (!isAssign && detailObj.FreightTypeId == freightObj.TypeId)
                                {
                                    // Only the amount is stored; these entities have no area-id
                                    // assignment here.
                                    detailObj.DeliveryFreightage = freightObj.Freightage;
                                    isAssign = true;
                                }
                            }
                        }

                        // 取回
                        if (takebackZipCode != null)
                        foreach (var dateObj in ltOrderDetails.GroupBy(o => o.EndDate).Select(g => new { key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            // Takeback uses the 回收 address zip, which may differ from the delivery
                            // zip.
                            var freightObj = dlFreights.Where(o => o.Zip == takebackZipCode.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
                            // A missing takeback price aborts the update, and the delivery values
                            // computed above are not saved.
                            if (freightObj == null)
                                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);

                            // Reset for each end-date group.
                            var isAssign = false;
                            foreach (var detailObj in dateObj.list)
                            {
                                // The first line by name with the winning type gets the takeback
                                // freight.
                                if (!isAssign && detailObj.FreightTypeId == freightObj.TypeId)
                                {
                                    // Amount only, as in the delivery leg.
                                    detailObj.TakebackFreightage = freightObj.Freightage;
                                    isAssign = true;
                                }
                            }
                        }
                    }

                    // 無電梯時，查出個別樓層的樓層費
                    var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId(); // 床架運費類型
                    // Uses the same owner store and market ids as the freight lookup so that both
                    // layers match.
                    var ltFloorFees = await GetFloorFees(orderObj.OwnerStoreId, storeId); // 樓層費用
                    // 送
                    var deliveryAddress = ltOrderAddresses.FirstOrDefault(o => o.EN_Type == (int)Enums.OrderAddress.Type.出貨);
                    // Without a delivery address no delivery floor fee is set, since the elevator
                    // and floor come from that address.
                    if (deliveryAddress != null)
                        FillFloorFee(ltOrderDetails, o => o.StartDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, deliveryAddress.EN_Elevator, deliveryAddress.Floor, (o, fee) => o.DeliveryFloorFee = fee);
                    // 取
                    var takebackAddress = ltOrderAddresses.FirstOrDefault(o => o.EN_Type == (int)Enums.OrderAddress.Type.回收);
                    // The takeback floor fee depends on the 回收 address's own elevator and floor.
                    if (takebackAddress != null)
                        FillFloorFee(ltOrderDetails, o => o.EndDate, o => o.FreightTypeId, o => o.ProductName, bedFreightTypeId, ltFloorFees, takebackAddress.EN_Elevator, takebackAddress.Floor, (o, fee) => o.TakebackFloorFee = fee);

                    // 最後根據配送價格和取回價格的是否勾選
                    foreach (var item in ltOrderDetails)
                    {
                        // Same final rule as HandleOrderFreightage: an unchecked leg is zeroed for
                        // freight and floor fee together.
                        if (!orderObj.IsChargeDeliveryFreight)
                        {
                            // Clearing comes after the price lookup, so an unpriced zip still
                            // throws even when delivery is not charged.
                            item.DeliveryFreightage = 0M;
                            item.DeliveryFloorFee = 0M;
                        }

                        // Takeback is controlled by its own flag.
                        if (!orderObj.IsChargeTakebackFreight)
                        {
                            // Both takeback amounts are cleared together.
                            item.TakebackFreightage = 0M;
                            item.TakebackFloorFee = 0M;
                        }
                    }

                    // 儲存
                    await _orderDetailRepo.UpdateRangeAsync(ltOrderDetails, modifierId);
                }
                else if (OrderHelper.IsShipToStore(orderObj.EN_ShippingMethod) || orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.龜山工廠自取及歸還 || orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.中和公司自取及歸還)
                {
                    // 儲存
                    await _orderDetailRepo.UpdateRangeAsync(ltOrderDetails, modifierId);
                }
            }
        }
    }

    /// <summary>
    /// 續租商品回傳
    /// </summary>
    public async Task<List<RenewTakeback>> CalculateRenewTakeback(string orderNum, long beforeOrderId, Dictionary<long, DateTime> renewEndDates, string zipCode, long storeId, long marketId)
    {
        // 取得此次續租單下過去所有的訂單，以此判定商品的一開始的配送日期
        var mainOrderNum = orderNum.Split('#')[0];
        // Example: "A100#2" gives main number "A100" and prefix "A100#", matching "A100",
        // "A100#1", "A100#2" and so on; the "#" in the prefix keeps "A1001" out.
        var mainOrderPrefix = mainOrderNum + "#";
        // Sorting by Id makes the first row the master order, and lets Id < beforeOrderId pick out
        // the orders placed before this renewal.
        var ltMainOrders = await _orderMainRepo.ReadOnly().Where(o => o.OrderNum == mainOrderNum || o.OrderNum.StartsWith(mainOrderPrefix)).OrderBy(o => o.Id).ToListAsync();
        // First throws if no order matches the number.
        var masterOrder = ltMainOrders.First();
        // Renewals of orders not shipped 到府收送 have no takeback freight, so an empty list is
        // returned.
        if (masterOrder.EN_ShippingMethod != (int)Enums.OrderMain.ShippingMethod.到府收送)
            return new List<RenewTakeback>();
        // Only orders before the given one count, so the renewal's own lines are never summed as
        // already charged.
        var ltOrderIds = ltMainOrders.Where(o => o.Id < beforeOrderId).Select(o => o.Id).ToList();
        // Only main rental-product lines are considered; add-ons and other buy types carry no
        // renewal freight.
        var ltDetails = await _orderDetailRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_主產品 && ltOrderIds.Contains(r.OrderId)).ToListAsync();

        // 群組
        var ltGroups = (from d in ltDetails
                        group d by d.ProductId into g
                        select new
                        {
                            // Name and freight type come from an arbitrary first line of the
                            // product's group, so they are assumed to be the same across all its
                            // lines.
                            DetailId = g.Max(o => o.Id), // 因為同一商品可能會分次送貨，為了配合續租變成一起送貨因此採用最大的Id
                            ProductId = g.Key,
                            ProductName = g.First().ProductName,
                            FreightTypeId = g.First().FreightTypeId,
                            EndDate = renewEndDates.ContainsKey(g.Key) ? renewEndDates[g.Key] : g.Max(o => o.EndDate),
                            TakebackFreightage = g.Sum(o=>o.TakebackFreightage),
                            TakebackFloorFee = g.Sum(o=>o.TakebackFloorFee),
                        }).ToList();

        // 日期群組
        var ltDateGroups = ltGroups.GroupBy(o => o.EndDate).Select(g => g.OrderBy(o => o.ProductName).ToList()).ToList();

        // KEY 為 ProductId VALUE為取回價格
        var renewFreightages = new Dictionary<long, decimal>();

        // 運費類別
        var freights = await GetFreight(storeId, marketId);

        // One price per end date, chosen the same way as in HandleOrderFreightage: the highest
        // price for this zip among that date's types.
        foreach (var list in ltDateGroups)
        {
            // 找出郵遞區號等於訂單的資料
            var freightObj = freights.Where(o => o.Zip == zipCode && list.Select(x => x.FreightTypeId).Contains(o.TypeId)).OrderByDescending(o => o.Freightage).FirstOrDefault();
            // Throws FreightAreaError if the zip has no price for any type on that end date.
            if (freightObj == null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.FreightAreaError);

            // The chosen TypeId comes from this group's types, so First always finds a product;
            // that product, first by name, is the only one priced on this date.
            var dateObj = list.First(o => o.FreightTypeId == freightObj.TypeId);
            // Products not chosen are absent from the dictionary and count as 0 below.
            renewFreightages[dateObj.ProductId] = freightObj.Freightage;
        }

        // 樓層費用
        var renewFloorFees = new Dictionary<long, decimal>();

        // 電梯狀態
        var takebackAddress = await _orderAddressRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.EN_Type == (int)Enums.OrderAddress.Type.出貨 && r.OrderId == masterOrder.Id);
        // The elevator and floor are taken from the master order's 出貨 address; any other elevator
        // value, or no address, means no floor fee.
        if (takebackAddress != null && takebackAddress.EN_Elevator == (int)Enums.OrderAddress.Elevator.無電梯)
        {
            var bedFreightTypeId = await _sysConfigService.GetBedFreightTypeId(); // 床架運費類型
            // Store and market overrides are applied with the same ids as the freight lookup.
            var ltFloorFees = await GetFloorFees(storeId, marketId); // 樓層費用

            // 樓層費用
            var fee = ltFloorFees.FirstOrDefault(o => o.Floor == takebackAddress.Floor)?.Fee ?? 0M;
            // A floor missing from the list, or a zero fee, leaves every product with no floor
            // fee.
            if (fee > 0)
            {
                // One floor fee per end date, on the first bed-type product in the group's name
                // order.
                foreach (var list in ltDateGroups)
                {
                    // Unlike FillFloorFee this takes the first bed product in the group's existing
                    // name order, which is the same ordering.
                    var item = list.FirstOrDefault(o => o.FreightTypeId == bedFreightTypeId);
                    if (item != null)
                        renewFloorFees[item.ProductId] = fee;
                }
            }
        }

        // Each amount is the new charge minus what earlier orders already charged. Example: a
        // product charged 500 before and priced 800 now gives 300; a product not chosen on its
        // date gives 0 - 500 = -500.
        return ltGroups.Select(o => new RenewTakeback
        {
            DetailId = o.DetailId,
            ProductId = o.ProductId,
            Freightage = renewFreightages.GetValueOrDefault(o.ProductId) - o.TakebackFreightage,
            FloorFee = renewFloorFees.GetValueOrDefault(o.ProductId) - o.TakebackFloorFee
        }).ToList();
    }

    /// <summary>
    /// 更新續租訂單的運費
    /// </summary>
    public async Task UpdateRenewTakebackFreightage(OrderMain renewMain, long storeId, long marketId, long modifierId)
    {
        // 清空
        var ltDetails = await _orderDetailRepo.Where(r => r.OrderId == renewMain.Id && r.DeleteDatetime == null).ToListAsync();
        // Every live line is cleared first, so when takeback is not charged the zeros are what
        // gets saved.
        foreach (var detail in ltDetails)
        {
            detail.TakebackFreightage = 0M;
            detail.TakebackFloorFee = 0M;
        }

        // 是否計算?
        if (renewMain.IsChargeTakebackFreight)
        {
            // Only main rental lines with an end date decide the renewal end dates.
            var ltMainDetails = ltDetails.Where(o => o.EN_BuyType == (int)Enums.OrderDetail.BuyType.租借_主產品 && o.EndDate.HasValue).ToList();
            // 此次商品的結束日期不一定會等於原本預定的結束日期，例如店家有調整結束日期的狀況，因此要統整出商品本次續租單的結束日期清單
            var renewEndDates = ltMainDetails.GroupBy(o => o.ProductId).ToDictionary(g => g.Key, g => g.Select(o => o.EndDate).Max().Value);

            // 配送地郵遞區號
            var deliveryAddress = await _orderAddressRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.EN_Type == (int)Enums.OrderAddress.Type.出貨 && r.OrderId == renewMain.Id);

            // 續租運費計算
            var renewTakebacks = await CalculateRenewTakeback(renewMain.OrderNum, renewMain.Id, renewEndDates, deliveryAddress?.ZipCode, storeId, marketId);
            // Passing this order's own Id as beforeOrderId means only earlier orders in the chain
            // count as already charged; a null zip leaves the zip filter able to match only rows
            // with a null Zip.
            foreach (var res in renewTakebacks)
            {
                // If a product has several lines in this order, the one with the lowest Id gets
                // the amount and the rest stay zero.
                var detail = ltMainDetails.OrderBy(o => o.Id).FirstOrDefault(o => o.ProductId == res.ProductId);
                if (detail != null)
                {
                    // Amounts can be negative when less is owed now than was charged before.
                    detail.TakebackFreightage = res.Freightage;
                    detail.TakebackFloorFee = res.FloorFee;
                }
            }
        }

        // Saves every live line, including the zeros when takeback is not charged.
        await _orderDetailRepo.UpdateRangeAsync(ltDetails, modifierId);
    }
}
