/*
 * Builds and sends email through System.Net.Mail. Both send methods flatten the subject to one
 * line, pick the subject encoding, fill recipients through AddMailAddress, and attach files,
 * optionally renaming them from a hashtable keyed by path. They then send through an SMTP client.
 * The static server name, Gmail flag and credentials are shared by every call and must be set
 * first. SendMail reads them only when no client is passed in, while SendMail_TLS always takes the
 * server name and uses the credentials as a fallback.
 */
using System;
using System.Collections;
using System.Net.Mail;
using System.Text;

namespace Velvevio
{
    public class Mail
    {
        /// <summary>
        /// Host for SendMail's non-Gmail path, and the host SendMail_TLS uses on every call.
        /// </summary>
        public static string SMTP_SERVER_NAME = "";
        /// <summary>
        /// When true and no client is passed, SendMail sends through Gmail on port 587 with SSL and
        /// ignores SMTP_SERVER_NAME.
        /// </summary>
        public static bool IsSendWithGmail = false;
        /// <summary>
        /// Used for Gmail sends in SendMail, and by SendMail_TLS when its own username or password
        /// argument is null.
        /// </summary>
        public static string Username = "";
        public static string Password = "";

        /// <summary>
        /// Adds the To, CC and BCC lists to the message. Each list is split on commas and
        /// semicolons, each entry is trimmed, and blank entries are skipped. All three strings must
        /// be non-null. The first address that fails to parse stops the method, and any addresses
        /// added before it stay on the message.
        /// </summary>
        public static void AddMailAddress(MailMessage M, string ToMails, string CC, string BCC)
        {
            string[] array = ToMails.Replace(",", ";").Split(';');
            foreach (string text in array)
            {
                if (text.Trim().Length > 0)
                {
                    try
                    {
                        M.To.Add(new MailAddress(text.Trim()));
                    }
                    catch (Exception ex)
                    {
                        // The untrimmed entry is logged, and the rethrow means no later address in
                        // any of the lists gets added.
                        Debug.AppendLog("AddMailAddress Error For '" + text + "', EX: " + ex.ToString());
                        throw new ZendeVio.Core.Middlewares.CustomException<ZendeVio.Core.Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.AddMailAddressError);
                    }
                }
            }

            // An empty CC skips the loop entirely. Splitting it would only yield one blank entry,
            // which would be skipped anyway.
            if (CC.Length > 0)
            {
                array = CC.Replace(",", ";").Split(';');
                foreach (string text2 in array)
                {
                    if (text2.Trim().Length > 0)
                    {
                        try
                        {
                            M.CC.Add(new MailAddress(text2.Trim()));
                        }
                        catch (Exception ex2)
                        {
                            Debug.AppendLog("AddMailAddress Error For '" + text2 + "', EX: " + ex2.ToString());
                            throw new ZendeVio.Core.Middlewares.CustomException<ZendeVio.Core.Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.AddMailAddressError);
                        }
                    }
                }
            }

            if (BCC.Length > 0)
            {
                array = BCC.Replace(",", ";").Split(';');
                foreach (string text3 in array)
                {
                    if (text3.Trim().Length > 0)
                    {
                        try
                        {
                            M.Bcc.Add(new MailAddress(text3.Trim()));
                        }
                        catch (Exception ex3)
                        {
                            Debug.AppendLog("AddMailAddress Error For '" + text3 + "', EX: " + ex3.ToString());
                            throw new ZendeVio.Core.Middlewares.CustomException<ZendeVio.Core.Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.AddMailAddressError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The body is plain text unless IsBodyHtml is set. If the caller passes an SmtpClient, it
        /// is used but not disposed here, so the caller keeps ownership of it.
        /// </summary>
        public static void SendMail(string ToMails, string FromMail, string Subject, string Body, string CC = "", bool IsBodyHtml = false, Encoding BodyEncoding = null, SmtpClient Smtp = null, string BCC = "", MailPriority Priority = MailPriority.Normal, string PathFileName = "", ArrayList alPathFileName = null, string ReturnReceipt = "", Hashtable htNewAttachmentFilename = null)
        {
            MailMessage mailMessage = new MailMessage();
            // Replacing "\r\n" before the single characters turns a CRLF pair into one space
            // rather than two.
            mailMessage.Subject = Subject.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
            // BodyEncoding sets only the subject encoding and the names of renamed attachments.
            // The body's own encoding is never assigned.
            if (BodyEncoding == null)
            {
                mailMessage.SubjectEncoding = Encoding.UTF8;
            }
            else
            {
                mailMessage.SubjectEncoding = BodyEncoding;
            }

            mailMessage.Body = Body;
            mailMessage.IsBodyHtml = IsBodyHtml;
            mailMessage.Priority = Priority;
            mailMessage.From = new MailAddress(FromMail);
            // Only the To list has line breaks stripped; CC and BCC are passed through as given.
            ToMails = ToMails.Replace("\r", "").Replace("\n", "");
            AddMailAddress(mailMessage, ToMails, CC, BCC);
            if (ReturnReceipt.Length > 0)
            {
                // Asks the receiving client to send a read notification to the ReturnReceipt
                // address.
                mailMessage.Headers.Add("Disposition-Notification-To", ReturnReceipt);
            }

            if (PathFileName.Length > 0)
            {
                mailMessage.Attachments.Add(new Attachment(PathFileName));
            }

            if (alPathFileName != null)
            {
                // Each ArrayList element is cast to string, so a non-string element throws
                // InvalidCastException.
                foreach (string item in alPathFileName)
                {
                    Attachment attachment = new Attachment(item);
                    // A path missing from the hashtable returns null, so that attachment keeps the
                    // name taken from its file.
                    if (htNewAttachmentFilename != null && htNewAttachmentFilename[item] != null)
                    {
                        attachment.Name = (string)htNewAttachmentFilename[item];
                        if (BodyEncoding == null)
                        {
                            attachment.NameEncoding = Encoding.UTF8;
                        }
                        else
                        {
                            attachment.NameEncoding = BodyEncoding;
                        }
                    }

                    mailMessage.Attachments.Add(attachment);
                }
            }

            if (Smtp == null)
            {
                SmtpClient smtpClient = null;
                if (IsSendWithGmail)
                {
                    smtpClient = new SmtpClient();
                    smtpClient.Credentials = new System.Net.NetworkCredential(Username, Password);
                    smtpClient.Port = 587;
                    smtpClient.Host = "smtp.gmail.com";
                    smtpClient.EnableSsl = true;
                }
                else
                {
                    smtpClient = new SmtpClient(SMTP_SERVER_NAME);
                }

                // Errors from Send reach the caller unwrapped. SendMail_TLS, by contrast, converts
                // them to SendMailError.
                smtpClient.Send(mailMessage);
                mailMessage.Dispose();
                smtpClient.Dispose();
            }
            else
            {
                Smtp.Send(mailMessage);
                mailMessage.Dispose();
            }
        }

        /// <summary>
        /// Unlike SendMail, this method takes Subject first, always sends HTML, offers no
        /// read-receipt option, and builds its own SSL client on the given port. The using
        /// declarations dispose the message and the client on every exit, including exceptions.
        /// </summary>
        public static void SendMail_TLS(string Subject, string Body, string FromMail, string ToMails, string SendMail_Username = null, string SendMail_Password = null, string SendMail_Port = "587", string CCMails = "", string BccMails = "", MailPriority Priority = MailPriority.Normal, string PathFileName = "", ArrayList alPathFileName = null, Hashtable htNewAttachmentFilename = null, Encoding BodyEncoding = null)
        {
            using MailMessage mailMessage = new MailMessage();
            try
            {
                mailMessage.Subject = Subject.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
                if (BodyEncoding == null)
                {
                    mailMessage.SubjectEncoding = Encoding.UTF8;
                }
                else
                {
                    mailMessage.SubjectEncoding = BodyEncoding;
                }

                mailMessage.Body = Body;
                mailMessage.IsBodyHtml = true;
                mailMessage.Priority = Priority;
                mailMessage.From = new MailAddress(FromMail);
                ToMails = ToMails.Replace("\r", "").Replace("\n", "");
                AddMailAddress(mailMessage, ToMails, CCMails, BccMails);
                if (PathFileName.Length > 0)
                {
                    mailMessage.Attachments.Add(new Attachment(PathFileName));
                }

                if (alPathFileName != null)
                {
                    foreach (string item in alPathFileName)
                    {
                        Attachment attachment = new Attachment(item);
                        if (htNewAttachmentFilename != null && htNewAttachmentFilename[item] != null)
                        {
                            attachment.Name = (string)htNewAttachmentFilename[item];
                            if (BodyEncoding == null)
                            {
                                attachment.NameEncoding = Encoding.UTF8;
                            }
                            else
                            {
                                attachment.NameEncoding = BodyEncoding;
                            }
                        }

                        mailMessage.Attachments.Add(attachment);
                    }
                }

                using SmtpClient smtpClient = new SmtpClient();
                smtpClient.Host = SMTP_SERVER_NAME;
                // The port arrives as a string. A non-numeric value throws FormatException, which
                // the catch below reports as SendMailError.
                smtpClient.Port = int.Parse(SendMail_Port);
                smtpClient.EnableSsl = true;
                smtpClient.UseDefaultCredentials = false;
                // Only null falls back to the static credentials; an empty string is sent as
                // given.
                if (SendMail_Username == null)
                {
                    SendMail_Username = Username;
                }

                if (SendMail_Password == null)
                {
                    SendMail_Password = Password;
                }

                smtpClient.Credentials = new System.Net.NetworkCredential(SendMail_Username, SendMail_Password);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.Send(mailMessage);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Every failure, including an
                // AddMailAddressError raised by AddMailAddress, reaches the caller as
                // SendMailError.
                Debug.AppendLog("Mail.SendMail_TLS " + ex.Message);
                throw new ZendeVio.Core.Middlewares.CustomException<ZendeVio.Core.Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.SendMailError);
            }
        }
    }
}
