/*
 * Builds SMS texts from configured templates and sends them for payment, password-reset and expiry
 * notices. Each public Send method first builds the body through its private GetSmsBody helper.
 * Then, inside one try block, it records a notify log entry and passes the text to the SMS sender.
 * Any failure in those two steps has its message stored in the exception log and is turned into a
 * SendSMSError CustomException. Template texts and the site root URL come from the system config
 * service, and placeholders in braces are filled with order, user or count values.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.Notify;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models.NotifyLog;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using ZendeVio.Core.Enums;
using System.Text.Json;
using CreateLog = ZendeVio.Core.Models.ExceptionLog.Input.Create;
using Type = ZendeVio.Core.Enums.Notify.Type;

namespace ZendeVio.Core.Services
{
    public class SmsModelService : ISmsModelService
    {
        private readonly IOrderService _orderService;
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// _smsSender does the actual sending, while _notifyLogService and _exceptionLogService
        /// receive the records written around each send.
        /// </summary>
        private readonly ISmsSender _smsSender;
        private readonly IExceptionLogService _exceptionLogService;
        private readonly INotifyLogService _notifyLogService;

        public SmsModelService(
            IOrderService orderService,
            ISysConfigService sysConfigService,
            ISmsSender smsSender,
            IExceptionLogService exceptionLogService,
            INotifyLogService notifyLogService)
        {
            _orderService = orderService;
            _sysConfigService = sysConfigService;
            _smsSender = smsSender;
            _exceptionLogService = exceptionLogService;
            _notifyLogService = notifyLogService;
        }

        #region 訂單金額未繳通知
        /// <summary>
        /// 「訂單金額未繳」通知
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public async Task SendPayment(string mobile, long orderId)
        {
            // The body is built before the try block. A failure while reading configuration or
            // filling the template therefore propagates as thrown and is neither logged nor turned
            // into SendSMSError.
            string smsBody = await GetSmsBodyPayment(orderId);

            try
            {
                // The log entry is written before sending, so a record with this content exists
                // even if the SMS sender then throws. Every log call in this class passes -1 as
                // the second argument.
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.付款通知,
                    Receiver = mobile,
                    Content = smsBody
                }, -1);

                // Sending only happens after the log entry was created. If Create throws, no SMS
                // goes out and the catch block below still runs.
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception ex)
            {
                // The handler treats the exception message as JSON for an exception log entry and
                // deserializes it into that model before storing it.
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                // The caller sees only SendSMSError. The original exception text survives only in
                // the debug log line above.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「訂單金額未繳」通知 簡訊內容
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyPayment(long orderId)
        {
            // {webRoot} gets the configured site URL and {orderId} the order id as plain digits,
            // e.g. order 1024 puts 1024 into the text.
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            // The template text is fetched from configuration on every call.
            string smsBody = await _sysConfigService.GetSmsBodyPayment();
            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{orderId}", orderId.ToString());

            // 輸出最後結果
            Debug.AppendLog(template.ResultAfterBuildAll);

            return template.ResultAfterBuildAll;
        }
        #endregion

        #region 重新設定密碼通知
        /// <summary>
        /// 「重新設定密碼」通知
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task SendResetPassword(User user)
        {
            // Follows the same flow as SendPayment, but the receiver is the user's Username, which
            // is passed to the SMS sender as the phone number.
            string smsBody = await GetSmsBodyResetPassword(user);

            try
            {
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.重新設定密碼,
                    Receiver = user.Username,
                    Content = smsBody
                }, -1);

                await _smsSender.SmSend(user.Username, smsBody);
            }
            catch (Exception ex)
            {
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「重新設定密碼」通知 簡訊內容
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyResetPassword(User user)
        {
            // Fills {webRoot} and {Captcha} from the user. Unlike the other builders, it does not
            // write the finished text to the debug log.
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            string smsBody = await _sysConfigService.GetSmsBodyResetPassword();
            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{Captcha}", user.Captcha);

            return template.ResultAfterBuildAll;
        }
        #endregion
        
        #region 到期前3天_通知
        /// <summary>
        /// 「到期前3天_通知」通知(not 代理新增)
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="detailCount"></param>
        /// <param name="isAgentOrder"></param>
        /// <returns></returns>
        public async Task SendUpcomingExpiryNotify(string mobile, int detailCount, bool isAgentOrder)
        {
            // isAgentOrder only picks which template the builder loads. The notify type is 即將到期通知
            // in both cases, the same as in SendUpcomingExpiryNotifyAgent.
            string smsBody = await GetSmsBodyUpcomingExpiryNotify(detailCount, isAgentOrder);

            try
            {
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.即將到期通知,
                    Receiver = mobile,
                    Content = smsBody
                }, -1);

                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception ex)
            {
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「到期前3天_通知」通知 簡訊內容
        /// </summary>
        /// <param name="detailCount"></param>
        /// <param name="isAgentOrder"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyUpcomingExpiryNotify(int detailCount, bool isAgentOrder)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            string smsBody;
            // The agent-order and regular templates come from separate config entries but receive
            // the same two replacements.
            if (isAgentOrder)
            {
                smsBody = await _sysConfigService.GetSmsBodyUpcomingExpiryNotify_AgentOrder();
            }
            else
            {
                smsBody = await _sysConfigService.GetSmsBodyUpcomingExpiryNotify();
            }

            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{DetailCount}", detailCount.ToString());

            // 輸出最後結果
            Debug.AppendLog(template.ResultAfterBuildAll);

            return template.ResultAfterBuildAll;
        }
        #endregion

        #region 到期前3天_通知 - 代理
        /// <summary>
        /// 「到期前3天_通知」通知 - 代理
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="ltAgentOrderTenant"></param>
        /// <returns></returns>
        public async Task SendUpcomingExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant)
        {
            // Sends one SMS to mobile that names every tenant in ltAgentOrderTenant. The logging
            // and error handling match the other Send methods.
            string smsBody = await GetSmsBodyUpcomingExpiryNotifyAgent(ltAgentOrderTenant);

            try
            {
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.即將到期通知,
                    Receiver = mobile,
                    Content = smsBody
                }, -1);

                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception ex)
            {
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「到期前3天_通知」通知 簡訊內容 - 代理
        /// </summary>
        /// <param name="ltAgentOrderTenant"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyUpcomingExpiryNotifyAgent(List<string> ltAgentOrderTenant)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            string smsBody = await _sysConfigService.GetSmsBodyUpcomingExpiryNotifyAgent();
            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{OrderCount}", ltAgentOrderTenant.Count.ToString())
                .ReplaceString("{List}", string.Join("、", ltAgentOrderTenant));

            // 輸出最後結果
            Debug.AppendLog(template.ResultAfterBuildAll);

            return template.ResultAfterBuildAll;
        }
        #endregion

        #region 到期_通知
        /// <summary>
        /// 「到期_通知」通知(not 代理新增)
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="detailCount"></param>
        /// <param name="isAgentOrder"></param>
        /// <returns></returns>
        public async Task SendExpiryNotify(string mobile, int detailCount, bool isAgentOrder)
        {
            // Follows the same flow as SendUpcomingExpiryNotify, but it is logged as 已到期通知 and
            // built from the expiry templates.
            string smsBody = await GetSmsBodyExpiryNotify(detailCount, isAgentOrder);

            try
            {
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.已到期通知,
                    Receiver = mobile,
                    Content = smsBody
                }, -1);

                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception ex)
            {
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「到期_通知」通知 簡訊內容
        /// </summary>
        /// <param name="detailCount"></param>
        /// <param name="isAgentOrder"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyExpiryNotify(int detailCount, bool isAgentOrder)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            string smsBody;
            // The template is chosen as in GetSmsBodyUpcomingExpiryNotify, but from the two expiry
            // config entries instead.
            if (isAgentOrder)
            {
                smsBody = await _sysConfigService.GetSmsBodyExpiryNotify_AgentOrder();
            }
            else
            {
                smsBody = await _sysConfigService.GetSmsBodyExpiryNotify();
            }

            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{DetailCount}", detailCount.ToString());

            // 輸出最後結果
            Debug.AppendLog(template.ResultAfterBuildAll);

            return template.ResultAfterBuildAll;
        }
        #endregion

        #region 到期_通知 - 代理
        /// <summary>
        /// 「到期_通知」通知 - 代理
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="ltAgentOrderTenant"></param>
        /// <returns></returns>
        public async Task SendExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant)
        {
            // The expiry counterpart of SendUpcomingExpiryNotifyAgent, logged as 已到期通知 and sent to
            // a single mobile number.
            string smsBody = await GetSmsBodyExpiryNotifyAgent(ltAgentOrderTenant);

            try
            {
                await _notifyLogService.Create(new Create()
                {
                    enMethod = Method.Sms,
                    enType = Type.已到期通知,
                    Receiver = mobile,
                    Content = smsBody
                }, -1);

                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception ex)
            {
                CreateLog obj = JsonHelper.Deserialize<CreateLog>(ex.Message);
                await _exceptionLogService.Create(obj, -1);
                Debug.AppendLog(ex.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        /// <summary>
        /// 「到期_通知」通知 簡訊內容 - 代理
        /// </summary>
        /// <param name="ltAgentOrderTenant"></param>
        /// <returns></returns>
        private async Task<string> GetSmsBodyExpiryNotifyAgent(List<string> ltAgentOrderTenant)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();

            string smsBody = await _sysConfigService.GetSmsBodyExpiryNotifyAgent();
            // 建立 Template 類別
            Template template = new Template(smsBody);
            // 替換簡訊內容
            template
                .ReplaceString("{OrderCount}", ltAgentOrderTenant.Count.ToString())
                .ReplaceString("{List}", string.Join("、", ltAgentOrderTenant));

            // 輸出最後結果
            Debug.AppendLog(template.ResultAfterBuildAll);

            return template.ResultAfterBuildAll;
        }
        #endregion
    }
}
