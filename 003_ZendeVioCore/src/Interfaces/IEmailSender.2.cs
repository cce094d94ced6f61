/*
 * Declares one email send operation in two overloads, one for a single MimeKit MailboxAddress and
 * one for a list of them. Both share the same optional parameters for attachments, priority and
 * sender copies.
 */
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using MimeKit;
namespace ZendeVio.Core.Interfaces
{
    public interface IEmailSender
    {
        /// <summary>
        /// Attachments can arrive three ways: a single path, a non-generic ArrayList whose items
        /// are object-typed and need casting, or ready MimePart objects. Priority defaults to
        /// MessagePriority.Normal.
        /// </summary>
        Task SendEmailAsync(
            MailboxAddress email, 
            string subject, 
            string textBody,
            string htmlBody,
            string PathFileName = "",
            ArrayList alPathFileName = null,
            List<MimePart> laAttachment = null,
            MessagePriority messagePriority = MessagePriority.Normal,
            bool showUnSubscriptionInfo = false,
            bool CCSender = false,
            bool BCCSender = false);

        Task SendEmailAsync(
            List<MailboxAddress> emails, 
            string subject, 
            string textBody,
            string htmlBody,
            string PathFileName = "",
            ArrayList alPathFileName = null,
            List<MimePart> laAttachment = null,
            MessagePriority messagePriority = MessagePriority.Normal, 
            bool showUnSubscriptionInfo = false,
            bool CCSender = false,
            bool BCCSender = false);
    }
}
