/*
 * Reads the e-mail and SMS settings from configuration and registers one e-mail sender and one SMS
 * sender that last as long as the app.
 */
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.EmailSender;
using ZendeVio.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZendeVio.Web.Configurations
{
    public static class WebService
    {
        public static IServiceCollection AddWebServices(this IServiceCollection services, IConfiguration config)
        {
            var senderInfo = new SenderInfo();
            var serverInfo = new ServerInfo();

            // The sections are bound once, here; the factories capture these objects, so
            // configuration changes after startup do not reach the senders.
            config.GetSection("SenderInfo").Bind(senderInfo);
            config.GetSection("AWS_SES").Bind(serverInfo);
            // The factory runs on first resolve, and the same sender is reused after that.
            services.AddSingleton<IEmailSender>((provider) =>
            {
                return new Infrastructure.Services.EmailSender(senderInfo, serverInfo);
            });

            var smsInfo = new Core.Models.SmsSender.SmsInfo();
            config.GetSection("SmsInfo").Bind(smsInfo);
            services.AddSingleton<ISmsSender>((provider) =>
            {
                return new SmsSender(smsInfo);
            });

            return services;
        }
    }
}
