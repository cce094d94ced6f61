/*
 * Reads the signed-in user's numeric id from the Sid claim of the given principal. It returns 0
 * when that claim is missing or does not parse as a long.
 */
using Velvevio;
using System.Security.Claims;

namespace ZendeVio.Admin.Helpers
{
    public class ClaimHelper
    {
        private readonly ClaimsPrincipal _principal;
        public ClaimHelper(ClaimsPrincipal principal)
        {
            _principal = principal;
        }

        public long Id
        {
            get
            {
                var claim = _principal.FindFirst(ClaimTypes.Sid);

                if (long.TryParse(claim?.Value, out long id))
                {
                    return id;
                }
                else
                {
                    // The fallback of 0 cannot be told apart from a stored id of 0.
                    return 0;
                }
            }
        }
    }
}
