/*
 * Builds the HTML bodies for the payment-notice and password-reset emails from template files,
 * then sends them. GetMailBodyPayment loads the order's store, details and shipping address and
 * fills the template, while SendPayment and SendResetPassword wrap the body builders. Each send
 * method writes a notify-log row before calling the email sender. If either the log write or the
 * send throws, the method records an exception log and rethrows a CustomException.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.Mail;
using ZendeVio.Core.Models.Mail.OrderMain;
using ZendeVio.Core.Models.Order;
using ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Services;
using ZendeVio.Core.Su;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeVio.Core.Enums.OrderDetail;

namespace ZendeVio.Core.Services
{
    /// <summary>
    /// Depends only on injected services and keeps no per-call state, so one instance can build and
    /// send many mails.
    /// </summary>
    public class MailModelService : IMailModelService
    {

        private readonly ISysConfigService _sysConfigService;
        private readonly IEmailSender _emailSender;
        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IExceptionLogService _exceptionLogService;
        private readonly INotifyLogService _notifyLogService;

        public MailModelService(
            ISysConfigService sysConfigService,
            IEmailSender emailSender,
            IOrderService orderService,
            IStoreService storeService,
            IExceptionLogService exceptionLogService,
            INotifyLogService notifyLogService
            )
        {
            _sysConfigService = sysConfigService;
            _emailSender = emailSender;
            _orderService = orderService;
            _storeService = storeService;
            _exceptionLogService = exceptionLogService;
            _notifyLogService = notifyLogService;
        }

        #region 付款通知 

        /// <summary>
        /// Fills placeholders in a fixed order: detail rows first, then totals, shipping and order
        /// header, and finally a general bind of the order object for whatever tokens remain.
        /// </summary>
        public async Task<string> GetMailBodyPayment(OrderMain mainObj)
        {
            var mailBody = new Template($"{Template.TemplateRoot}\\notify\\letters-payment.html");

            StoreWithMarket storeObj = await _storeService.GetStoreWithMarket(mainObj.OwnerStoreId);
            bool isCodConsumableFee = false;
            bool isCodFreight = false;
            // The COD flags are set only for 店家前台 orders whose store id is positive and whose
            // store is found. For an order with OwnerStoreId 0, the store lookup still runs, but
            // both flags stay false.
            if (mainObj.OwnerStoreId > 0 && storeObj != null && mainObj.EN_Source == (int)Source.店家前台)
            {
                isCodConsumableFee = storeObj.Is_CodConsumableFee == 1;
                isCodFreight = storeObj.Is_CodFreight == 1;
            }
            Models.Mail.OrderMain.Item orderObj = new Models.Mail.OrderMain.Item();
            // Copies matching properties of the entity into the mail model, so the rest of the
            // method reads order fields from orderObj.
            ConvertHelper.Reflection(orderObj, mainObj);
            DetailItemCharge details = new DetailItemCharge()
            {
                List = new List<Models.Mail.OrderDetail.Item>(),
                IsCodConsumableFee = isCodConsumableFee,
                IsCodFreight = isCodFreight
            };

            List<Entities.OrderDetail> ltOrderDetails = await _orderService.GetOrderDetails(orderObj.Id);
            if (ltOrderDetails != null)
            {
                // Only top-level details (ParentProductId == -1) become rows, sorted by start
                // date, then end date, then product name, so the mail lists rental periods in time
                // order.
                foreach (var item in ltOrderDetails.Where(o => o.ParentProductId == -1).OrderBy(o => o.StartDate).ThenBy(o => o.EndDate).ThenBy(o => o.ProductName).ToList())
                {
                    var mailItem = new Models.Mail.OrderDetail.Item();
                    ConvertHelper.Reflection(mailItem, item);
                    // Child details are those whose ParentProductId equals this row's ProductId.
                    // They are split by BuyType into gifts, supplies and additions for the row's
                    // sub-lists.
                    var ltSubDetails = ltOrderDetails.Where(o => o.ParentProductId == item.ProductId).ToList();
                    var sub = new OrderHelper.TransformTo.SubDetail() { mainDetailItem = item, ltDetailAll = ltSubDetails };
                    mailItem.ltGifts = sub.ltSubDetails(BuyType.贈送_耗材);
                    mailItem.ltSupplies = sub.ltSubDetails(BuyType.加租_配件耗材);
                    mailItem.ltAdditions = sub.ltSubDetails(BuyType.加購);
                    details.List.Add(mailItem);
                }
            }
            // The format arguments are handed to the template binder: two "N0" number formats and
            // a "yyyy/MM/dd" date format.
            mailBody.Child("DetailItem").Bind(details.List, "N0", "N0", "yyyy/MM/dd");
            mailBody.ReplaceString("{SubTotal}", details.SubTotal.ToString("N0")).ReplaceString("{Total}", details.Total.ToString("N0"));
            // Each optional charge is filled only when greater than zero. A zero or negative
            // amount removes its whole block from the template, so the line does not appear at
            // all.
            if (details.ConsumableFee > 0)
                mailBody.ReplaceString("{ConsumableFee}", details.ConsumableFee.ToString("N0"));
            else
                mailBody.RemoveBlock("ConsumableFee");
            if (details.Deposit > 0)
                mailBody.ReplaceString("{Deposit}", details.Deposit.ToString("N0"));
            else
                mailBody.RemoveBlock("Deposit");
            if (details.SuppliesTotal > 0)
                mailBody.ReplaceString("{SuppliesTotal}", details.SuppliesTotal.ToString("N0"));
            else
                mailBody.RemoveBlock("SuppliesTotal");
            if (details.AdditionsTotal > 0)
                mailBody.ReplaceString("{AdditionsTotal}", details.AdditionsTotal.ToString("N0"));
            else
                mailBody.RemoveBlock("AdditionsTotal");
            if (details.Freightage > 0)
                mailBody.ReplaceString("{Freightage}", details.Freightage.ToString("N0"));
            else
                mailBody.RemoveBlock("Freightage");

            // The IsPayMethod100 block stays only for ATM線上付款 orders.
            if (orderObj.EN_PayMethod != (int)PayMethod.ATM線上付款)
                mailBody.RemoveBlock("IsPayMethod100");
            if (string.IsNullOrEmpty(orderObj.TenantPhone))
                mailBody.RemoveBlock("IsNotEmpty_TenantPhone");
            if (string.IsNullOrEmpty(orderObj.Remark))
                mailBody.RemoveBlock("IsNotEmpty_Remark");

            DeliveryObj deliveryObj = await _orderService.GetDeliveryObj(mainObj.Id, Enums.OrderAddress.Type.出貨);
            mailBody.ReplaceString("{DeliveryReceiver}", deliveryObj.Receiver).ReplaceString("{DeliveryMobile}", deliveryObj.Mobile).ReplaceString("{DeliveryPhone}", deliveryObj.Phone);
            if (string.IsNullOrEmpty(deliveryObj.Phone))
                mailBody.RemoveBlock("IsNotEmpty_DeliveryPhone");
            // Each shipping method keeps its own IsShippingMethod block and removes the other
            // three. A method matching none of these branches leaves all four blocks in place, and
            // this chain does not fill {ShippingMethod}.
            if (orderObj.EN_ShippingMethod == (int)ShippingMethod.到店自取)
            {
                mailBody.ReplaceString("{ShippingMethod}", "到店自取及歸還").RemoveBlock("IsShippingMethod200").RemoveBlock("IsShippingMethod300").RemoveBlock("IsShippingMethod400");
                var storeObj1 = await _storeService.GetStore(deliveryObj.StoreId);
                // When the pickup store is not found, the market name shows "無店家資料" and the other
                // store fields are blanked, so no raw placeholders remain.
                if (storeObj1 != null)
                    mailBody.ReplaceString("{DeliveryMarketName}", storeObj1.MarketName).ReplaceString("{DeliveryStoreName}", storeObj1.Name).ReplaceString("{DeliveryStoreCounty}", storeObj1.County).ReplaceString("{DeliveryStoreCity}", storeObj1.City).ReplaceString("{DeliveryStoreAddress}", storeObj1.Address);
                else
                    mailBody.ReplaceString("{DeliveryMarketName}", "無店家資料").ReplaceString("{DeliveryStoreName}", "").ReplaceString("{DeliveryStoreCounty}", "").ReplaceString("{DeliveryStoreCity}", "").ReplaceString("{DeliveryStoreAddress}", "");
            }
            else if (orderObj.EN_ShippingMethod == (int)ShippingMethod.到府收送)
            {
                mailBody.ReplaceString("{ShippingMethod}", "到府收送").RemoveBlock("IsShippingMethod100").RemoveBlock("IsShippingMethod300").RemoveBlock("IsShippingMethod400")
                    .ReplaceString("{DeliveryCounty}", deliveryObj.County).ReplaceString("{DeliveryCity}", deliveryObj.City).ReplaceString("{DeliveryZipCode}", deliveryObj.ZipCode).ReplaceString("{DeliveryAddress}", deliveryObj.Address);
            }
            else if (orderObj.EN_ShippingMethod == (int)ShippingMethod.龜山工廠自取)
            {
                mailBody.ReplaceString("{ShippingMethod}", "龜山工廠自取及歸還").RemoveBlock("IsShippingMethod100").RemoveBlock("IsShippingMethod200").RemoveBlock("IsShippingMethod400");
            }
            else if (orderObj.EN_ShippingMethod == (int)ShippingMethod.中和公司自取)
            {
                mailBody.ReplaceString("{ShippingMethod}", "中和公司自取及歸還").RemoveBlock("IsShippingMethod100").RemoveBlock("IsShippingMethod200").RemoveBlock("IsShippingMethod300");
            }

            string webRoot = await _sysConfigService.GetUrlZendeVio();
            // CreateDatetime is formatted here as "yyyy-MM-dd HH:mm", which includes the time,
            // unlike the date-only format passed to the binds.
            mailBody.ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{orderId}", orderObj.Id.ToString())
                .ReplaceString("{OrderNum}", orderObj.OrderNum.ToString())
                .ReplaceString("{CreateDatetime}", orderObj.CreateDatetime.ToString("yyyy-MM-dd HH:mm"));

            mailBody.Bind(orderObj, "N0", "N0", "yyyy/MM/dd");

            return mailBody.ResultAfterBuildAll;
        }

        /// <summary>
        /// The body is built before the try block, so errors while loading or rendering the order
        /// propagate unchanged instead of being turned into CustomException.
        /// </summary>
        public async Task SendPayment(string email, long orderId)
        {
            OrderMain mainObj = await _orderService.CheckAndGetOrderMain(orderId);
            string systemName = await _sysConfigService.GetSystemName();
            string subject = $"{systemName}付款通知信";
            string mailBody = await GetMailBodyPayment(mainObj);
            // The recipient address is the email argument, not an address stored on the order;
            // only the display name comes from the order's tenant.
            var receiver = new MailboxAddress(mainObj.TenantName, email);
            try
            {
                // The notify log is written before sending, so a row with the full body exists
                // even when the send then fails.
                await _notifyLogService.Create(new Models.NotifyLog.Create()
                {
                    enMethod = Notify.Method.Email,
                    enType = Notify.Type.付款通知,
                    Receiver = email,
                    Content = mailBody
                });
                await _emailSender.SendEmailAsync(receiver, subject, null, mailBody);
            }
            catch (Exception ex)
            {
                // Parses the exception message as JSON into an exception-log input, stores it, and
                // replaces the original exception with a generic ApiStatus exception.
                var bodyParse = JsonHelper.Deserialize<Models.ExceptionLog.Input.Create>(ex.Message);
                await _exceptionLogService.Create(bodyParse);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }
        }
        #endregion

        #region 重新設定密碼 
        public async Task<string> GetMailBodyResetPassword(User user)
        {
            var mailBody = new Template($"{Template.TemplateRoot}\\notify\\letters-forgot.html");
            string webRoot = await _sysConfigService.GetUrlZendeVio();
            string systemName = await _sysConfigService.GetSystemName();
            // The reset mail carries the user's Captcha value, which must already be set on the
            // user before this is called.
            mailBody.ReplaceString("{webRoot}", webRoot).ReplaceString("{SystemName}", systemName).ReplaceString("{Captcha}", user.Captcha);
            return mailBody.ResultAfterBuildAll;
        }

        public async Task SendResetPassword(User user)
        {
            string systemName = await _sysConfigService.GetSystemName();
            string subject = $"{systemName}密碼變更驗證";
            string mailBody = await GetMailBodyResetPassword(user);
            // Username is used as the mailbox address and Name as the display name.
            var receiver = new MailboxAddress(user.Name, user.Username);
            try
            {
                await _notifyLogService.Create(new Models.NotifyLog.Create()
                {
                    enMethod = Notify.Method.Email,
                    enType = Notify.Type.重新設定密碼,
                    Receiver = user.Username,
                    Content = mailBody
                });
                await _emailSender.SendEmailAsync(receiver, subject, null, mailBody);
            }
            catch (Exception ex)
            {
                var bodyParse = JsonHelper.Deserialize<Models.ExceptionLog.Input.Create>(ex.Message);
                await _exceptionLogService.Create(bodyParse);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }
        }
        #endregion
    }
}
