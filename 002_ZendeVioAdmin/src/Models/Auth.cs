/*
 * Holds the credentials posted to log in: a username string and a password string.
 */
namespace ZendeVio.Admin.Models
{
    public class Auth
    {
        public class Input
        {
            public class Login
            {
                public string Username { get; set; }
                public string Password { get; set; }
            }
        }
    }

}
