/*
 * Flattens a user's fiat wallet into its read DTO, taking inventory and currency from the nested
 * Wallet and adding the currency's Persian name.
 */
using Sydavo.Domains.FiatWallets;
using Sydavo.Dtos.UserFiatWallets;
using Sydavo.Pakages.Enums.Extensions;

namespace Sydavo.Mappers.FiatWallets;

public static class FiatWalletMappers
{
    public static GetUserFiatWalletDto ToUserModel(this UserFiatWallet wallet) => new()
    {
        Id = wallet.Id,
        Inventory = wallet.Wallet.Inventory,
        Currency = wallet.Wallet.Currency,
        CurrencyName = wallet.Wallet.Currency.GetPersianName()
    };
}
