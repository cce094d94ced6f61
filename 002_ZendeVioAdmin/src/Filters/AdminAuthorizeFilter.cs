/*
 * Decides, per request, whether an action may run, based on the role codes passed to the
 * attribute. The checks run in a fixed order. NotLogin in the roles lets anyone through. An
 * unauthenticated user gets a bare 401 on /api paths and a redirect to /Login otherwise. After
 * that, [AllowAnonymous] metadata, Login in the roles, or the 系統管理員 role all pass. Finally, the
 * user must hold at least one listed role or gets a 401. With null or empty roles, any signed-in
 * user passes.
 */
using static ZendeVio.Core.Enums.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace ZendeVio.Admin.Filters
{
    public class AdminAuthorizeFilter : Attribute, IAuthorizationFilter
    {
        /// <summary>
        /// This is null when the parameterless constructor is used, and every check below treats
        /// null as no role requirement.
        /// </summary>
        public Code[] _roles { get; set; }

        /*
         當有加上 [AdminAuthorize()] 表示 要求關於此入口程式有登入相關的Assistant
             會有授權確認程序，不同角色會回傳不同值

             不加上 [AdminAuthorize()] 則表示沒登入也可以使用
         */
        /// <summary>
        /// Default AuthorizeFilter
        /// </summary>
        public AdminAuthorizeFilter()
        {
        }


        /// <summary>
        /// Accept roles
        /// </summary>
        /// <param name="roles">Admin Manager provide</param>
        [ActivatorUtilitiesConstructor]
        public AdminAuthorizeFilter(params Code[] roles)
        {
            // The codes are kept as given and only read later, in OnAuthorization.
            this._roles = roles;
        }


        /// <summary>
        /// [權限確認][觸發1]
        /// </summary>
        /// <param name="authContext"></param>
        public void OnAuthorization(AuthorizationFilterContext authContext)
        {
            /*
            [你是誰][非登入自動放行(你是誰也不重要)]
             */
            if (_roles != null &&
                _roles.Contains(Code.NotLogin))
            {
                return;
            }

            /*
            [你是誰][處理未登入無權限]
            [是你做的(你留文於紀錄)]
             */
            if (!(authContext.HttpContext.User.Identity?.IsAuthenticated ?? false))
            {
                // API calls get a bare 401, as the cookie events in AuthService give them.
                if (authContext.HttpContext.Request.Path.StartsWithSegments("/api"))
                {
                    authContext.Result = new UnauthorizedResult();
                    return;
                }
                authContext.Result = new RedirectResult(authContext.HttpContext.Request.Scheme + "://" + authContext.HttpContext.Request.Host.ToString() + "/Login?ref=" + Uri.EscapeDataString(authContext.HttpContext.Request.GetEncodedUrl()));

                return;
            }

            /*
            [你是誰][匿名(你是誰也不重要)]自動放行[非登入自動放行(你是誰也不重要)](含系統管理員放行)
             */
            if (authContext.ActionDescriptor.EndpointMetadata
                .OfType<AllowAnonymousAttribute>()
                .Any())
            {
                // This check comes after the authentication check, so an [AllowAnonymous] action
                // still requires a signed-in user whenever this filter applies.
                return;
            }

            /*
            [你是誰][有登入(你是誰也不重要)]自動放行[非登入自動放行(你是誰也不重要)](含系統管理員放行)
             */
            if (_roles != null &&
                _roles.Contains(Code.Login))
            {
                // Login grants access to every authenticated user, whatever roles they hold.
                return;
            }

            /*
             [你是誰][系統管理員(你是誰也不重要)]自動放行
             */
            if (authContext.HttpContext.User.IsInRole(Code.系統管理員.ToString()))
            {
                // Roles are compared by enum member name, so the user's role claim must carry the
                // text 系統管理員.
                return;
            }

            /*
            [你是誰][驗明正身][是你做的(你留文於紀錄)][處理無權限]
             */
            if (_roles != null && _roles.Any())
            {
                // One matching role is enough: with roles {A, B}, a user who is only in B passes.
                if (!_roles.Any(x => authContext.HttpContext.User.IsInRole(x.ToString())))
                {
                    // A signed-in user without a matching role gets a 401 here, not a 403 or a
                    // redirect.
                    authContext.Result = new UnauthorizedResult();
                }
            }
        }
    }
}
