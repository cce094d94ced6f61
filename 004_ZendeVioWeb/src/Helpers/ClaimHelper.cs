/*
 * Reads the signed-in user's id, name, email and role from the claims of the ClaimsPrincipal given
 * to the constructor.
 */
using System.Security.Claims;
using static ZendeVio.Core.Enums.User;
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
            // A missing or non-numeric Sid claim gives 0, so this never returns null even though
            // the type allows it.
            return long.TryParse(claims?.Value, out var value) ? value : 0;
        }
    }

    public string Name
    {
        // These return null when the claim is absent.
        get { return _principal.FindFirst(ClaimTypes.Name)?.Value; }
    }

    public string Email
    {
        get { return _principal.FindFirst(ClaimTypes.Email)?.Value; }
    }

    public string Role
    {
        get { return _principal.FindFirst(ClaimTypes.Role)?.Value; }
    }

    /// <summary>
    /// Static, so it is read as ClaimHelper._cookie_ReferrerCode without an instance.
    /// </summary>
    public static string _cookie_ReferrerCode = "_ar_referrerCode";
}
