/*
 * Cancels an order's main record only once none of its non-deleted detail rows is outside status
 * 9999; it then sets that status, appends a remark, saves and logs, returning whether it did so.
 */
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ZendeVio.Web.WebApi
{
    public partial class OrderController : BaseApiController
    {
        /// <summary>門市展示轉客人租用時的主單更新，使用原本的 _orderMainRepo 來更新 C# Entity</summary>
        async Task<bool> UpdateOrderMainEntity(OrderMain mainObj, ZendeVio.Core.Models.User userObj)
        {
            //檢查是不是明細都已經取消了（9999 = 已取消）
            var allDetailCanceled = await _orderDetailRepo.Where(r =>
                r.DeleteDatetime == null &&
                r.OrderId == mainObj.Id &&
                r.EN_Status != 9999
            ).CountAsync() <= 0;
            // Soft-deleted details are ignored, so one detail at 9999 plus one deleted gives a
            // count of 0 and proceeds.
            if (!allDetailCanceled)
            {
                // The main record stays unchanged.
                return false;
            }

            //明細都取消了，主單也取消
            mainObj.EN_Status = 9999;
            // The new text goes on its own line after any existing remark.
            mainObj.Remark = string.IsNullOrEmpty(mainObj.Remark) ?
                "門市展示轉客人租用" :
                mainObj.Remark + "\r\n" + "門市展示轉客人租用";
            // The user id is passed negated.
            await _orderMainRepo.UpdateAsync(mainObj, -userObj.Id);
            Velvevio.Debug.AppendLog(">>UPDATE ORDER MAIN<< " + mainObj.ToJson());
            return true;
        }
    }
}
