/*
 * Builds freight price tables and applies them to order lines. Base freight rows each give a fee
 * for one freight type and area. Store-specific rows override them first, then market-specific
 * rows, and the result is expanded into one row per postal code of each active area. Both order
 * methods use that expanded table: lines are grouped by start date to price delivery and by end
 * date to price pick-up, and only one line in each group carries the fee. HandleOrderFreightage
 * works on an in-memory order model and returns it, while UpdateOrderDetailsFreightage reloads
 * stored order lines and addresses and saves the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using static ZendeVio.Core.Enums.ApiStatus;

namespace ZendeVio.Core.Services
{
    public class FreightService : IFreightService
    {
        private readonly IRepository<FreightArea> _freightAreaRepo;
        private readonly IRepository<FreightType> _freightTypeRepo;
        private readonly IRepository<Freight> _freightRepo;
        private readonly IRepository<MarketFreight> _marketFreightRepo;
        private readonly IRepository<StoreFreight> _storeFreightRepo;
        private readonly IRepository<OrderDetail> _orderDetailRepo;
        private readonly IRepository<OrderAddress> _orderAddressRepo;
        /// <summary>
        /// Used only to find the owner store's market when stored order lines are repriced.
        /// </summary>
        private readonly IStoreService _storeService;

        public FreightService(IRepository<FreightArea> freightAreaRepo, IRepository<FreightType> freightTypeRepo, IRepository<Freight> freightRepo, IRepository<MarketFreight> marketFreightRepo, IRepository<StoreFreight> storeFreightRepo,
            IRepository<OrderDetail> orderDetailRepo, IRepository<OrderAddress> orderAddressRepo, IStoreService storeService)
        {
            _freightAreaRepo = freightAreaRepo;
            _freightTypeRepo = freightTypeRepo;
            _freightRepo = freightRepo;
            _marketFreightRepo = marketFreightRepo;
            _storeFreightRepo = storeFreightRepo;
            _orderDetailRepo = orderDetailRepo;
            _orderAddressRepo = orderAddressRepo;
            _storeService = storeService;
        }

        /// <summary>
        /// Returns every non-deleted area sorted by name, whatever its status, with its postal
        /// codes parsed from the stored JSON text. An area with no stored text gets an empty list
        /// rather than null, so callers can query ZipCodes without a null check.
        /// </summary>
        public async Task<List<Models.FreightArea.Output>> GetFreightAreas()
        {
            var ltRes = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .OrderBy(r => r.Name).ToListAsync();
            var ltOutput = new List<Models.FreightArea.Output>();
            foreach (var item in ltRes)
            {
                var obj = new Models.FreightArea.Output()
                {
                    Id = item.Id,
                    Name = item.Name,
                    ModelNo = item.ModelNo,
                    ZipCodes = new List<PostCode>()
                };

                if (item.ZipCodes != null)
                {
                    obj.ZipCodes = JsonHelper.Deserialize<List<Models.PostCode>>(item.ZipCodes);
                }

                ltOutput.Add(obj);

            }
            return ltOutput;
        }

        /// <summary>
        /// Returns the active, non-deleted types, each with every non-deleted freight row of that
        /// type. Both lists are loaded once and joined in memory, so a type with no rows gets an
        /// empty Freights list.
        /// </summary>
        public async Task<List<Models.FreightType.Output>> GetFreightTypes()
        {
            var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).ToListAsync();
            var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null).ToListAsync();

            return types.Select(o => new Models.FreightType.Output()
            {
                Id = o.Id,
                Name = o.Name,
                Freights = freights.Where(x => x.TypeId == o.Id).Select(d => new Models.FreightType.Freight()
                {
                    AreaId = d.AreaId,
                    Freightage = d.Freightage,
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Resolves the fee for each base freight row. A store row with the same type and area
        /// wins; failing that, a market row with the same type and area is used; failing both, the
        /// base fee stays. The default -1, or any id of zero or less, skips that lookup. Store or
        /// market rows with no matching base row are never returned, and among duplicate overrides
        /// the first one found is used.
        /// </summary>
        public async Task<List<Models.Customize.Freight>> GetCustomizeFreight(long storeId = -1, long marketId = -1)
        {
            var ltRes = new List<Models.Customize.Freight>();
            var freights = await _freightRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Select(r => new Models.Customize.Freight() { TypeId = r.TypeId, AreaId = r.AreaId, Freightage = r.Freightage }).ToListAsync();


            List<Models.Customize.Freight> storeFreights = null;
            if (storeId > 0)
            {
                storeFreights = await _storeFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.StoreId == storeId)
                    .Select(r => new Models.Customize.Freight() { StoreId = r.StoreId, TypeId = r.TypeId, AreaId = r.AreaId, Freightage = r.Freightage }).ToListAsync();
            }

            List<Models.Customize.Freight> marketFreights = null;
            if (marketId > 0)
            {
                marketFreights = await _marketFreightRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.MarketId == marketId)
                    .Select(r => new Models.Customize.Freight() { MarketId = r.MarketId, TypeId = r.TypeId, AreaId = r.AreaId, Freightage = r.Freightage }).ToListAsync();
            }

            // For example, a base row for type 1 and area 2 at 100, with a store row at 80 and a
            // market row at 90, comes out at 80 with StoreId set. With no store row it comes out
            // at 90 with MarketId set.
            foreach (var item in freights)
            {

                Models.Customize.Freight dd = null;
                if (storeFreights != null)
                {
                    dd = storeFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);
                }

                if (dd != null)
                {
                    item.StoreId = dd.StoreId;
                    item.Freightage = dd.Freightage;
                }
                else
                {
                    if (marketFreights != null)
                    {
                        var mm = marketFreights.FirstOrDefault(o => o.TypeId == item.TypeId && o.AreaId == item.AreaId);
                        if (mm != null)
                        {
                            item.MarketId = mm.MarketId;
                            item.Freightage = mm.Freightage;
                        }
                    }
                }
                ltRes.Add(item);
            }
            return ltRes;
        }

        /// <summary>
        /// Expands the resolved fees into one row per type, fee row and postal code, keeping only
        /// types and areas that are active and not deleted. A zip listed in two areas, or a type
        /// and area pair with two base rows, yields several rows for the same zip and type, and the
        /// order methods then take the highest fee among them.
        /// </summary>
        public async Task<List<Models.Freight.Output>> GetFreight(long storeId = -1, long marketId = -1)
        {
            var types = await _freightTypeRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).ToListAsync();
            var areas = await _freightAreaRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.Status == 1).OrderBy(r => r.Name).ToListAsync();

            var ltCustomizeFreight = await GetCustomizeFreight(storeId, marketId);

            var ltRes = new List<Models.Freight.Output>();
            foreach (var type in types)
            {
                // Rows come out grouped by type in the order the types were loaded, then by fee
                // row, with matching areas in name order.
                foreach (var freight in ltCustomizeFreight.Where(o => o.TypeId == type.Id))
                {
                    foreach (var area in areas.Where(o => o.Id == freight.AreaId))
                    {
                        // An area with no stored postal code list adds no rows, matching the check
                        // in the area listing.
                        foreach (var zipCode in area.ZipCodes == null ? new List<Models.PostCode>() : JsonHelper.Deserialize<List<Models.PostCode>>(area.ZipCodes))
                        {
                            ltRes.Add(new Models.Freight.Output()
                            {
                                TypeId = type.Id,
                                TypeName = type.Name,
                                Freightage = freight.Freightage,
                                AreaId = area.Id,
                                AreaName = area.Name,
                                Zip = zipCode.Zip 
                            });
                        }
                    }
                }
            }
            return ltRes;
        }

        /// <summary>
        /// Returns the id of the first area, in name order, whose postal code list contains the
        /// exact zip. It returns -1 for a null or empty zip or when nothing matches. It searches
        /// all non-deleted areas, including ones whose status keeps them out of GetFreight.
        /// </summary>
        public async Task<long> GetFreightAreaId(string zip)
        {
            if (zip != null && zip.Length > 0)
            {
                var ltFreightAreas = await GetFreightAreas();
                if (ltFreightAreas != null)
                {
                    var ltRes = ltFreightAreas.Where(o => o.ZipCodes.Select(d => d.Zip).Contains(zip)).ToList();
                    if (ltRes != null && ltRes.Count > 0)
                    {
                        return ltRes[0].Id;
                    }
                }

            }
            return -1;
        }

        /// <summary>
        /// Fills each order line's delivery and pick-up area and fee from the freight table for the
        /// given store and market. It returns the same object, with its line list replaced by a
        /// sorted copy. Fees are set only for the Delivery method with a non-empty zip code;
        /// otherwise, or when the table is empty, every line is left at zero.
        /// </summary>
        public async Task<Models.Freight.Order> HandleOrderFreightage(Models.Freight.Order freightOrderObj, long storeId, long marketId)
        {
            if (freightOrderObj.ltDetailItems != null && freightOrderObj.ltDetailItems.Count > 0)
            {

                // Sorting by dates and then product name fixes the order of the returned list.
                // Inside each date group the lines are sorted by product name again, so the line
                // that receives a fee is the first one alphabetically with the winning type.
                freightOrderObj.ltDetailItems = freightOrderObj.ltDetailItems.OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList();

                foreach (var obj in freightOrderObj.ltDetailItems)
                {
                    // Every line is cleared first, so a fee set by an earlier call does not
                    // survive on a line that no longer wins its group, and non-delivery orders
                    // come back with no charge.
                    obj.DeliveryAreaId = 0;
                    obj.DeliveryFreightage = 0;
                    obj.TakebackAreaId = 0;
                    obj.TakebackFreightage = 0;
                }

                if ((int)freightOrderObj.EN_ShippingMethod == (int)ShippingMethodEnum.Delivery
                    && freightOrderObj.ZipCode != null && freightOrderObj.ZipCode.Length > 0)
                {
                    var r = await GetFreight(storeId, marketId);
                    if (r != null && r.Count > 0)
                    {
                        // One delivery charge per start date: among table rows for the order's zip
                        // whose type appears in the group, the highest fee wins. For example,
                        // lines A (type 1) and B (type 2) starting the same day, with fees 100 and
                        // 150 for that zip, give B a delivery fee of 150 and A zero. Ties keep the
                        // table's order.
                        foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.StartDate)
                            .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            var rr = r.Where(o => o.Zip == freightOrderObj.ZipCode &&  dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId))
                                .OrderByDescending(o => o.Freightage).FirstOrDefault();
                            // When no row matches this zip and any of the group's types, the whole
                            // call fails with the area error and nothing is returned.
                            if (rr == null)
                                throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);

                            // The flag limits the charge to the first matching line, though the
                            // loop still visits the rest.
                            bool flag = false;
                            foreach (var item in dateObj.list)
                            {
                                if (!flag && item.FreightTypeId == rr.TypeId)
                                {
                                    item.DeliveryAreaId = rr.AreaId;
                                    item.DeliveryFreightage = rr.Freightage;
                                    flag = true;
                                }
                            }

                        }


                        // Same selection keyed by end date, setting the pick-up area and fee
                        // instead, so one line can carry both a delivery fee and a pick-up fee.
                        foreach (var dateObj in freightOrderObj.ltDetailItems.GroupBy(o => o.EndDate)
                            .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                        {
                            var rr = r.Where(o => o.Zip == freightOrderObj.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId))
                                .OrderByDescending(o => o.Freightage).FirstOrDefault();
                            if (rr == null)
                                throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);

                            bool flag = false;
                            foreach (var item in dateObj.list)
                            {
                                if (!flag && item.FreightTypeId == rr.TypeId)
                                {
                                    item.TakebackAreaId = rr.AreaId;
                                    item.TakebackFreightage = rr.Freightage;
                                    flag = true;
                                }
                            }
                        }
                    }
                }
            }
            return freightOrderObj;
        }

        /// <summary>
        /// Recomputes and saves the delivery and pick-up fees of an order's stored lines. The
        /// shipping method decides the outcome. NothingShipping leaves stored fees untouched and
        /// Delivery reprices them. TakeSelf, SelfShipping and OnSiteInstallation save them as zero,
        /// and any other value changes nothing in storage.
        /// </summary>
        public async Task UpdateOrderDetailsFreightage(OrderMain orderObj, long modifierId)
        {
            Debug.AppendLog("======================== FreightService.UpdateOrderDetailsFreightage ========================");

            if (orderObj.EN_ShippingMethod != (int)ShippingMethodEnum.NothingShipping)
            {
                // Only lines with ParentProductId -1 are loaded and priced; lines with any other
                // parent id keep whatever fees they already have.
                var ltDetails = await _orderDetailRepo.ReadOnly().Where(r => r.OrderId == orderObj.Id
                && r.ParentProductId == -1 && r.DeleteDatetime == null).ToListAsync();
                if (ltDetails != null && ltDetails.Count > 0)
                {
                    foreach (var obj in ltDetails)
                    {
                        // Fees are zeroed before repricing. Only freightage is touched in this
                        // method, and the stored area ids stay as they are, unlike in
                        // HandleOrderFreightage.
                        obj.DeliveryFreightage = 0;
                        obj.TakebackFreightage = 0;
                    }

                    if (orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.Delivery)
                    {
                        var ltOrderAddress = await _orderAddressRepo.ReadOnly()
                            .Where(r => r.DeleteDatetime == null && r.OrderId == orderObj.Id).ToListAsync();
                        if (ltOrderAddress != null)
                        {
                            // Delivery is priced by the take address's postal code and pick-up by
                            // the return address's. A missing address finds no price, so the
                            // pass throws the area error.
                            var takeZipCode = ltOrderAddress.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.TakeAddress);
                            var returnZipCode = ltOrderAddress.FirstOrDefault(o => o.EN_Type == (int)AddressTypeEnum.ReturnAddress);

                            // The market comes from the owner store, so store and market overrides
                            // apply as they do in GetFreight. With no owner store, or no store
                            // found, -1 skips the market lookup.
                            long marketId = -1;
                            if (orderObj.OwnerStoreId > 0)
                            {
                                var store = await _storeService.GetOne(orderObj.OwnerStoreId);
                                if (store != null)
                                {
                                    marketId = store.MarketId;
                                }
                            }



                            var r = await GetFreight(orderObj.OwnerStoreId, marketId);

                            if (r != null && r.Count > 0)
                            {
         
                                // Same per-start-date selection as HandleOrderFreightage, matched
                                // against the take address's postal code. Each group charges its
                                // highest matching fee to the first line, by product name, with
                                // that type.
                                foreach (var dateObj in ltDetails.GroupBy(o => o.StartDate)
                                    .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                                {
                                    var rr = r.Where(o => o.Zip == takeZipCode?.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId))
                                        .OrderByDescending(o => o.Freightage).FirstOrDefault();
                                    if (rr == null)
                                        throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);

                                    bool flag = false;
                                    foreach (var item in dateObj.list)
                                    {
                                        if (!flag && item.FreightTypeId == rr.TypeId)
                                        {
                                            item.DeliveryFreightage = rr.Freightage;
                                            flag = true;
                                        }
                                    }
                                }


                                // Pick-up fees group by end date and match the return address's
                                // postal code.
                                foreach (var dateObj in ltDetails.GroupBy(o => o.EndDate)
                                    .Select(g => new { Key = g.Key, list = g.OrderBy(o => o.ProductName).ToList() }))
                                {
                                    var rr = r.Where(o => o.Zip == returnZipCode?.ZipCode && dateObj.list.Select(x => x.FreightTypeId).Contains(o.TypeId))
                                        .OrderByDescending(o => o.Freightage).FirstOrDefault();
                                    if (rr == null)
                                        throw new CustomException<ApiStatus>(ApiStatusEnum.FreightAreaError);

                                    bool flag = false;
                                    foreach (var item in dateObj.list)
                                    {
                                        if (!flag && item.FreightTypeId == rr.TypeId)
                                        {
                                            item.TakebackFreightage = rr.Freightage;
                                            flag = true;
                                        }
                                    }
                                }

                            }

                            // Saves every loaded line, including zeroed ones when the freight
                            // table is empty. An area error thrown above skips the save.
                            await _orderDetailRepo.UpdateRangeAsync(ltDetails, modifierId);
                        }
                    }
                    else if (orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.TakeSelf
                        || orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.SelfShipping
                        || orderObj.EN_ShippingMethod == (int)ShippingMethodEnum.OnSiteInstallation) 
                    {
                        // Saves the zeroed fees so these methods carry no shipping charge.
                        await _orderDetailRepo.UpdateRangeAsync(ltDetails, modifierId);
                    }
                }
            }
        }
    }



}
