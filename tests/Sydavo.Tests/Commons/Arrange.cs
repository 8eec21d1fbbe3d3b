/*
 * Builds test preconditions by calling the program's own services from a caller-supplied service
 * provider, not through HTTP. The extension methods look up a user's id and fiat inventory, create
 * a cryptocurrency with one wallet and a published price, and find or add a user's bank account
 * for a card. Each method resolves only the services it needs, so a provider from a scope the
 * caller owns is enough.
 */
using Sydavo.Contracts.Banks;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.Accounts;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Pakages.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.Tests.Commons;

/// <summary>
/// What the tests start from, made through the program's own services.
/// </summary>
public static class Arrange
{
    /// <summary>
    /// The phone number serves as the identity user name. Because of the null-forgiving operator,
    /// an unknown number throws a NullReferenceException instead of returning an empty id.
    /// </summary>
    public static async Task<Guid> UserIdAsync(this IServiceProvider services, string phoneNumber)
        => (await services.GetRequiredService<UserManager<SydavoUser>>().FindByNameAsync(phoneNumber))!.Id;

    public static async Task<decimal> FiatInventoryAsync(this IServiceProvider services, Guid userId)
        => (await services.GetRequiredService<IUserFiatWalletService>().GetAsync(c => c.UserId == userId, default)).Wallet.Inventory;

    /// <summary>
    /// A new cryptocurrency (every user gets a wallet of it) and its published price.
    /// </summary>
    public static async Task<(Cryptocurrency Cryptocurrency, CryptocurrencyPriceHistory Price)> CryptocurrencyAsync(
        this IServiceProvider services, decimal buy = 1000, decimal sell = 900)
    {
        var cryptocurrencies = services.GetRequiredService<ICryptocurrencyService>();
        // Six hex characters of a new GUID keep the names distinct when several tests create coins
        // in the same database.
        var cryptocurrency = Cryptocurrency.Create("Coin " + Guid.NewGuid().ToString("N")[..6], "CN", 0,
            [CryptocurrencyWalletValueObject.Create("bc1-sydavo", CryptoNetworkStandard.Bitcoin, false, null, null, 0.1m, 0.2m, 30)]);
        await cryptocurrencies.AddAsync(cryptocurrency, default);
        await cryptocurrencies.AddPriceAsync(cryptocurrency.Id, new AddCryptocurrencyPriceDto { Buy = buy, Sell = sell }, default);
        // Single expects exactly one published price after this one AddPriceAsync call, and throws
        // otherwise.
        return (cryptocurrency, cryptocurrency.Prices.Single(c => c.Published));
    }

    /// <summary>
    /// The user's bank account of this card, added through the identity checks when missing.
    /// </summary>
    public static async Task<UserBankAccount> BankAccountAsync(this IServiceProvider services, Guid userId, string cardNumber)
    {
        var accounts = services.GetRequiredService<IUserBankAccountService>();
        // Only a non-deleted account for the same user and card is reused, so calling this twice
        // returns the first account.
        var account = await accounts.GetAsync(c => c.UserId == userId && c.CardNumber.Value == cardNumber && !c.IsDeleted, default);
        if (account != null)
            return account;

        // The bank is the one whose card formats include the card's first six digits. A cardNumber
        // shorter than six characters makes Substring throw.
        var bank = await services.GetRequiredService<IBankService>()
                                 .GetAsync(b => b.CardFormats.Any(c => c.Value == cardNumber.Substring(0, 6)), default);
        account = UserBankAccount.Create(userId, bank, cardNumber);
        await accounts.AddAsync(account, default);
        return account;
    }
}
