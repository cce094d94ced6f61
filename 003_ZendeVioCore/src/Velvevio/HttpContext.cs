using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Velvevio {
    /// <summary>
    /// The current request's context, for static helpers (cookies, per-request DB context).
    /// Configure needs AddHttpContextAccessor in the services.
    /// </summary>
    public static class HttpContext {
        private static IHttpContextAccessor _accessor;

        public static void Configure(IApplicationBuilder app) {
            _accessor = app.ApplicationServices.GetRequiredService<IHttpContextAccessor>();
        }

        public static Microsoft.AspNetCore.Http.HttpContext Current => _accessor?.HttpContext;
    }
}
