/*
 * Sets up cookie sign-in for the app and registers the filter that sends signed-out users to the
 * login page, returning the same collection so calls can be chained.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ZendeVio.Web.Configurations
{
    public static class AuthService
    {
        public static IServiceCollection AddAuthServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddAuthentication("Cookies").AddCookie(options =>
            {
                options.LoginPath = new PathString("/login");
                // A sign-in lasts three days, and sliding expiration renews the cookie as requests
                // keep arriving within that window.
                options.ExpireTimeSpan = TimeSpan.FromDays(3);
                options.SlidingExpiration = true;
                // Forbidden requests go to the same login page as unauthenticated ones.
                options.AccessDeniedPath = new PathString("/login");
            });

            // Scoped, so each request that resolves IAuthorizationFilter gets its own
            // AuthorizeFilter.
            services.AddScoped<IAuthorizationFilter, Filters.AuthorizeFilter>();
            return services;
        }
    }
}
