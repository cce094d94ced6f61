/*
 * Lets admins trigger payment notifications for an order by mail or SMS through injected mail and
 * SMS model services. Both actions take the same Create body and act only when OrderId is present;
 * otherwise they skip sending and still return Ok. Each logs start and end markers via
 * Debug.AppendLog. Any failure from the service is logged in full and turned into an API-specific
 * error code.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.Notify;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Velvevio;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// 通知管理
    /// </summary>
    [AdminAuthorizeFilter(Code.訂單_訂單管理)]
    public class NotifyController : BaseApiController
    {
        /// <summary>
        /// Only admins holding the 訂單_訂單管理 permission code reach this controller.
        /// </summary>
        private readonly IMailModelService _mailModelService;
        private readonly ISmsModelService _smsModelService;
        public NotifyController(
            IMailModelService mailModelService
            ,ISmsModelService smsModelService
            )
        {
            _mailModelService = mailModelService;
            _smsModelService = smsModelService;
        }
        /// <summary>
        /// 发送订单收款邮件
        /// </summary>
        [HttpPost]
        public async Task<object> SendPaymentMail([FromBody] Create postBody)
        {
            Debug.AppendLog("NotifyController.SendPaymentMail.....START..");
            // A body without OrderId sends nothing but still returns Ok.
            if (postBody.OrderId.HasValue)
            {
                try
                {
                    // Receiver is passed as the mail recipient, and OrderId was checked just
                    // above, so Value cannot throw here.
                    await _mailModelService.SendPayment(postBody.Receiver, postBody.OrderId!.Value);
                }
                catch (Exception ex)
                {
                    Debug.AppendLog(ex.ToString());
                    // The original exception is logged above and replaced, so callers only see
                    // SendMailError.
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendMailError);
                }
            }
            Debug.AppendLog("NotifyController.SendPaymentMail.....END..");
            return Ok();
        }
        /// <summary>
        /// 发送订单收款短信
        /// </summary>
        [HttpPost]
        public async Task<object> SendPaymentSMS([FromBody] Create postBody)
        {
            Debug.AppendLog("NotifyController.SendPaymentSMS.....START..");
            if (postBody.OrderId.HasValue)
            {
                try
                {
                    // Receiver is logged here as the mobile number used for the SMS.
                    Debug.AppendLog("postBody.Mobile: " + postBody.Receiver);
                    Debug.AppendLog("postBody.OrderId: " + postBody.OrderId.ToString());
                    await _smsModelService.SendPayment(postBody.Receiver, postBody.OrderId!.Value);
                }
                catch (Exception ex)
                {
                    Debug.AppendLog(ex.ToString());
                    // SMS failures map to SendSMSError rather than the mail error code.
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
                }
            }
            Debug.AppendLog("NotifyController.SendPaymentSMS.....END..");
            return Ok();
        }
    }
}
