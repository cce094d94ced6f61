/*
 * Soft-deletes one recycle case (EN_Type 200) through an HTTP POST and makes the order's recycle
 * address its outbound address again. The case, its detail rows and their stock rows are loaded
 * before the transaction opens. Inside one transaction scope it soft-deletes the current outbound
 * address and adds a new outbound address copied from the recycle address. It then marks the
 * stocks, details and main record as deleted.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Core.Models.Oem;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Dynamic;
using System.Transactions;
using static ZendeVio.Admin.Models.Oem;
using static ZendeVio.Admin.Models.Oem.MarketAndCategory;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Models;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using System.Reflection.Emit;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using OrderAddress = ZendeVio.Core.Entities.OrderAddress;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
        [HttpPost("Cases/History/Delete")]
        public async Task<IActionResult> RecordDelete(long id)
        {
            // Only a record that is not deleted, has EN_Type 200 and has this id matches, so
            // deleting an already deleted case also ends in NotFound.
            var recycleMain = await _recycleMainRepo
                .Where(r => r.DeleteDatetime == null && r.EN_Type == 200 && r.Id == id)
                .FirstOrDefaultAsync();

            if (recycleMain == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            var marketId = await _adminService.CheckAndGetMemberMarketId(_admin.Id);

            // A market id above zero limits the admin to cases without a ScheduleDate, and a
            // scheduled case throws RecycleModifyError. A result of zero or less skips this check.
            if (marketId > 0)
            {
                if (recycleMain.ScheduleDate != null)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.RecycleModifyError);
                }
            }

            var ltRecycleDetails = await _recycleDetailRepo
                .Where(r => r.DeleteDatetime == null && r.RecycleId == recycleMain.Id)
                .ToListAsync();

            // Stock rows are matched by the ids of the loaded details, so a case with no details
            // yields an empty stock list.
            var ltRecycleDetailStocks = await _recycleDetailStockRepo
                .Where(r => r.DeleteDatetime == null
                && ltRecycleDetails.Select(o => o.Id).Contains(r.RecycleDetailId))
                .ToListAsync();

            // Async flow is enabled so the ambient transaction follows every await below. If the
            // block exits before Complete, all the address and delete writes roll back together.
            using (var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                //先抓取物流資訊
                var centerDeliveryInfo = await _oemDeliveryService
                   .GetDeliveryObj(recycleMain.OrderMainId, Core.Enums.OrderAddress.Type.出貨);

                if (centerDeliveryInfo != null)
                {
                    await _orderAddressRepo.MarkDeleteByIdAsync(centerDeliveryInfo.Id, _admin.Id);
                }

                //先抓取物流資訊
                var recycleDeliveryInfo = await _oemDeliveryService
                    .GetDeliveryObj(recycleMain.OrderMainId, Core.Enums.OrderAddress.Type.回收);

                var orderMain = await _oemService.CheckAndReadOemOrderMain(recycleMain.OrderMainId);

                // Each field of the recycle address is copied into a fresh outbound-type address
                // for the same order, replacing the one removed above.
                await _orderAddressRepo
                    .AddAsync(new OemOrderAddress
                    {
                        OrderId = recycleMain.OrderMainId,
                        EN_Type = (int)Core.Enums.OrderAddress.Type.出貨,
                        Receiver = recycleDeliveryInfo.Receiver,
                        Mobile = recycleDeliveryInfo.Mobile,
                        Phone = recycleDeliveryInfo.Phone,
                        ZipCode = recycleDeliveryInfo.ZipCode,
                        County = recycleDeliveryInfo.County,
                        City = recycleDeliveryInfo.City,
                        Address = recycleDeliveryInfo.Address,
                        FreightAreaId = recycleDeliveryInfo.FreightAreaId
                    }, _admin.Id);

                // Rows are marked in the order stocks, details, main, so children are deleted
                // before their parent.
                await _recycleDetailStockRepo
                    .MarkDeleteRangeAsync(ltRecycleDetailStocks.ToList(), _admin.Id);
                await _recycleDetailRepo
                    .MarkDeleteRangeAsync(ltRecycleDetails, _admin.Id);
                await _recycleMainRepo
                    .MarkDeleteAsync(recycleMain, _admin.Id);

                transactionScope.Complete();
            }
            return Ok();
        }
    }
}
