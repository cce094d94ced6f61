/*
 * Registers the application's services in the dependency container, all as scoped, so each HTTP
 * request gets its own instance of every service and repository. AddCoreServices holds the shared
 * domain services and the generic repository, and AddAdminServices adds the admin-side recycle,
 * report, OEM and admin services. Both return the same collection, so startup can chain them.
 */
using ZendeVio.Admin.Interfaces;
using ZendeVio.Admin.Services;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Services;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Admin.Configurations
{
    public static class CoreService
    {
        public static IServiceCollection AddCoreServices(this IServiceCollection services)
        {
            // The open generic registration lets any IRepository<T> resolve to EFRepository<T> for
            // whatever entity type a service asks for, without one line per entity.
            services.AddScoped(typeof(IRepository<>), typeof(EFRepository<>));
            // AddLogging returns the same collection, so each chained AddScoped registers on it; a
            // second registration of the same interface would replace which implementation is
            // resolved.
            services.AddLogging(configure => configure.AddConsole())
                .AddScoped<ISysConfigService, SysConfigService>()
                .AddScoped<IAuthService, Core.Services.AuthService>()
                .AddScoped<ISequenceService, SequenceService>()
                .AddScoped<IOrderService, OrderService>()
                .AddScoped<IProductService, ProductService>()
                .AddScoped<IFreightService, FreightService>()
                .AddScoped<IStoreService, StoreService>()
                .AddScoped<IMailModelService, MailModelService>()
                .AddScoped<ISmsModelService, SmsModelService>()
                .AddScoped<IExceptionLogService, ExceptionLogService>()
                .AddScoped<IUserService, UserService>()
                .AddScoped<IStockService, StockService>()
                .AddScoped<IPackingService, PackingService>()
                .AddScoped<ITransferService, TransferService>()
                .AddScoped<IOemStockService, OemStockService>()
                .AddScoped<IOemDeliveryService, OemDeliveryService>()
                .AddScoped<ISaleOrderService, SaleOrderService>()
                .AddScoped<INotifyLogService, NotifyLogService>();

            return services;
        }
        public static IServiceCollection AddAdminServices(this IServiceCollection services)
        {
            // These are kept apart from AddCoreServices, so startup must call both for admin
            // controllers to resolve all their dependencies.
            services.AddScoped<IRecycleService, RecycleService>()
                .AddScoped<IStoreReportService, StoreReportService>()
                .AddScoped<IOemService, OemService>()
                .AddScoped<IReportService, ReportService>()
                .AddScoped<IAdminService, AdminService>()
                .AddScoped<IReportHelperService, ReportHelperService>();

            return services;
        }
    }
}
