/*
 * Builds a MIME message with MimeKit and sends it over a single SMTP connection with MailKit,
 * using the sender identity and server settings injected at construction. The single-address
 * overload only logs in debug mode and forwards to the list overload, which does all the work.
 * That overload puts text, optional HTML and attachments into the body, and adds From, To, and
 * optional Cc and Bcc. It then connects, authenticates, sends and disconnects. Any failure during
 * sending surfaces as a new Exception whose message is a JSON ExceptionLog create record.
 */
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.Threading.Tasks;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using ZendeVio.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using static ZendeVio.Core.Models.EmailSender;

namespace ZendeVio.Infrastructure.Services
{
    public class EmailSender : IEmailSender
    {
        private readonly SenderInfo _senderInfo;
        private readonly ServerInfo _serverInfo;

        public EmailSender(SenderInfo senderInfo, ServerInfo serverInfo)
        {
            _senderInfo = senderInfo;
            _serverInfo = serverInfo;
        }

        public async Task SendEmailAsync(MailboxAddress email, string subject, string textBody, string htmlBody, string PathFileName = "", ArrayList alPathFileName = null, List<MimePart> laAttachment = null,
            MessagePriority messagePriority = MessagePriority.Normal, bool showUnSubscriptionInfo = false, bool CCSender = false, bool BCCSender = false)
        {
            if(ZendeVio.Core.Su.Debug.IsDebug)
                ZendeVio.Core.Su.Debug.AppendLog($@"
=========================================================================== 
EmailSender.SendEmailAsync, IsDebug 
 email: {email}
 subject: {subject}
textBody: {textBody}
htmlBody: {htmlBody}
===========================================================================
", true);

            await SendEmailAsync(new List<MailboxAddress>() { email }, subject, textBody, htmlBody, PathFileName, alPathFileName, laAttachment, messagePriority, showUnSubscriptionInfo, CCSender, BCCSender);
        }

        public async Task SendEmailAsync(List<MailboxAddress> emails, string subject, string textBody, string htmlBody, string PathFileName = "", ArrayList alPathFileName = null, List<MimePart> laAttachment = null,
            MessagePriority messagePriority = MessagePriority.Normal, bool showUnSubscriptionInfo = false, bool CCSender = false, bool BCCSender = false)
        {
            var message = new MimeMessage();

            // Line breaks are flattened out of the header, so a subject of "Order\r\nShipped"
            // becomes "Order Shipped"; CR LF is replaced first so it yields one space, not two.
            message.Subject = subject.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");

            var bodyBuilder = new BodyBuilder();
            bodyBuilder.TextBody = textBody;

            // With a null htmlBody the message stays text-only, and the unsubscribe footer is
            // skipped even when showUnSubscriptionInfo is true, because the footer is only ever
            // appended to HTML.
            if (htmlBody != null)
            {
                bodyBuilder.HtmlBody = htmlBody ?? "";

                if (showUnSubscriptionInfo)
                {
                    bodyBuilder.HtmlBody += $"<br>如果不想繼續接收來自 {_senderInfo.Name} 的電子郵件，請點擊 <a href='{_senderInfo.UnSubscriptionUrl}'>取消訂閱</a> 前往帳戶設定。";
                }
            }

            if (!string.IsNullOrEmpty(PathFileName))
                bodyBuilder.Attachments.Add(PathFileName ?? "");

            if (alPathFileName != null)
            {
                // The foreach casts each element to string, so a non-string item throws
                // InvalidCastException; each string is read as a file path and attached from disk.
                foreach (string item in alPathFileName)
                {
                    bodyBuilder.Attachments.Add(item);
                }
            }

            message.Body = bodyBuilder.ToMessageBody();

            if (laAttachment != null)
            {
                foreach (var item in laAttachment)
                {
                    bodyBuilder.Attachments.Add(item);
                }
                // The body is rebuilt because the one built above was created before these
                // MimeParts were added and does not contain them.
                message.Body = bodyBuilder.ToMessageBody();
            }

            message.From.Add(new MailboxAddress(Encoding.UTF8, _senderInfo.Name, _senderInfo.Email));

            foreach (var email in emails)
            {
                // Sets UTF-8 on the caller's own MailboxAddress objects, so the change is still
                // visible to the caller after the call.
                email.Encoding = Encoding.UTF8;
                message.To.Add(email);
            }

            message.Priority = messagePriority;

            // Cc is added only when requested and the configured list is not blank; entries are
            // split on ';' and each entry serves as both display name and address, so a list with
            // two entries gives two Cc recipients.
            if (CCSender && _senderInfo.CCEmails.Trim() != string.Empty)
            {
                foreach (string item in _senderInfo.CCEmails.Split(';'))
                {
                    message.Cc.Add(new MailboxAddress(item, item));
                }
            }

            if (BCCSender && _senderInfo.BCCEmails.Trim() != string.Empty)
            {
                foreach (string item in _senderInfo.BCCEmails.Split(';'))
                {
                    message.Bcc.Add(new MailboxAddress(item, item));
                }
            }

            try
            {
                using (var client = new SmtpClient())
                {
                    client.Connect(_serverInfo.Host, int.Parse(_serverInfo.Port), MailKit.Security.SecureSocketOptions.Auto);

                    client.Authenticate(_serverInfo.Username, _serverInfo.Password);

                    await client.SendAsync(message);
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                // The original exception is not attached as InnerException; its full ToString text
                // travels only inside the JSON message.
                throw new Exception(Core.Helpers.JsonHelper.ToJson(new Core.Models.ExceptionLog.Input.Create() { Source = "EmailSender.SendEmailAsync", ErrMsg = ex.ToString() }));
            }
        }
    }
}
