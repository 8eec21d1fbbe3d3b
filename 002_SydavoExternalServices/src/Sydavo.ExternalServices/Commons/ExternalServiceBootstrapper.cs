/*
 * Registers the SMS, information-validation and payment services in one call. Only the SMS
 * registration uses the passed settings, and it takes its options when the services are
 * registered.
 */
using Sydavo.Dtos.Commons;
using Sydavo.ExternalServices.BankTransactions;
using Sydavo.ExternalServices.InformationValidations;
using Sydavo.ExternalServices.SMS;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.ExternalServices.Commons;

public static class ExternalServiceBootstrapper
{
    public static IServiceCollection AddExternalServices(this IServiceCollection services, AppSettings settings)
    {
        services.AddSMSProvider(settings.KavehNegarOptions);
        services.AddInformationValidationProvider();
        services.AddPaymentProvider();
        return services;
    }
}
