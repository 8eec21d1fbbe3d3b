/*
 * A cryptocurrency with its fee, its deposit wallets and its history of Toman prices.
 */
using Sydavo.Domains.Commons.ValueObjects;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Pakages.Entities;

namespace Sydavo.Domains.Cryptocurrencies;

public class Cryptocurrency : BaseEntity<int>
{
    public string Name { get; private set; }

    public string Symbol { get; private set; }

    public decimal InternalFee { get; private set; }

    public List<CryptocurrencyWalletValueObject> Wallets { get; private set; } = new();

    public List<CryptocurrencyPriceHistory> Prices { get; private set; } = new();

    public static Cryptocurrency Create(string name, string symbol, decimal internalFee,
        IEnumerable<CryptocurrencyWalletValueObject> wallets) => new()
    {
        Name = name,
        Symbol = symbol,
        InternalFee = internalFee,
        Wallets = wallets.ToList()
    };

    /// <summary>
    /// قیمت جدید تنها قیمت منتشر شده ارز است
    /// </summary>
    public void AddPrice(AddCryptocurrencyPriceDto model)
    {
        // Only entries already loaded into Prices are archived; the current price is the one still
        // published.
        foreach (var price in Prices.Where(c => c.Published))
            price.Archive();

        // The new entry is published by default, so it becomes the current price.
        Prices.Add(new CryptocurrencyPriceHistory { TomanPrice = PriceValueObject.Create(model.Buy, model.Sell) });
        Update();
    }
}

public class CryptocurrencyPriceHistory : BaseEntity<Guid>
{
    public PriceValueObject TomanPrice { get; set; }
}
