/*
 * Binds e-mail and SMS settings from configuration sections and registers one sender of each kind
 * as a singleton. The settings objects are filled once at startup and captured by the factory
 * lambdas, so later configuration changes do not reach the senders.
 */
using ZendeVio.Core.Interfaces;
using ZendeVio.Infrastructure.Services;

namespace ZendeVio.Admin.Configurations
{
    public static class WebService
    {
        public static IServiceCollection AddWebServices(this IServiceCollection services, IConfiguration config)
        {
            #region Email

            var senderInfo = new Core.Models.EmailSender.SenderInfo();
            var serverInfo = new Core.Models.EmailSender.ServerInfo();
            // Keys missing from a section leave the matching properties at their defaults.
            config.GetSection("SenderInfo").Bind(senderInfo);
            config.GetSection("AWS_SES").Bind(serverInfo);

            services.AddSingleton<IEmailSender>(provider =>
            {
                return new EmailSender(senderInfo, serverInfo);
            });

            #endregion

            #region Sms

            var smsInfo = new Core.Models.SmsSender.SmsInfo();

            config.GetSection("SmsInfo").Bind(smsInfo);

            services.AddSingleton<ISmsSender>(provider =>
            {
                return new SmsSender(smsInfo);
            });

            #endregion

            return services;
        }
    }
}
