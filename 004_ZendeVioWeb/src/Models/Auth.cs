/*
 * Holds the authentication request bodies: a username with a password for login, and a username
 * with a captcha for verification.
 */
namespace ZendeVio.Web.Models
{
    public class Auth
    {
        public class Input
        {
            public class Login
            {
                public string Username { get; set; }
                public string Pwd { get; set; }
            }

            public class Verify
            {
                public string Username { get; set; }
                public string Captcha { get; set; }
            }
        }
    }
}
