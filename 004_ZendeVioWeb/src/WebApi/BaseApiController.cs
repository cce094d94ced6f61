/*
 * Base for API controllers: routes every action as api/{controller}/{action} and exposes the
 * signed-in principal as a fresh ClaimHelper through _user.
 */
using ZendeVio.Web.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace ZendeVio.Web.WebApi
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class BaseApiController : ControllerBase
    {
        public ClaimHelper? _user
        {
            get
            {
                if (HttpContext?.User == null)
                {
                    return null;
                }

                return new ClaimHelper(HttpContext.User);
            }
        }
    }
}
