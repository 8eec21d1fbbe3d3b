/*
 * Registers a scoped KavenegarApi built from the API key captured at registration, and the scoped
 * KavehNegarProvider that uses it as ISMSProvider.
 */
using Sydavo.Dtos.Commons;
using Kavenegar;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.ExternalServices.SMS;

public static class SMSBootstrapper
{
    public static IServiceCollection AddSMSProvider(this IServiceCollection services,KavehNegarOptions kavehNegarOptions)
    {
        
        services.AddScoped(_ => new KavenegarApi(kavehNegarOptions.ApiKey));
        services.AddScoped<ISMSProvider, KavehNegarProvider>();
        return services;
    }
}
