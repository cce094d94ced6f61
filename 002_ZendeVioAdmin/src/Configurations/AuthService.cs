/*
 * Sets up cookie sign-in for the admin site and registers the admin authorization filter as a
 * scoped service. Browser requests that are not signed in or lack rights are redirected to /login,
 * while requests under /api get a bare 401 or 403 status so script callers see a status code
 * instead of a login page.
 */
using ZendeVio.Admin.Filters;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZendeVio.Admin.Configurations
{
    public static class AuthService
    {
        public static IServiceCollection AddAuthServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddAuthentication("Cookies")
                .AddCookie(options =>
                {
                    options.LoginPath = new PathString("/login");
                    // Sign-ins last three days, and sliding expiration renews the cookie when a
                    // request arrives after half that lifetime, so an active user stays signed in.
                    options.ExpireTimeSpan = TimeSpan.FromDays(3);
                    options.SlidingExpiration = true;
                    //不符合權限則導向登入畫面
                    options.AccessDeniedPath = new PathString("/login");


                    // StartsWithSegments matches whole segments, so /api/orders gets 401 with no
                    // Location header while /apix is still redirected; the 403 handler below
                    // follows the same rule.
                    options.Events.OnRedirectToLogin = (ctx) =>
                    {
                        if (ctx.Request.Path.StartsWithSegments(new PathString("/api")))
                        {
                            ctx.Response.StatusCode = 401;
                            return Task.CompletedTask;
                        }
                        ctx.Response.Redirect(ctx.RedirectUri);
                        return Task.CompletedTask;
                    };
                    options.Events.OnRedirectToAccessDenied = (ctx) =>
                    {
                        if (ctx.Request.Path.StartsWithSegments(new PathString("/api")))
                        {
                            ctx.Response.StatusCode = 403;
                            return Task.CompletedTask;
                        }
                        ctx.Response.Redirect(ctx.RedirectUri);
                        return Task.CompletedTask;
                    };
                });
            services.AddScoped<IAuthorizationFilter, AdminAuthorizeFilter>();

            return services;
        }
    }
}
