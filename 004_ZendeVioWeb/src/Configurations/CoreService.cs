/*
 * Registers the data and domain services that the controllers and other services ask for through
 * dependency injection. Almost every service is scoped, so the services resolved within one
 * request share a single instance of each, including the repository. Console logging is added here
 * as well. The method returns the same collection so it can be chained with the other Add*Services
 * extensions.
 */
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Services;
using ZendeVio.Infrastructure.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZendeVio.Web.Configurations
{
    public static class CoreService
    {
        public static IServiceCollection AddCoreServices(this IServiceCollection services)
        {
            // An open generic registration: any IRepository<T> request is served by
            // EFRepository<T> for that same T, so new entity types need no extra registration.
            services.AddScoped(typeof(IRepository<>), typeof(EFRepository<>));

            services.AddLogging(configure => configure.AddConsole());

            services.AddScoped<ISysConfigService, SysConfigService>();
            // Fully qualified because the unqualified name would bind to the static AuthService
            // class in this project's Configurations namespace.
            services.AddScoped<IAuthService, Core.Services.AuthService>();
            services.AddScoped<ISequenceService, SequenceService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IFreightService, FreightService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IMailModelService, MailModelService>();
            services.AddScoped<ISmsModelService, SmsModelService>();
            services.AddScoped<IExceptionLogService, ExceptionLogService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IStockService, StockService>();
            services.AddScoped<IPackingService, PackingService>();
            services.AddScoped<ITransferService, TransferService>();
            services.AddScoped<IOemStockService, OemStockService>();
            services.AddScoped<IOemDeliveryService, OemDeliveryService>();
            services.AddScoped<ISaleOrderService, SaleOrderService>();
            services.AddScoped<INotifyLogService, NotifyLogService>();

            return services;
        }
    }
}
