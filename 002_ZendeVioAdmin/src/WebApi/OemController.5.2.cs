/*
 * Handles two admin endpoints of the OEM controller. The first turns a plan-type recycle order
 * into an admin purchase: it replaces the order's home-delivery address with a copy of its pickup
 * address and soft-deletes the recycle main, its details and their stock rows, all in one
 * transaction. The second returns the market-plan entries, categories and freight types for the
 * caller's market. Both first look up the caller's market id, and a positive id marks a
 * market-plan member, which changes what is allowed or returned.
 */
using ZendeVio.Admin.FlowHandlers.OemHandlers;
using ZendeVio.Admin.Models.Flows;
using ZendeVio.Admin.Models.MarketShare;
using ZendeVio.Admin.Models.Oem;
using ZendeVio.Admin.Models.Oem.MarketAndCategory;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.AdminWebServer;
using ZendeVio.Core.Models.Oem;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        /// <summary>
        /// 自主選購
        /// </summary>
        [HttpPut("{id}/admin-buy")]
        public async Task<IActionResult> Buy(long id)
        {
            // Only an undeleted, plan-type recycle main with this id matches, so a deleted or
            // missing one ends in 無此回收單.
            var recycleMain = await _recycleMainRepo.Where(r => (r.DeleteDatetime == null && r.EN_Type == (int)EN_Type.方案 && r.Id == id)).FirstOrDefaultAsync();

            if (recycleMain is null)
                throw new CustomException<ApiStatus>(ApiStatus.無此回收單);

            // 偵測該會員是否有參與市場方案
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId > 0)
            {
                // Only market-plan members are refused when the order has a scheduled pickup date;
                // other callers go on whatever the date.
                if (recycleMain.ScheduleDate.HasValue)//店家預約官方取件時不可操作
                    throw new CustomException<ApiStatus>(ApiStatus.無此功能);
            }

            List<RecycleDetail> ltRecycleDetails = await _recycleDetailRepo.Where(r => (r.DeleteDatetime == null && r.RecycleId == recycleMain.Id)).ToListAsync();
            // The stock rows are matched against the ids of the details loaded above, so with no
            // details this list comes back empty.
            List<RecycleDetailStock> ltRecycleDetailStocks = await _recycleDetailStockRepo.Where(r => (r.DeleteDatetime == null
            && ltRecycleDetails.Select(o => o.Id).Contains(r.RecycleDetailId))).ToListAsync();

            // With async flow enabled, the ambient transaction follows the awaits below; if
            // anything throws before Complete, disposing the scope rolls back every delete and
            // insert.
            using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                //刪除已有的宅配資料
                var deliveryObj = await _oemDeliveryService.GetDeliveryObj(recycleMain.OrderMainId, OrderAddress.Type.宅配);
                // The old home-delivery entry is removed first so the order ends up with the new
                // copy and not both.
                if (deliveryObj != null)
                    await _orderAddressRepo.MarkDeleteByIdAsync(deliveryObj.Id, _admin.Id);

                //從 自取帶入宅配 (除了type & id)
                var pickUpDeliObj = await _oemDeliveryService.GetDeliveryObj(recycleMain.OrderMainId, OrderAddress.Type.自取);
                DeliveryObj? deliveryObj1 = pickUpDeliObj;
                OemOrderMain oemOrderMain = await _oemService.CheckAndReadOemOrderMain(recycleMain.OrderMainId);

                // Every field except type and id comes from the pickup entry.
                await _orderAddressRepo.AddAsync(new OemOrderAddress()
                {
                    OrderId = recycleMain.OrderMainId,
                    EN_Type = (int)OrderAddress.Type.宅配,
                    Receiver = deliveryObj1.Receiver,
                    Mobile = deliveryObj1.Mobile,
                    Phone = deliveryObj1.Phone,
                    ZipCode = deliveryObj1.ZipCode,
                    County = deliveryObj1.County,
                    City = deliveryObj1.City,
                    Address = deliveryObj1.Address,
                    FreightAreaId = deliveryObj1.FreightAreaId,

                }, _admin.Id);

                //軟刪除eshop的引用
                await _recycleDetailStockRepo.MarkDeleteRangeAsync(ltRecycleDetailStocks.ToList(), _admin.Id);
                // Children are marked deleted before the parent: stocks, then details, then the
                // recycle main.
                await _recycleDetailRepo.MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                await _recycleMainRepo.MarkDeleteAsync(recycleMain, _admin.Id);

                scope.Complete();
            }
            return Ok();
        }

        /// <summary>
        /// 取得市場方案相關的 [軟、硬體及耗材] 型號類別對應到 [功能類別及品牌]
        /// </summary>
        /// <returns></returns>
        [HttpPost("market-category")]
        public async Task<object> GetAllMarketCategory()
        {
            // These start empty so a caller who is not a market-plan member gets empty arrays
            // rather than nulls.
            var markets = new List<Market>();
            var ltCategory = new List<Category>();

            // 偵測是否為【市場方案參與店家】，是的話撈出參與的市場方案
            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);
            if (marketId > 0)
            {
                markets = await _mongoMarketRes.Find(r => r.EN_Type == (int)Market.MarketType.方案 && r.MarketId == marketId)
                    .SortBy(r => r.BrandId)
                    .ThenBy(r => r.EN_Category)
                    .ToListAsync();

                // Categories whose type is 類別 are left out.
                ltCategory = await _adminMongoCategory.Find(r => r.EN_Type != (int)Eshop.CategoryType.類別).ToListAsync();
            }

            // Freight types are read for any market id, including when the caller is not a member.
            var ltFreightTypes = await _mongoMarketFreightRes.Find(r => r.MarketId == marketId).ToListAsync();

            return Ok(new { markets, ltCategory, ltFreightTypes });
        }
    }
}
