/*
 * Base for the admin API controllers. It routes each action under api/{controller}/{action} and
 * exposes the signed-in admin's claims, rebuilt from HttpContext.User on every read.
 */
using ZendeVio.Admin.Helpers;
using ZendeVio.Core.Enums;
using Microsoft.AspNetCore.Mvc;

namespace ZendeVio.Admin.WebApi
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public abstract class BaseApiController : ControllerBase
    {
        public BaseApiController()
        {
        }

        /// <summary>
        /// 後台登入者資訊
        /// </summary>
        public ClaimHelper? _admin
        {
            get
            {
                // Gives null when no HTTP context or user is attached, so code reading _admin must
                // allow for null.
                if (HttpContext?.User != null)
                {
                    return new ClaimHelper(HttpContext.User);
                }
                return null;
            }
        }
    }
}
