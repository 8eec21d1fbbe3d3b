/*
 * Registers JibitValidationProvider as a scoped IInformationValidationProvider, so one instance
 * serves each DI scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.ExternalServices.InformationValidations;

public static class InformationValidationBootstrapper
{
    public static IServiceCollection AddInformationValidationProvider(this IServiceCollection services)
    {
        services.AddScoped<IInformationValidationProvider, JibitValidationProvider>();
        return services;
    }
}
