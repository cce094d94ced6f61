/*
 * Reads the signed-in user's id, name, email and role from the first matching claim of the
 * ClaimsPrincipal passed in.
 */
using System.Security.Claims;
using Velvevio;

namespace ZendeVio.Web.Helpers;

public class ClaimHelper
{
    public static string _cookie_ReferrerCode = "_ar_referrerCode";

    private readonly ClaimsPrincipal _principal;

    public ClaimHelper(ClaimsPrincipal principal)
    {
        _principal = principal;
    }

    public long? Id
    {
        get
        {
            var sid = _principal.FindFirst(ClaimTypes.Sid);

            // With no Sid claim, or a value that is not a number, TryParse leaves userId at 0, so
            // Id returns 0 and never null.
            long.TryParse(sid?.GetValue("Value").ToString(), out var userId);

            return userId;
        }
    }

    public string? Name
    {
        get
        {
            var name = _principal.FindFirst(ClaimTypes.Name);

            // Null when the principal has no claim of this type.
            return name?.GetValue("Value").ToString();
        }
    }

    public string? Email
    {
        get
        {
            var name = _principal.FindFirst(ClaimTypes.Email);

            return name?.GetValue("Value").ToString();
        }
    }

    public string? Role
    {
        get
        {
            var name = _principal.FindFirst(ClaimTypes.Role);

            return name?.GetValue("Value").ToString();
        }
    }
}
