/*
 * Enums for crypto network standards, the Toman currency and loyalty levels.
 */
namespace Sydavo.Pakages.Enums;

public enum CryptoNetworkStandard
{
    Bitcoin,
    ERC20,
    TRC20,
    BEP20
}

public enum IranianCurrency
{
    [EnumNames("تومان", "Toman")] Toman
}

public enum LoyaltyLevel
{
    Basic,
    Advanced
}
