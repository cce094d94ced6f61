/*
 * Auth.Input.Login carries the username and password of a login request; both are declared
 * non-nullable but stay null until something sets them.
 */
namespace ZendeVio.Admin.Models
{
    public class Auth
    {
        public class Input
        {
            public class Login
            {
                /// <summary>
                /// 帳號
                /// </summary>
                public string Username { get; set; } = null!;
                /// <summary>
                /// 密碼
                /// </summary>
                public string Password { get; set; } = null!;
            }
        }
    }

}
