/*
 * An authorization filter that lets signed-in users through and redirects everyone else to the
 * login page, carrying the requested URL along.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Velvevio;
using System;

namespace ZendeVio.Web.Filters
{
    public class AuthorizeFilter : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext authContext)
        {
            // A null Identity counts as not authenticated.
            if (!(authContext.HttpContext.User.Identity?.IsAuthenticated ?? false))
            {
                authContext.Result = new RedirectResult(authContext.HttpContext.Request.Scheme + "://" + authContext.HttpContext.Request.Host.ToString() + "/Login?ref=" + Uri.EscapeDataString(authContext.HttpContext.Request.GetEncodedUrl()));
            }
        }
    }
}
