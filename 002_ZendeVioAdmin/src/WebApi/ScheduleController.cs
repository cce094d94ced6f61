/*
 * Three GET endpoints read orders and their detail lines through read-only repository queries,
 * then pass both lists to one shared sending routine that texts each order's recipient through the
 * SMS service. The two expiry endpoints first run a query step that keeps detail lines whose
 * EndDate falls on a target day. The unpaid endpoint keeps orders created on the previous day. For
 * each order, the sending routine picks either the tenant mobile of an agent-placed order or the
 * ordering member's username as the recipient, and for agent-placed expiry reminders it also
 * builds one combined message for the agent account. Each step writes to the Velvevio debug log,
 * including the generated SQL.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Interfaces;
using Velvevio;
using NPOI.HPSF;
using ZendeVio.Core.Enums;
using OrderDetail = ZendeVio.Core.Entities.OrderDetail;
using OrderMain = ZendeVio.Core.Entities.OrderMain;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Admin.WebApi;


/// <summary>
/// 排程相關
/// </summary>
public class ScheduleController : BaseApiController
{
    #region  ========== Constructor ==========

    private readonly IRepository<OrderMain> _orderMainRepo;

    private readonly IRepository<OrderDetail> _orderDetailRepo;

    private readonly IRepository<ProductMain> _productRepo;

    private readonly IRepository<User> _userRepo;

    #region  ========== 不會用到 Ef ==========

    private readonly ISmsModelService _smsModelService;

    private readonly ISysConfigService _sysConfigService;

    #endregion

    /// <summary>
    /// The repositories are only queried through ReadOnly(). The SMS service sends every message,
    /// and the config service supplies the account name used to recognise agent-placed orders.
    /// </summary>
    public ScheduleController(IRepository<OrderMain> orderMainRepo, IRepository<OrderDetail> orderDetailRepo, IRepository<ProductMain> productRepo, 
                              IRepository<User> userRepo, ISmsModelService smsModelService, ISysConfigService sysConfigService)
    {
        _orderMainRepo = orderMainRepo;
        _orderDetailRepo = orderDetailRepo;
        _productRepo = productRepo;
        _userRepo = userRepo;

        _smsModelService = smsModelService;
        _sysConfigService = sysConfigService;
    }

    #endregion

    /// <summary>
    /// 寄送簡訊 即將到期通知
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public async Task<object> SmsNotifyUpcomingExpiry()
    {
        //-- 寄送簡訊
        Velvevio.Debug.AppendLog($"\r\n===========================================================\r\n[即將到期通知]續租簡訊提醒:\r\n===========================================================", true);
        // There is no try/catch here, so an exception from a query or from the SMS service escapes
        // the action instead of reaching the Ok below.
        await SendSmsNotify(Core.Enums.Notify.Type.即將到期通知);

        return base.Ok();
    }

    /// <summary>
    /// 寄送簡訊 到期通知
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public async Task<object> SmsNotifyExpiry()
    {
        //-- 寄送簡訊
        Velvevio.Debug.AppendLog($"\r\n===========================================================\r\n[到期通知]續租簡訊提醒:\r\n===========================================================", true);
        await SendSmsNotify(Core.Enums.Notify.Type.已到期通知);

        return base.Ok();
    }

    /// <summary>
    /// 寄送簡訊
    /// </summary>
    private async Task SendSmsNotify(Core.Enums.Notify.Type enType)
    {
        // qProduct stays an IQueryable, so EF Core folds it into the detail query as a subquery
        // rather than loading products separately.
        var qProduct = _productRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Recovery == 1);
        // These are order-level filters only: not deleted, EN_Status from 700 up to but not
        // including 800, and EN_Source 100 or 300. Line-level status is checked again in the
        // detail query.
        var qMainAll = _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.EN_Status >= 700 && r.EN_Status < 800
                                                        && (r.EN_Source == 100 || r.EN_Source == 300));

        Velvevio.Debug.AppendLog(qMainAll.ToQueryString() + $"\r\n", false);

        // The headers are loaded into memory because the detail query needs their ids and the
        // sending routine loops over them.
        var ltMainAll = await qMainAll.ToListAsync();

        Velvevio.Debug.AppendLog($"ltMainAll: " + ltMainAll.Count, true);

        if (ltMainAll != null && ltMainAll.Count > 0)
        {
            DateTime checkDate = DateTime.Today;

            // The upcoming type looks two days ahead: run on the 10th, it matches lines whose
            // EndDate equals the 12th at 00:00. The expired type uses today. Any other type keeps
            // the Today default.
            if (enType == Core.Enums.Notify.Type.即將到期通知)
                checkDate = DateTime.Today.AddDays(2);
            else if(enType == Core.Enums.Notify.Type.已到期通知)
                checkDate = DateTime.Today;

            // The order-id list is sent to the database as an IN list, so a very large ltMainAll
            // gives a long query. Bought lines (加購), lines with renew status 100 and products whose
            // EN_Recovery is not 1 are left out.
            var qDetailAll = _orderDetailRepo.ReadOnly()
                                                .Where(r => r.DeleteDatetime == null &&
                                                            r.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.加購 &&      //-- 不寄送買回的
                                                            ltMainAll.Select(o => o.Id).Contains(r.OrderId) &&
                                                            qProduct.Select(o => o.Id).Contains(r.ProductId) &&
                                                            r.EN_Status >= 700 &&
                                                            r.EN_RenewStatus != 100 &&
                                                            r.EndDate == checkDate);
            
            Velvevio.Debug.AppendLog(qDetailAll.ToQueryString() + $"\r\n", false);
        
            // If no line matches, every per-order list below is empty and nothing is sent.
            var ltDetailAll = await qDetailAll.ToListAsync();

            Velvevio.Debug.AppendLog($"ltDetailAll: " + ltDetailAll.Count, true);

            // Orders without matching lines are still passed in; the sending routine skips them.
            await SendSmsNotify(enType, ltMainAll, ltDetailAll);
        }
        else
        {
            Velvevio.Debug.AppendLog($"ltMainAll: No Data.", true);
        }
    }

    #region  ========== SendSmsNotify ==========
    /// <summary>
    /// 寄送簡訊
    /// </summary>
    private async Task SendSmsNotify(Core.Enums.Notify.Type enType, List<OrderMain> ltMainAll, List<OrderDetail> ltDetailAll)
    {
        //-- 小編代租用 API 訂單帳號
        string agentAccount = await _sysConfigService.GetCustomerOrderAgentAccount();

        // If no user has the configured account name, agent stays null and no order counts as
        // agent-placed.
        var agent = await _userRepo.ReadOnly().FirstOrDefaultAsync(r => r.DeleteDatetime == null && r.Username == agentAccount);
        
        // The owners of all orders are fetched in one query and then matched in memory for each
        // order.
        var ltUserAll = await _userRepo.ReadOnly().Where(r => r.DeleteDatetime == null &&
                                                            ltMainAll.Select(o => o.UserId).Contains(r.Id)).ToListAsync();

        //--代租用 訂單租客電話與訂單編號 (統整當作一則簡訊 通知小編代租用)
        List<string> agentOrderTenantList = new List<string>();

        foreach (OrderMain mainObj in ltMainAll)
        {
            // The size of this list is the count passed to the expiry messages. An empty list
            // means the order is skipped.
            List<OrderDetail> ltDetailList = ltDetailAll.Where(o => o.OrderId == mainObj.Id).ToList();

            if (ltDetailList.Count > 0)
            {
                // This is true only when the agent user was found and owns the order.
                bool isMemberPlatform = agent != null && mainObj.UserId == agent.Id;
                string tenantMobile = "";   //-- 收件人可能為租客 也有可能為訂單會員

                //-- 會員代租用
                if (isMemberPlatform)
                {
                    // For the payment type, agent-placed orders leave tenantMobile empty, so the
                    // phone check below fails and no payment message goes out for them.
                    if (enType != Core.Enums.Notify.Type.付款通知)
                    {
                        //-- 要統整當作一則簡訊
                        agentOrderTenantList.Add(mainObj.OrderNum + " " + mainObj.TenantName);

                        tenantMobile = mainObj.TenantMobile;
                    }
                }
                else    //--直接開會員帳號租
                {
                    // For a member's own order, the Username is used as the phone number. A
                    // missing user leaves it empty and the order is skipped.
                    User? user = ltUserAll.FirstOrDefault(o => o.Id == mainObj.UserId);

                    if(user != null)
                    {
                        tenantMobile = user.Username;
                    }
                }

                //-- 檢查是手機號碼
                if (!string.IsNullOrEmpty(tenantMobile) && !tenantMobile.StartsWith("010") && Velvevio.StringExtension.IsMobile(tenantMobile))
                {
                    if (enType == Core.Enums.Notify.Type.即將到期通知)
                    {
                        Velvevio.Debug.AppendLog(mainObj.OrderNum + $", 即將到期通知 SendUpcomingExpiryNotify: {tenantMobile}", true);
                        await _smsModelService.SendUpcomingExpiryNotify(tenantMobile, ltDetailList.Count, isMemberPlatform);
                    }
                    else if(enType == Core.Enums.Notify.Type.已到期通知)
                    {
                        Velvevio.Debug.AppendLog(mainObj.OrderNum + $", 已到期通知 SendExpiryNotify: {tenantMobile}", true);
                        await _smsModelService.SendExpiryNotify(tenantMobile, ltDetailList.Count, isMemberPlatform);
                    }
                    else if(enType == Core.Enums.Notify.Type.付款通知)
                    {
                        Velvevio.Debug.AppendLog(mainObj.OrderNum + $", 付款通知 SendPayment: {tenantMobile}", true);
                        // The payment message takes the order id rather than a line count.
                        await _smsModelService.SendPayment(tenantMobile, mainObj.Id);
                    }
                }
            }
        }

        //-- 統一向小編通知 代租用即將到期的訂單
        if (agentOrderTenantList.Count > 0)
        {
            // The list is filled only when isMemberPlatform is true, and that requires agent to be
            // non-null, so agent is always set here.
            string agentMobile = agent.Username;

            if(!string.IsNullOrEmpty(agentMobile) && !agentMobile.StartsWith("010") && Velvevio.StringExtension.IsMobile(agentMobile))
            {
                Velvevio.Debug.AppendLog($"通知小編：" + agentMobile, true);

                // Only the two expiry types reach this point with a non-empty list, so the payment
                // type has no branch here.
                if (enType == Core.Enums.Notify.Type.即將到期通知)
                {
                    await _smsModelService.SendUpcomingExpiryNotifyAgent(agentMobile, agentOrderTenantList);
                }
                else if (enType == Core.Enums.Notify.Type.已到期通知)
                {
                    await _smsModelService.SendExpiryNotifyAgent(agentMobile, agentOrderTenantList);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// 寄送簡訊 待付款
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    public async Task<object> SmsNotifyUnpaid()
    {
        Velvevio.Debug.AppendLog($"\r\n===========================================================\r\n待付款簡訊提醒:\r\n===========================================================", true);

        // The window covers the whole previous day: run at any time on the 10th, it keeps
        // CreateDatetime from the 9th at 00:00 up to but not including the 10th at 00:00, with
        // EN_Status above 100 and EN_PaymentStatus 100.
        var qMainAll = _orderMainRepo.ReadOnly().Where(r => r.DeleteDatetime == null &&
                                                            r.EN_Status > 100 &&
                                                            r.EN_PaymentStatus == 100 &&
                                                            (r.EN_Source == 100 || r.EN_Source == 300) &&
                                                            r.CreateDatetime >= DateTime.Today.AddDays(-1) &&
                                                            r.CreateDatetime < DateTime.Today);

        Velvevio.Debug.AppendLog(qMainAll.ToQueryString() + $"\r\n", false);

        var ltMainAll = await qMainAll.ToListAsync();

        if (ltMainAll != null && ltMainAll.Count > 0)
        {
            Velvevio.Debug.AppendLog($"ltMainAll: " + ltMainAll.Count, true);

            // This query filters on neither EndDate nor product, so any undeleted line with status
            // 200 or more makes its order eligible for a reminder.
            var qDetailAll = _orderDetailRepo.ReadOnly()
                                                .Where(r => r.DeleteDatetime == null &&
                                                            ltMainAll.Select(o => o.Id).Contains(r.OrderId) &&
                                                            r.EN_Status >= 200);

            Velvevio.Debug.AppendLog(qDetailAll.ToQueryString() + $"\r\n", false);

            var ltDetailAll = await qDetailAll.ToListAsync();

            Velvevio.Debug.AppendLog($"ltDetailAll: " + ltDetailAll.Count, true);

            // The sending routine ignores the line count for payments and sends once per order
            // that has at least one matching line.
            await SendSmsNotify(Core.Enums.Notify.Type.付款通知, ltMainAll, ltDetailAll);
        }
        else
        {
            Velvevio.Debug.AppendLog($"ltMainAll: No Data.", true);
        }

        return base.Ok();
    }
}
