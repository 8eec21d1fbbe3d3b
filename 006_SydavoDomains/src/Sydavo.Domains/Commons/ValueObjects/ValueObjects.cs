/*
 * Value objects for wallet balances, amounts, buy/sell prices, card numbers and IBANs.
 */
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Domains.Commons.ValueObjects;

public abstract class WalletValueObject
{
    public decimal Inventory { get; protected set; }

    public void IncreaseInventory(decimal amount)
    {
        Inventory += amount;
    }

    public void DecreaseInventory(decimal amount)
    {
        // The balance may reach exactly zero. For example, with an inventory of 100, decreasing by
        // 100 leaves 0, while 101 throws and leaves the balance unchanged.
        if (Inventory < amount)
            throw new BadRequestException("موجوی شما کافی نیست!!!");
        Inventory -= amount;
    }
}

public class AmountValueObject
{
    /// <summary>
    /// The type is nullable, but Create always sets a value.
    /// </summary>
    public decimal? Value { get; private set; }

    public static AmountValueObject Create(decimal value) => new() { Value = value };
}

public class PriceValueObject
{
    public decimal? Buy { get; private set; }

    public decimal? Sell { get; private set; }

    public static PriceValueObject Create(decimal buy, decimal sell) => new() { Buy = buy, Sell = sell };
}

public class CardNumberValueObject
{
    public string Value { get; private set; }

    public static CardNumberValueObject Create(string value) => new() { Value = value };
}

public class IbanValueObject
{
    public string Value { get; private set; }

    public static IbanValueObject Create(string value) => new() { Value = value };
}
