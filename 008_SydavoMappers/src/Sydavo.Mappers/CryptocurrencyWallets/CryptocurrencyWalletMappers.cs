/*
 * Maps user crypto wallets and wallet addresses between entities, value objects and DTOs. Reading
 * flattens the linked cryptocurrency's id, name and symbol and the internal wallet's inventory,
 * then converts each address. Writing builds value objects through
 * CryptocurrencyWalletValueObject.Create, and a new user wallet is created for model.UserId, which
 * throws when it has no value.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Dtos.CryptocurrencyWallets;

namespace Sydavo.Mappers.CryptocurrencyWallets;

public static class CryptocurrencyWalletMappers
{
    public static IEnumerable<GetUserCryptocurrencyWalletDto> ToUserModel(this IEnumerable<UserCryptocurrencyWallet> wallets)
        => wallets.Select(c => c.ToUserModel()).ToList();

    /// <summary>
    /// Dereferences Cryptocurrency and InternalWallet, so both must be loaded or this throws.
    /// </summary>
    public static GetUserCryptocurrencyWalletDto ToUserModel(this UserCryptocurrencyWallet wallet) => new()
    {
        Id = wallet.Id,
        CryptocurrencyId = wallet.Cryptocurrency.Id,
        CryptocurrencyName = wallet.Cryptocurrency.Name,
        Symbol = wallet.Cryptocurrency.Symbol,
        Inventory = wallet.InternalWallet.Inventory,
        UserWallets = wallet.Wallets.Select(c => c.ToUserModel()).ToList()
    };

    public static CryptocurrencyWalletAddressDto ToUserModel(this CryptocurrencyWalletValueObject wallet) => new()
    {
        Address = wallet.Address,
        Standard = wallet.Standard,
        HasMemo = wallet.HasMemo,
        Memo1 = wallet.Memo1,
        Memo2 = wallet.Memo2,
        IsActive = wallet.IsActive,
        DepositFee = wallet.DepositFee,
        WithdrawFee = wallet.WithdrawFee,
        TransferInterval = wallet.TransferInterval
    };

    /// <summary>
    /// Fees and the transfer interval come straight from the DTO here, as when a cryptocurrency's
    /// own networks are created.
    /// </summary>
    public static CryptocurrencyWalletValueObject ToValueObject(this CryptocurrencyWalletAddressDto model)
        => CryptocurrencyWalletValueObject.Create(model.Address, model.Standard, model.HasMemo, model.Memo1, model.Memo2,
            model.DepositFee, model.WithdrawFee, model.TransferInterval);

    /// <summary>
    /// کارمزدهای هر آدرس از شبکه همان استاندارد در ارز گرفته می‌شود
    /// </summary>
    public static UserCryptocurrencyWallet ToEntity(this CreateUserCryptocurrencyWalletDto model, Cryptocurrency cryptocurrency)
        => UserCryptocurrencyWallet.Create(model.UserId!.Value, cryptocurrency, model.Wallets.Select(c =>
        {
            // The first network of the cryptocurrency with the same standard wins.
            var network = cryptocurrency.Wallets.FirstOrDefault(n => n.Standard == c.Standard);
            // Without a match all three values fall back to 0, so such an address is created with
            // DepositFee 0, WithdrawFee 0 and TransferInterval 0.
            return CryptocurrencyWalletValueObject.Create(c.Address, c.Standard, c.HasMemo, c.Memo1, c.Memo2,
                network?.DepositFee ?? 0, network?.WithdrawFee ?? 0, network?.TransferInterval ?? 0);
        }));
}
