/*
 * A user's holdings of one cryptocurrency: an internal balance that starts at zero, plus external
 * wallet addresses that can be added and removed.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Domains.CryptocurrencyWallets;

public class UserCryptocurrencyWallet : BaseEntity<Guid>
{
    public Guid UserId { get; private set; }

    public Cryptocurrency Cryptocurrency { get; private set; }

    public InternalWalletValueObject InternalWallet { get; private set; } = new();

    public List<CryptocurrencyWalletValueObject> Wallets { get; private set; } = new();

    public static UserCryptocurrencyWallet Create(Guid userId, Cryptocurrency cryptocurrency,
        IEnumerable<CryptocurrencyWalletValueObject>? wallets = null) => new()
    {
        UserId = userId,
        Cryptocurrency = cryptocurrency,
        Wallets = wallets?.ToList() ?? new()
    };

    /// <summary>
    /// Duplicate addresses are not rejected.
    /// </summary>
    public void AddWallet(string address, CryptoNetworkStandard standard, bool hasMemo, string? memo1, string? memo2,
        decimal depositFee, decimal withdrawFee, int transferInterval)
        => Wallets.Add(CryptocurrencyWalletValueObject.Create(address, standard, hasMemo, memo1, memo2, depositFee,
            withdrawFee, transferInterval));

    public void RemoveWallet(string address)
    {
        // Removes every entry with that address, and throws NotFoundException when there is none.
        if (Wallets.RemoveAll(c => c.Address == address) == 0)
            throw new NotFoundException("این آدرس در کیف پول شما وجود ندارد...");
        Update();
    }
}
