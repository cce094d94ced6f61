/*
 * Soft-deletes an order on an HTTP DELETE request. It resolves the caller and loads the order only
 * if it is not already marked deleted. It rejects the order unless it is still in the 待確認 status
 * and belongs to the caller's store. Inside one transaction it then marks the order's active
 * details, its addresses and the order itself as deleted.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using OrderMain = ZendeVio.Core.Entities.OrderMain;

namespace ZendeVio.Web.WebApi;

public partial class OrderController : BaseApiController
{
    /// <summary>
    /// 刪除訂單
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> DeleteOrder([FromQuery] long id)
    {
        var userObj = await CheckAndGetUser();        
        // When no user is resolved, nothing is deleted and the request still returns Ok.
        if (userObj is not null)
        {
            var storeId = userObj.StoreId;

            OrderMain? orderMainObj = await _orderMainRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);
            if (orderMainObj is null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            if (orderMainObj.EN_Status != (int)Core.Enums.OrderMain.Status.待確認) //只有訂單編輯中，才可以刪除訂購單
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }
            if (orderMainObj.OwnerStoreId != storeId)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }

            using TransactionScope tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            {
                // Async flow lets the ambient transaction follow these awaits.
                var OrderDetails = await _orderDetailRepo.Where(r => r.OrderId == orderMainObj!.Id && r.DeleteDatetime == null).ToListAsync();
                // All three mark calls record the caller's id negated as the modifier.
                await _orderDetailRepo.MarkDeleteRangeAsync(OrderDetails!, modifierId: -userObj.Id);

                var OrderAddressList = await _orderAddressRepo.Where(r => r.OrderId == orderMainObj!.Id && r.DeleteDatetime == null).ToListAsync();
                await _orderAddressRepo.MarkDeleteRangeAsync(OrderAddressList!, modifierId: -userObj.Id);

                await _orderMainRepo.MarkDeleteAsync(orderMainObj, modifierId: -userObj.Id);

                // Without Complete, disposing the scope rolls back all three marks.
                tran.Complete();
            }
        }

        return Ok();
    }
}
