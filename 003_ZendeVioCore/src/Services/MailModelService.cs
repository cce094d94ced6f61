/*
 * Builds HTML mail bodies from template files and sends payment-notice and password-reset emails.
 * GetMailBodyPayment loads the order's store, detail lines and shipping address. It nests child
 * lines under their top-level lines, fills placeholders, and removes template blocks whose values
 * are zero or empty. Each Send method builds its body first, then records it through the notify
 * log service, then hands it to the email sender. A failure in either call is written to the
 * exception log by LogException and rethrown as a generic API exception status.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Models;
using static ZendeVio.Core.Models.ExceptionLog.Input;
using static ZendeVio.Core.Models.Mail.OrderDetail;
using static ZendeVio.Core.Models.Mail.OrderMain;
using static ZendeVio.Core.Models.Store.Output;
using ZendeVio.Core.Su;
using MimeKit;
using User = ZendeVio.Core.Entities.User;

namespace ZendeVio.Core.Services

{
    public class MailModelService : IMailModelService
    {
        private readonly ISysConfigService _sysConfigService;
        private readonly IEmailSender _emailSender;
        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IExceptionLogService _exceptionLogService;
        private readonly INotifyLogService _notifyLogService;
        private readonly IProductService _productService;

        public MailModelService(ISysConfigService sysConfigService, IEmailSender emailSender, IOrderService orderService, IStoreService storeService, IExceptionLogService exceptionLogService, INotifyLogService notifyLogService, IProductService productService)
        {
            _sysConfigService = sysConfigService;
            _emailSender = emailSender;
            _orderService = orderService;
            _storeService = storeService;
            _exceptionLogService = exceptionLogService;
            _notifyLogService = notifyLogService;
            _productService = productService;
        }

        public async Task<string> GetMailBodyPayment(Entities.OrderMain mainObj)
        {
            // In a verbatim interpolated string the doubled backslashes stay as two characters
            // each, so the path keeps them as written.
            var fileName = @$"{Template.TemplateRoot}\\notify\\letters-payment.html";
            var mailBody = new Template(template: fileName);

            //Detail
            var storeObj = await _storeService.GetStoreWithMarket(mainObj.OwnerStoreId);

            // Both cash-on-delivery flags stay false unless the order has an owning store id above
            // zero, that store was found, and the order source is 通路. Only then are they copied
            // from the store's settings into DetailItemCharge along with the lines.
            bool isCodConsumableFee = false;
            bool isCodFreight = false;
            if (mainObj.OwnerStoreId > 0 && storeObj != null && mainObj.EN_Source == (int)Enums.OrderMain.Source.通路)
            {
                isCodConsumableFee = storeObj.Is_CodConsumableFee == 1;
                isCodFreight = storeObj.Is_CodFreight == 1;
            }

            var orderObj = new Models.Mail.OrderMain.Item();
            // orderObj is filled from mainObj here. Later steps read Id, pay method, shipping
            // method, tenant phone and remark from this copy.
            ConvertHelper.Reflection(orderObj, mainObj);
            var details = new DetailItemCharge()
            {
                List = new List<Models.Mail.OrderDetail.Item>(),
                IsCodConsumableFee = isCodConsumableFee,
                IsCodFreight = isCodFreight
            };

            // Details are fetched by the copied Id, so this depends on the reflection copy above
            // having set it.
            var ltDetailAll = await _orderService.GetOrderDetails(orderObj.Id);

            // When no detail list comes back, details.List stays empty and the totals below come
            // from an empty DetailItemCharge.
            if (ltDetailAll != null)
            {
                // The parent product codes and the seat-width map are used only as sort keys. The
                // attribute list is also reused below to look up seat-width names.
                var dcParentProductCode = await OrderHelper.GetParentProductCodes(_productService, ltDetailAll);
                var ltSeatWidthAttrs = await _productService.GetProductAttributes(Enums.ProductAttributes.Type.座寬);
                var dcSeatWidthCm = OrderHelper.BuildSeatWidthCmMap(ltSeatWidthAttrs);
                foreach (var kv in ltDetailAll
                    .Where(o => o.ParentProductId == -1
                                || (o.ParentProductId > 0 && o.ParentOrderDetailId == -1))
                    .OrderBy(o => o.EN_Status)
                    .ThenBy(o => o.StartDate)
                    .ThenBy(o => o.EndDate)
                    .ThenBy(o => OrderHelper.ProductFamilySortKey(o.ParentProductId, dcParentProductCode), StringComparer.InvariantCulture)
                    .ThenBy(o => OrderHelper.SeatWidthSortKey(o.SeatWidthAttrId, dcSeatWidthCm))
                    .ThenBy(o => o.EN_BuyType)
                    .ThenBy(o => o.ProductCode, StringComparer.InvariantCulture)
                    .ThenBy(o => o.Id))
                {
                    var item = new Models.Mail.OrderDetail.Item();
                    ConvertHelper.Reflection(item, kv);
                    // The name is set only when the id is positive and found in the attribute
                    // list. Otherwise SeatWidthAttrName keeps whatever the reflection copy left.
                    if (kv.SeatWidthAttrId is > 0 && ltSeatWidthAttrs != null)
                    {
                        var seatAttr = ltSeatWidthAttrs.FirstOrDefault(o => o.Id == kv.SeatWidthAttrId.Value);
                        if (seatAttr != null)
                        {
                            item.SeatWidthAttrName = seatAttr.Name;
                        }
                    }
                    // Only direct children, whose ParentOrderDetailId equals this line's Id, are
                    // handed to the helper.
                    var ltDetail = ltDetailAll.Where(o => o.ParentOrderDetailId == kv.Id).ToList();
                    var helper = new OrderHelper.TransformTo.SubDetail()
                    {
                        mainDetailItem = kv,
                        ltDetailAll = ltDetail
                    };

                    // The helper is asked for three separate lists from the same children, one for
                    // each of these buy types.
                    item.ltGifts = helper.ltSubDetails(Enums.OrderDetail.BuyType.贈送_耗材);
                    item.ltSupplies = helper.ltSubDetails(Enums.OrderDetail.BuyType.加租_配件耗材);
                    item.ltAdditions = helper.ltSubDetails(Enums.OrderDetail.BuyType.加購);

                    details.List.Add(item);
                }
            }

            // The DetailItem child block is bound to the sorted list. Totals are then formatted
            // with N0: no decimals and culture group separators, so 12345.6 becomes "12,346" with
            // a comma separator.
            mailBody.Child("DetailItem", true).Bind(details.List);
            mailBody.ReplaceString("{SubTotal}", details.SubTotal.ToString("N0"));
            mailBody.ReplaceString("{Total}", details.Total.ToString("N0"));

            // Each optional amount follows the same rule: above zero fills its placeholder; zero
            // or negative removes its whole block from the mail.
            if (details.ConsumableFee > 0)
            {
                mailBody.ReplaceString("{ConsumableFee}", details.ConsumableFee.ToString("N0"));
            }
            else
            {
                mailBody.RemoveBlock("ConsumableFee");
            }

            if (details.Deposit > 0)
            {
                mailBody.ReplaceString("{Deposit}", details.Deposit.ToString("N0"));
            }
            else
            {
                mailBody.RemoveBlock("Deposit");
            }

            if (details.SuppliesTotal > 0)
            {
                mailBody.ReplaceString("{SuppliesTotal}", details.SuppliesTotal.ToString("N0"));
            }
            else
            {
                mailBody.RemoveBlock("SuppliesTotal");
            }

            if (details.AdditionsTotal > 0)
            {
                mailBody.ReplaceString("{AdditionsTotal}", details.AdditionsTotal.ToString("N0"));
            }
            else
            {
                mailBody.RemoveBlock("AdditionsTotal");
            }

            if (details.Freightage > 0)
            {
                mailBody.ReplaceString("{Freightage}", details.Freightage.ToString("N0"));
            }
            else
            {
                mailBody.RemoveBlock("Freightage");
            }

            // The block named for pay method 100 is kept only when the order's pay method is
            // ATM轉帳.
            if (orderObj.EN_PayMethod != (int)Enums.OrderMain.PayMethod.ATM轉帳)
            {
                mailBody.RemoveBlock("IsPayMethod100");
            }

            // Phone and remark blocks are removed only for null or zero-length strings. A string
            // of spaces keeps its block.
            if (orderObj.TenantPhone == null || orderObj.TenantPhone.Length == 0)
            {
                mailBody.RemoveBlock("IsNotEmpty_TenantPhone");
            }

            if (orderObj.Remark == null || orderObj.Remark.Length == 0)
            {
                mailBody.RemoveBlock("IsNotEmpty_Remark");
            }

            var deliveryObj = await _orderService.GetDeliveryObj(mainObj.Id, Enums.OrderAddress.Type.出貨);

            // Receiver, mobile and phone are filled before the phone check, so an empty phone is
            // replaced and then its block is dropped.
            mailBody.ReplaceString("{DeliveryReceiver}", deliveryObj.Receiver);
            mailBody.ReplaceString("{DeliveryMobile}", deliveryObj.Mobile);
            mailBody.ReplaceString("{DeliveryPhone}", deliveryObj.Phone);
            if (deliveryObj.Phone == null || deliveryObj.Phone.Length == 0)
            {
                mailBody.RemoveBlock("IsNotEmpty_DeliveryPhone");
            }
            // Each shipping branch keeps one of the IsShippingMethod100–400 blocks by removing the
            // other three: ship-to-store keeps 100, 到府收送 200, 龜山工廠自取及歸還 300, 中和公司自取及歸還 400. Any
            // other shipping method leaves all four blocks and {ShippingMethod} untouched. For
            // store delivery the enum member name becomes the displayed method text.
            if (OrderHelper.IsShipToStore(orderObj.EN_ShippingMethod))
            {
                mailBody.ReplaceString("{ShippingMethod}", ((Enums.OrderMain.ShippingMethod)orderObj.EN_ShippingMethod).ToString());
                mailBody.RemoveBlock("IsShippingMethod200");
                mailBody.RemoveBlock("IsShippingMethod300");
                mailBody.RemoveBlock("IsShippingMethod400");

                var storeItem = await _storeService.GetStore(deliveryObj.StoreId);

                // When the delivery store is not found, the market name gets fallback text and the
                // other store fields are blanked, so no raw placeholders reach the mail.
                if (storeItem != null)
                {
                    mailBody.ReplaceString("{DeliveryMarketName}", storeItem.MarketName);
                    mailBody.ReplaceString("{DeliveryStoreName}", storeItem.Name);
                    mailBody.ReplaceString("{DeliveryStoreCounty}", storeItem.County);
                    mailBody.ReplaceString("{DeliveryStoreCity}", storeItem.City);
                    mailBody.ReplaceString("{DeliveryStoreAddress}", storeItem.Address);
                }
                else
                {
                    mailBody.ReplaceString("{DeliveryMarketName}", "無店家資料");
                    mailBody.ReplaceString("{DeliveryStoreName}", "");
                    mailBody.ReplaceString("{DeliveryStoreCounty}", "");
                    mailBody.ReplaceString("{DeliveryStoreCity}", "");
                    mailBody.ReplaceString("{DeliveryStoreAddress}", "");
                }
            }
            else if (orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.到府收送)
            {
                mailBody.ReplaceString("{ShippingMethod}", "到府收送");
                mailBody.RemoveBlock("IsShippingMethod100");
                mailBody.RemoveBlock("IsShippingMethod300");
                mailBody.RemoveBlock("IsShippingMethod400");

                mailBody.ReplaceString("{DeliveryCounty}", deliveryObj.County);
                mailBody.ReplaceString("{DeliveryCity}", deliveryObj.City);
                mailBody.ReplaceString("{DeliveryZipCode}", deliveryObj.ZipCode);
                mailBody.ReplaceString("{DeliveryAddress}", deliveryObj.Address);
            }
            else if (orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.龜山工廠自取及歸還)
            {
                mailBody.ReplaceString("{ShippingMethod}", "龜山工廠自取及歸還");
                mailBody.RemoveBlock("IsShippingMethod100");
                mailBody.RemoveBlock("IsShippingMethod200");
                mailBody.RemoveBlock("IsShippingMethod400");
            }
            else if (orderObj.EN_ShippingMethod == (int)Enums.OrderMain.ShippingMethod.中和公司自取及歸還)
            {
                mailBody.ReplaceString("{ShippingMethod}", "中和公司自取及歸還");
                mailBody.RemoveBlock("IsShippingMethod100");
                mailBody.RemoveBlock("IsShippingMethod200");
                mailBody.RemoveBlock("IsShippingMethod300");
            }

            // These fields are shared by every order. CreateDatetime is shown to the minute on a
            // 24-hour clock.
            var webRoot = await _sysConfigService.GetUrlZendeVio();
            mailBody
                .ReplaceString("{webRoot}", webRoot)
                .ReplaceString("{orderId}", orderObj.Id.ToString())
                .ReplaceString("{OrderNum}", orderObj.OrderNum.ToString())
                .ReplaceString("{CreateDatetime}", orderObj.CreateDatetime.ToString("yyyy-MM-dd HH:mm"))
                ;
            // Binding the order model comes after the explicit replacements above. The built
            // result is then returned as the mail body.
            mailBody.Bind(orderObj);
            return mailBody.ResultAfterBuildAll;
        }

        public async Task SendPayment(string email, long orderId)
        {
            var mainObj = await _orderService.CheckAndGetOrderMain(orderId);

            // The subject is the configured system name followed by a fixed suffix.
            var subject = await _sysConfigService.GetSystemName() + "付款通知信";
            var mailBody = await GetMailBodyPayment(mainObj);

            // The recipient address is the email argument, not an address on the order; the order
            // supplies only the display name.
            var receiver = new MailboxAddress(mainObj.TenantName, email);
            try
            {
                // The log entry is written before sending, so it exists even if sending fails. If
                // logging itself throws, the send is skipped and the catch below runs.
                await _notifyLogService.Create(new Models.NotifyLog.Create()
                {
                    enMethod = Enums.Notify.Method.Email,
                    enType = Enums.Notify.Type.付款通知,
                    Receiver = email,
                    Content = mailBody
                });
                await _emailSender.SendEmailAsync(receiver, subject, null, mailBody, "");
            }
            catch (Exception e)
            {
                // The exception message is deserialized as an exception-log record, or logged as
                // it stands when it is plain text. The caller gets only the generic exception status.
                await LogException(e.Message);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }
        }

        /// <summary>
        /// Exception messages that parse as a serialized exception-log Create are stored as given.
        /// Any parse failure wraps the raw text with this service as Source. If deserialization
        /// returns null, nothing is written.
        /// </summary>
        private async Task LogException(string message)
        {
            Create createObj;
            try
            {
                createObj = JsonHelper.Deserialize<Create>(message);
            }
            catch
            {
                createObj = new Create { Source = "MailModelService", ErrMsg = message };
            }
            if (createObj != null)
            {
                await _exceptionLogService.Create(createObj);
            }
        }

        public async Task<string> GetMailBodyResetPassword(User user)
        {
            var fileName = @$"{Template.TemplateRoot}\\notify\\letters-forgot.html";
            var mailBody = new Template(template: fileName);

            var webRoot = await _sysConfigService.GetUrlZendeVio();

            var systemName = await _sysConfigService.GetSystemName();
            mailBody.ReplaceString("{webRoot}", webRoot);
            mailBody.ReplaceString("{SystemName}", systemName);
            // The user's captcha is inserted as it stands; this body has no blocks to remove.
            mailBody.ReplaceString("{Captcha}", user.Captcha);
            return mailBody.ResultAfterBuildAll;
        }

        public async Task SendResetPassword(User user)
        {
            var subject = await _sysConfigService.GetSystemName() + "密碼變更驗證";
            var mailBody = await GetMailBodyResetPassword(user);

            // Username is used as the mail address here and as the notify-log receiver, so it must
            // hold a deliverable address.
            var receiver = new MailboxAddress(user.Name, user.Username);
            try
            {
                await _notifyLogService.Create(new Models.NotifyLog.Create()
                {
                    enMethod = Enums.Notify.Method.Email,
                    enType = Enums.Notify.Type.重新設定密碼,
                    Receiver = user.Username,
                    Content = mailBody
                });
                await _emailSender.SendEmailAsync(receiver, subject, null, mailBody, "");
            }
            catch (Exception e)
            {
                await LogException(e.Message);
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }
        }
    }
}
