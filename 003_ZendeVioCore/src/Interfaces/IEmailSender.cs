/*
 * Async email sending through MimeKit types: one overload takes a single MailboxAddress and the
 * other a list. Both accept text and HTML bodies, attachments given as one path, an ArrayList of
 * paths or MimePart objects, a priority, and flags for unsubscribe info and for copying the
 * sender.
 */
using MimeKit;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace ZendeVio.Core.Interfaces
{
    public interface IEmailSender
    {
        /// <param name="alPathFileName">ArrayList path 集合</param>
        /// <param name="laAttachment">MimeKit.MimePart 集合</param>
        Task SendEmailAsync(MailboxAddress email, string subject, string textBody, string htmlBody, string PathFileName = "", System.Collections.ArrayList alPathFileName = null, List<MimePart> laAttachment = null, MessagePriority messagePriority = MessagePriority.Normal, bool showUnSubscriptionInfo = false, bool CCSender = false, bool BCCSender = false);
        Task SendEmailAsync(List<MailboxAddress> emails, string subject, string textBody, string htmlBody, string PathFileName = "", System.Collections.ArrayList alPathFileName = null, List<MimePart> laAttachment = null, MessagePriority messagePriority = MessagePriority.Normal, bool showUnSubscriptionInfo = false, bool CCSender = false, bool BCCSender = false);

    }
}
