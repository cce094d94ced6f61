using System.Security.Claims;
using ZendeVio.Core.Enums.User;
using ZendeVio.Core.Helpers;
using Velvevio;

namespace ZendeVio.Web.Helpers;

public class ClaimHelper
{
    private readonly ClaimsPrincipal _principal;

    public ClaimHelper(ClaimsPrincipal principal)
    {
        _principal = principal;
    }

    public long? Id
    {
        get
        {
            var claims = _principal.FindFirst(ClaimTypes.Sid);
            // A missing or non-numeric Sid claim gives 0, so this never returns null.
            return long.TryParse(claims?.GetValue("Value").ToString(), out var value) ? value : 0;
        }
    }

    public string Name
    {
        // Null when the principal has no such claim.
        get { return _principal.FindFirst(ClaimTypes.Name)?.GetValue("Value").ToString(); }
    }

    public string Email
    {
        get { return _principal.FindFirst(ClaimTypes.Email)?.GetValue("Value").ToString(); }
    }

    public string Role
    {
        get { return _principal.FindFirst(ClaimTypes.Role)?.GetValue("Value").ToString(); }
    }

    public static string _cookie_ReferrerCode = "_ar_referrerCode";
}
