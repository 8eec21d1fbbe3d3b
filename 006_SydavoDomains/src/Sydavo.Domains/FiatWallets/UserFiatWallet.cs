/*
 * Links a user to one fiat wallet. Create always builds that wallet in Toman, so this factory
 * cannot open a wallet in any other currency.
 */
using Sydavo.Domains.FiatTransactions.ValueObjects;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.FiatWallets;

public class UserFiatWallet : BaseEntity<Guid>
{
    public Guid UserId { get; private set; }

    public FiatWalletValueObject Wallet { get; private set; }

    public static UserFiatWallet Create(Guid userId) => new()
    {
        UserId = userId,
        Wallet = FiatWalletValueObject.Create(IranianCurrency.Toman)
    };
}
