/*
 * Sender details and mail server connection settings used to send email.
 */
namespace ZendeVio.Core.Models;

public class EmailSender
{
    public class SenderInfo
    {
        public string Email { get; set; }
        public string CCEmails { get; set; }
        public string BCCEmails { get; set; }
        public string Name { get; set; }

        public string UnSubscriptionUrl { get; set; }
    }

    public class ServerInfo
    {
        public string Host { get; set; }
        /// <summary>
        /// Port is stored as text, so any consumer must parse it into a number before connecting.
        /// </summary>
        public string Port { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
    }
}
