/*
 * Registers each application service against its contract in the dependency injection container.
 * Every registration is scoped, so each scope gets one instance of a service, and all services
 * resolved within that scope share that instance. Each contract is registered only once here, so
 * resolving it returns exactly this implementation. Any constructor dependency that is not
 * registered here, such as the database context, logger or UserManager, has to be registered
 * elsewhere for resolution to succeed.
 */
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.Banks;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Discounts;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.UserBankAccounts;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.ApplicationSertvices.Commons
{
    public static class ApplicationServiceBootstrapper
    {
        /// <summary>
        /// Extension method to call once at startup while services are being configured.
        /// </summary>
        public static IServiceCollection AddApplicationServices(this IServiceCollection services)
        {
            services.AddScoped<IAccountService, Accounts.AccountService>();
            services.AddScoped<IBankService, Banks.BankService>();
            services.AddScoped<IUserBankAccountService, UserBankAccounts.UserBankAccountService>();
            // CryptocurrencyService needs IUserCryptocurrencyWalletService, registered on the next
            // line, and UserManager, which comes from outside this method. The order of
            // registration does not matter for resolution.
            services.AddScoped<ICryptocurrencyService, Coins.CryptocurrencyService>();
            services.AddScoped<IUserCryptocurrencyWalletService, CryptocurrencyWallets.UserCryptocurrencyWalletService>();
            services.AddScoped<IUserFiatWalletService, FiatWallets.UserFiatWalletService>();
            services.AddScoped<IDiscountService, Discounts.DiscountService>();
            services.AddScoped<IDealingTransactionRequestService, TransactionRequests.Dealings.DealingTransactionRequestService>();
            services.AddScoped<ICurrencyTransferTransactionRequestService, TransactionRequests.CurrencyTransfers.CurrencyTransferTransactionRequestService>();
            services.AddScoped<ICryptocurrencyTransferTransactionRequestService, TransactionRequests.CryptocurrencyTransfers.CryptocurrencyTransferTransactionRequestService>();
            services.AddScoped<IBuyTransactionRequestService, TransactionRequests.Dealings.BuyTransactionRequestService>();
            services.AddScoped<ISellTransactionRequestService, TransactionRequests.Dealings.SellTransactionRequestService>();
            services.AddScoped<IDepositCryptocurrencyTransactionRequestService, TransactionRequests.CryptocurrencyTransfers.DepositCryptocurrencyTransactionRequestService>();
            services.AddScoped<IWithdrawCryptocurrencyTransactionRequestService, TransactionRequests.CryptocurrencyTransfers.WithdrawCryptocurrencyTransactionRequestService>();
            services.AddScoped<IDepositCurrencyTransactionRequestService, TransactionRequests.CurrencyTransfers.DepositCurrencyTransactionRequestService>();
            services.AddScoped<IWithdrawCurrencyTransactionRequestService, TransactionRequests.CurrencyTransfers.WithdrawCurrencyTransactionRequestService>();
            services.AddScoped<IUserLoyaltySettingService, Loyalties.UserLoyaltySettingService>();
            // BankTransactionService is added here as well, so the transaction request services
            // can be resolved against it in the same scope.
            services.AddScoped<IBankTransactionService, BankTransactions.BankTransactionService>();

            // Returns the same collection so that further registration calls can be chained onto
            // it.
            return services;
        }
    }
}
