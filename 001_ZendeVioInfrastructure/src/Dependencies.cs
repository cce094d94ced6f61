/*
 * Registers DBContext with the service container on Npgsql using the DefaultConnectionString
 * connection string, with both the context and its options scoped.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZendeVio.Infrastructure
{
    public class Dependencies
    {
        public static void ConfigureServices(IConfiguration configuration, IServiceCollection services)
        {
            // Set process-wide before Npgsql is first used, to keep its older DateTime timestamp
            // mapping.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            services.AddDbContext<DBContext>((options) =>
                options.UseNpgsql(
                    configuration.GetConnectionString("DefaultConnectionString")), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        }
    }
}
