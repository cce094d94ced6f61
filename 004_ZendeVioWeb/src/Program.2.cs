/*
 * Declares the web application's entry class. `Main` accepts the command-line arguments but has no
 * statements, so it returns at once without configuring services, middleware or a host, even
 * though the usings cover those areas.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using ZendeVio.Web.Settings;
using ZendeVio.Web.CommonLogic;
using ZendeVio.Web.Middleware;
using ZendeVio.Core.Common;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ZendeVio.Core;
using ZendeVio.Core.Enums;
using Microsoft.AspNetCore.CookiePolicy;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace ZendeVio.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {

        }



    }
}
