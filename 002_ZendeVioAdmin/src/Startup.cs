/*
 * Configures the admin web host. ConfigureServices registers the project's service groups, the
 * controllers and the JSON naming policy. Configure makes sure the upload folder exists, then
 * builds the request pipeline in this order: response and payload-logging middleware, HTTPS
 * redirection, the global Template and WU settings made by InitSu, static files, routing,
 * authentication, authorization, cookie policy and controller endpoints.
 */
using ZendeVio.Admin.Configurations;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Infrastructure;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

namespace ZendeVio.Admin
{
    /// <summary>
    /// Back-office start, mirroring the storefront's Startup with Admin's own Configurations.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Runs before the Add*Services extensions, so their registrations are added after
            // those from Dependencies.
            Dependencies.ConfigureServices(Configuration, services);

            services
                .AddCoreServices()
                .AddAdminServices()
                .AddWebServices(Configuration)
                .AddSwaggerServices()
                .AddAuthServices(Configuration)
                .AddHttpContextAccessor();
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    // Controller JSON property names are produced by UnderscoreNamingPolicy
                    // instead of the default policy.
                    options.JsonSerializerOptions.PropertyNamingPolicy = new UnderscoreNamingPolicy();
                });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // GetFullPath resolves a relative UploadDirectory against the process working
            // directory. It throws if the setting is missing.
            string uploadDirectoryPath = Path.GetFullPath(Configuration.GetValue<string>("UploadDirectory"));
            // Created before the PhysicalFileProvider below is built, because that provider
            // requires its root directory to exist. CreateDirectory does nothing if the folder is
            // already there.
            Directory.CreateDirectory(uploadDirectoryPath);

            if (env.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "v1"));
            }
            else
            {
                app.UseHsts();
            }

            // Registered ahead of all other middleware, so it wraps everything after it, including
            // static files and controllers.
            app.Use(next => new ApiResponseMiddleware(next,
                logger: app.ApplicationServices.GetService<ILogger<ApiResponseMiddleware>>(),
                apiStatus: new ApiStatus(),
                jsonSerializerOptions: new()).InvokeAsync);

            app.Use(next => new RequestPayloadLogMiddleware(next, "Admin").InvokeAsync);

            app.UseHttpsRedirection();
            // Sets the Template and WU paths before any request reaches static files or
            // controllers.
            InitSu(app, env);

            app.UseStaticFiles();
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(uploadDirectoryPath),
                RequestPath = new PathString("/upload"),
                OnPrepareResponse = ctx =>
                {
                    // 60 × 60 × 24 × 365 = 31,536,000 seconds, so uploaded files are cached
                    // publicly for one year.
                    const int durationInSeconds = 60 * 60 * 24 * 365;
                    ctx.Context.Response.Headers[HeaderNames.CacheControl] =
                        "public,max-age=" + durationInSeconds;
                }
            });
            app.UseRouting();
            // Authentication and authorization sit between UseRouting and UseEndpoints so that
            // they can see the selected endpoint.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseCookiePolicy(new CookiePolicyOptions
            {
                MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                HttpOnly = HttpOnlyPolicy.Always,
                Secure = CookieSecurePolicy.SameAsRequest
            });
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }

        private void InitSu(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // WebRootPath is null when no web root folder exists, so the path is built from the
            // content root instead.
            string webRoot = env.WebRootPath ?? Path.Combine(env.ContentRootPath, "wwwroot");
            Velvevio.Template.TemplateRoot = Path.Combine(webRoot, "Template") + Path.DirectorySeparatorChar;
            Velvevio.Template.AdminAssetsFileRoot = Path.Combine(webRoot, "assets") + Path.DirectorySeparatorChar;
            // Debug mode is on only when DebugMode is exactly the lowercase string true. "True" or
            // a missing value leaves it off.
            Core.Su.Debug.IsDebug = Configuration.GetValue<string>("DebugMode") == "true";
            string dataDirectory = Path.GetFullPath(Configuration.GetValue<string>("DataDirectory"));
            // Logs go into a Log folder inside DataDirectory, which is created here. Both WU
            // classes are pointed at that same folder.
            string logDirectory = Path.Combine(dataDirectory, "Log") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(logDirectory);
            Velvevio.WU.SetDataRoot(dataDirectory);
            Velvevio.WU.SetLogRoot(logDirectory);
            Velvevio.HttpContext.Configure(app);
            Core.Su.WU.SetLogRoot(logDirectory);
        }
    }
}
