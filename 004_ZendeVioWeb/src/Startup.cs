/*
 * Sets up dependency injection and the HTTP request pipeline for the web API. ConfigureServices
 * registers services through Dependencies and the chained extension methods, and makes controller
 * JSON use UnderscoreNamingPolicy. Configure first makes sure the upload folder exists. It then
 * adds ApiResponseMiddleware and RequestPayloadLogMiddleware and calls InitSu to set paths and
 * flags on the Velvevio and Core.Su classes. After that it serves web-root files and uploaded
 * files, then runs routing, authentication, authorization, the cookie policy and controller
 * endpoints. Each Use call wraps every stage registered after it, so the order of the calls sets
 * which stages a request passes through.
 */
using ZendeVio.Core;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Infrastructure;
using ZendeVio.Web.Configurations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using NPOI.Util;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.IO;

namespace ZendeVio.Web
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            Dependencies.ConfigureServices(Configuration, services);

            services
                .AddCoreServices()
                .AddWebServices(Configuration)
                .AddSwaggerServices()
                .AddAuthServices(Configuration)
                .AddHttpContextAccessor();
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    //序列化會轉成 snake格式
                    options.JsonSerializerOptions.PropertyNamingPolicy = new UnderscoreNamingPolicy();
                });
        }

        #region 和su連接用

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            //Path.GetFullPath()可以顯示絕對路徑
            string uploadDirectoryPath = Path.GetFullPath(Configuration.GetValue<string>("UploadDirectory"));
            Velvevio.Debug.AppendLog("uploadDirectoryPath: " + uploadDirectoryPath);
            //資料夾不存在會拋出例外，須先檢查是否存在
            if (!Directory.Exists(Path.GetFullPath(uploadDirectoryPath + "/../")))
            {
                Directory.CreateDirectory(Path.GetFullPath(uploadDirectoryPath + "/../"));
            }

            //資料夾不存在會拋出例外，須先檢查是否存在
            if (!Directory.Exists(uploadDirectoryPath))
            {
                // The folder must exist before the PhysicalFileProvider further down is built on
                // it.
                Directory.CreateDirectory(uploadDirectoryPath);
            }

            // Swagger JSON and UI are served only in Development; every other environment sends
            // the HSTS header instead.
            if (env.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "v1"));
            }
            else
            {
                app.UseHsts();
            }

            // The middleware is created once, while the pipeline is built, with its logger
            // resolved from the root service provider. Because it is registered first, it wraps
            // every later stage, static files included.
            app.Use(next => new ApiResponseMiddleware(next,
                logger: app.ApplicationServices.GetService<ILogger<ApiResponseMiddleware>>(),
                apiStatus: new ApiStatus(),
                jsonSerializerOptions: new()).InvokeAsync);

            app.Use(next => new RequestPayloadLogMiddleware(next, "Web").InvokeAsync);

            app.UseHttpsRedirection();
            // Runs once at startup while the pipeline is built, so the static settings are in
            // place before any request is handled.
            InitSu(app, env);

            //authentication 和 authorization 中介軟體的位置，要在 static 之後
            app.UseStaticFiles();
            // Maps request paths under /upload to files in the upload folder, so /upload/a.jpg is
            // served from uploadDirectoryPath/a.jpg. Each such file gets a long-lived public
            // Cache-Control header.
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(uploadDirectoryPath),
                RequestPath = new PathString("/upload"),
                OnPrepareResponse = ctx =>
                {
                    // 60 × 60 × 24 × 365 = 31,536,000 seconds, one 365-day year.
                    const int durationInSeconds = 60 * 60 * 24 * 365;
                    ctx.Context.Response.Headers[HeaderNames.CacheControl] =
                        "public,max-age=" + durationInSeconds;
                }
            });
            // Routing comes before authentication and authorization so that they can read the
            // matched endpoint's metadata. Authorization needs the user that authentication has
            // set.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            #region CookieConfig
            // Every cookie written by the stages after this one is set to HttpOnly, to at least
            // SameSite=Lax, and to Secure only when the request itself is HTTPS.
            app.UseCookiePolicy(new CookiePolicyOptions
            {
                MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                HttpOnly = HttpOnlyPolicy.Always,
                Secure = CookieSecurePolicy.SameAsRequest
            });
            #endregion
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

        }

        /// <summary>
        /// Both Template classes point at the same Template folder under the web root. Both log
        /// roots point at Log/ under DataDirectory.
        /// </summary>
        private void InitSu(IApplicationBuilder app, IWebHostEnvironment env)
        {
            Velvevio.Template.TemplateRoot = env.WebRootPath + "/Template/";
            Velvevio.Template.FrontEndAssetsFileRoot = env.WebRootPath + "/assets/";
            Velvevio.Template.FrontEndAssetsUrlRoot = "/assets/";
            Velvevio.Mail.IsSendWithGmail = true;
            // Debug mode is on only when the setting is exactly "true"; "True", any other value,
            // or a missing value leaves it off.
            Core.Su.Debug.IsDebug = Configuration.GetValue<string>("DebugMode") == "true";
            // "Log/" is appended without a separator, so DataDirectory needs a trailing slash. For
            // example, "data/" gives ".../data/Log/".
            string dataDirectory = Path.GetFullPath(Configuration.GetValue<string>("DataDirectory"));
            // CreateDirectory also creates any missing parent folders and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(dataDirectory + "Log/");
            Velvevio.WU.SetDataRoot(dataDirectory);
            Velvevio.WU.SetLogRoot(dataDirectory + "Log/");
            Velvevio.HttpContext.Configure(app);
            Core.Su.Template.TemplateRoot = env.WebRootPath + "/Template/";
            Core.Su.WU.SetLogRoot(dataDirectory + "Log/");
        }
    }
    #endregion
}
