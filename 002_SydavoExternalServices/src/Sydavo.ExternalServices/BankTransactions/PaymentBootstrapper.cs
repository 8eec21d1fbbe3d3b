/*
 * Registers the payment provider as a typed HttpClient client, so each resolved IPaymentProvider
 * receives its own factory-managed HttpClient.
 */
using Sydavo.Contracts.BankTransactions;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.ExternalServices.BankTransactions;

public static class PaymentBootstrapper
{
    public static IServiceCollection AddPaymentProvider(this IServiceCollection services)
    {
        services.AddHttpClient<IPaymentProvider, PaymentProvider>();
        return services;
    }
}
