/*
 * Builds SMS texts from configurable templates and sends them, with one public method per notice:
 * payment, password reset, and upcoming or past expiry, the last two for ordinary recipients and
 * for agents. Each send method first builds the body by filling placeholders such as {webRoot},
 * {DetailCount} or {List} into a template read from system config. It then records a notify log
 * entry and hands the text to the SMS sender. Failures in logging or sending go through
 * LogException and the debug log and reach the caller as a SendSMSError API error. Failures while
 * building the body are not wrapped.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using ExceptionLogCreate = ZendeVio.Core.Models.ExceptionLog.Input.Create;
using NotifyLogCreate = ZendeVio.Core.Models.NotifyLog.Create;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// SmsModelService
    /// </summary>
    public class SmsModelService : ISmsModelService
    {
        private readonly IOrderService _orderService;
        private readonly ISysConfigService _sysConfigService;
        private readonly ISmsSender _smsSender;
        private readonly IExceptionLogService _exceptionLogService;
        private readonly INotifyLogService _notifyLogService;

        /// <summary>
        /// SmsModelService
        /// </summary>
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

        /// <summary>
        /// A message that deserializes as an exception-log create model is stored as it is. Any
        /// message that fails to parse is stored as a new entry with this service as Source and the
        /// full exception text as ErrMsg.
        /// </summary>
        private async Task LogException(Exception exception)
        {
            ExceptionLogCreate createException = null;
            try
            {
                createException = JsonHelper.Deserialize<ExceptionLogCreate>(exception.Message);
            }
            catch (Exception)
            {
                createException = new ExceptionLogCreate { Source = "SmsModelService", ErrMsg = exception.ToString() };
            }
            // A message that deserializes to null leaves nothing to store, so the log call is
            // skipped.
            if (createException != null)
            {
                await _exceptionLogService.Create(createException, -1L);
            }
        }

        public async Task SendPayment(string mobile, long orderId)
        {
            // The body is built before the try block, so a config or template failure reaches the
            // caller as its own exception, not as SendSMSError.
            string smsBody = await GetSmsBodyPayment(orderId);
            try
            {
                // The notify log entry is written before sending, so a failed send still leaves a
                // record of the intended text. A failed log write means the SMS is never sent.
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.付款通知, Receiver = mobile, Content = smsBody }, -1L);
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception exception)
            {
                // An exception message holding JSON for an exception log entry is logged as that
                // entry, any other as its text. The caller then gets SendSMSError rather than the original
                // exception. The full exception text goes to the debug log.
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }

        private async Task<string> GetSmsBodyPayment(long orderId)
        {
            // {webRoot} and {orderId} in the configured payment template are replaced, and the
            // finished text is also written to the debug log.
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            Template template = new Template(await _sysConfigService.GetSmsBodyPayment());
            template.ReplaceString("{webRoot}", webRoot)
                    .ReplaceString("{orderId}", orderId.ToString());
            Debug.AppendLog(template.ResultAfterBuildAll);
            return template.ResultAfterBuildAll;
        }

        public async Task SendResetPassword(User user)
        {
            // Same flow as SendPayment, with the user's Username used as the mobile number both in
            // the notify log and for the SMS sender.
            string smsBody = await GetSmsBodyResetPassword(user);
            try
            {
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.重新設定密碼, Receiver = user.Username, Content = smsBody }, -1L);
                await _smsSender.SmSend(user.Username, smsBody);
            }
            catch (Exception exception)
            {
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }
        private async Task<string> GetSmsBodyResetPassword(User user)
        {
            // The reset template gets {webRoot} and the user's Captcha. Unlike the other bodies,
            // this one is not written to the debug log.
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            Template template = new Template(await _sysConfigService.GetSmsBodyResetPassword());
            template.ReplaceString("{webRoot}", webRoot)
                    .ReplaceString("{Captcha}", user.Captcha);
            return template.ResultAfterBuildAll;
        }

        /// <summary>
        /// SendUpcomingExpiryNotify
        /// </summary>
        public async Task SendUpcomingExpiryNotify(string mobile, int detailCount, bool isAgentOrder)
        {
            // detailCount is only inserted into the text, and isAgentOrder picks the agent-order
            // template instead of the standard one.
            string smsBody = await GetSmsBodyUpcomingExpiryNotify(detailCount, isAgentOrder);
            try
            {
                // Logged under 即將到期通知, the same notify type the agent variant uses.
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.即將到期通知, Receiver = mobile, Content = smsBody }, -1L);
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception exception)
            {
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }
        private async Task<string> GetSmsBodyUpcomingExpiryNotify(int detailCount, bool isAgentOrder)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            string strTemplate;
            if (isAgentOrder)
            {
                strTemplate = await _sysConfigService.GetSmsBodyUpcomingExpiryNotify_AgentOrder();
            }
            else
            {
                strTemplate = await _sysConfigService.GetSmsBodyUpcomingExpiryNotify();
            }
            Template template = new Template(strTemplate);
            template.ReplaceString("{webRoot}", webRoot)
                    .ReplaceString("{DetailCount}", detailCount.ToString());
            Debug.AppendLog(template.ResultAfterBuildAll);
            return template.ResultAfterBuildAll;
        }


        /// <summary>
        /// SendUpcomingExpiryNotifyAgent
        /// </summary>
        public async Task SendUpcomingExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant)
        {
            string smsBody = await GetSmsBodyUpcomingExpiryNotifyAgent(ltAgentOrderTenant);
            try
            {
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.即將到期通知, Receiver = mobile, Content = smsBody }, -1L);
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception exception)
            {
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }
        private async Task<string> GetSmsBodyUpcomingExpiryNotifyAgent(List<string> ltAgentOrderTenant)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            Template template = new Template(await _sysConfigService.GetSmsBodyUpcomingExpiryNotifyAgent());
            // {OrderCount} takes the list size and {List} the entries joined with '、'. For
            // example, ["A", "B"] gives 2 and "A、B", and an empty list gives 0 and an empty
            // string.
            template.ReplaceString("{OrderCount}", ltAgentOrderTenant.Count.ToString())
                    .ReplaceString("{List}", string.Join("、", ltAgentOrderTenant));
            Debug.AppendLog(template.ResultAfterBuildAll);
            return template.ResultAfterBuildAll;
        }



        /// <summary>
        /// SendExpiryNotify
        /// </summary>
        public async Task SendExpiryNotify(string mobile, int detailCount, bool isAgentOrder)
        {
            // Mirrors SendUpcomingExpiryNotify, but records the notice as 已到期通知 and draws on the
            // expired-notice templates.
            string smsBody = await GetSmsBodyExpiryNotify(detailCount, isAgentOrder);
            try
            {
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.已到期通知, Receiver = mobile, Content = smsBody }, -1L);
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception exception)
            {
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }
        private async Task<string> GetSmsBodyExpiryNotify(int detailCount, bool isAgentOrder)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            string strTemplate;
            // As with the upcoming notice, isAgentOrder switches to the agent-order template. Both
            // variants receive {webRoot} and {DetailCount}.
            if (isAgentOrder)
            {
                strTemplate = await _sysConfigService.GetSmsBodyExpiryNotify_AgentOrder();
            }
            else
            {
                strTemplate = await _sysConfigService.GetSmsBodyExpiryNotify();
            }
            Template template = new Template(strTemplate);
            template.ReplaceString("{webRoot}", webRoot)
                    .ReplaceString("{DetailCount}", detailCount.ToString());
            Debug.AppendLog(template.ResultAfterBuildAll);
            return template.ResultAfterBuildAll;
        }


        /// <summary>
        /// SendExpiryNotifyAgent
        /// </summary>
        public async Task SendExpiryNotifyAgent(string mobile, List<string> ltAgentOrderTenant)
        {
            // Agent counterpart of SendExpiryNotify, logged under 已到期通知 with the tenant list built
            // into the expired-notice agent template.
            string smsBody = await GetSmsBodyExpiryNotifyAgent(ltAgentOrderTenant);
            try
            {
                await _notifyLogService.Create(new NotifyLogCreate() { enMethod = Notify.Method.Sms, enType = Notify.Type.已到期通知, Receiver = mobile, Content = smsBody }, -1L);
                await _smsSender.SmSend(mobile, smsBody);
            }
            catch (Exception exception)
            {
                await LogException(exception);
                Debug.AppendLog(exception.ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.SendSMSError);
            }
        }
        private async Task<string> GetSmsBodyExpiryNotifyAgent(List<string> ltAgentOrderTenant)
        {
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            Template template = new Template(await _sysConfigService.GetSmsBodyExpiryNotifyAgent());
            // Same {OrderCount}/{List} filling as the upcoming agent notice. A null list therefore
            // throws here, before the try block, and is not turned into SendSMSError.
            template.ReplaceString("{OrderCount}", ltAgentOrderTenant.Count.ToString())
                    .ReplaceString("{List}", string.Join("、", ltAgentOrderTenant));
            Debug.AppendLog(template.ResultAfterBuildAll);
            return template.ResultAfterBuildAll;
        }
    }
}
