/*
 * Wallet value object tagged with an Iranian currency; from outside the class only Create can set
 * Currency, because its setter is private.
 */
using Sydavo.Domains.Commons.ValueObjects;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.FiatTransactions.ValueObjects;

public class FiatWalletValueObject : WalletValueObject
{
    public IranianCurrency Currency { get; private set; }

    public static FiatWalletValueObject Create(IranianCurrency currency) => new() { Currency = currency };
}
