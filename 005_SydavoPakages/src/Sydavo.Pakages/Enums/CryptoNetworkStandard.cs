namespace Sydavo.Pakages.Enums;

public enum CryptoNetworkStandard
{
    [EnumNames("بیت کوین", "Bitcoin")] Bitcoin,
    [EnumNames("اتریوم", "ERC20")] ERC20,
    [EnumNames("ترون", "TRC20")] TRC20,
    [EnumNames("بایننس اسمارت چین", "BEP20")] BEP20
}

public enum IranianCurrency
{
    [EnumNames("تومان", "Toman")] Toman
}

public enum LoyaltyLevel
{
    [EnumNames("پایه", "Basic")] Basic,
    [EnumNames("پیشرفته", "Advanced")] Advanced
}
