/*
 * Shapes for reading a cryptocurrency with its wallet addresses and price history, for creating
 * one, and for adding a price.
 */
using Sydavo.Dtos.CryptocurrencyWallets;

namespace Sydavo.Dtos.Cryptocurrencies;

public class GetCryptocurrencyDto
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Symbol { get; set; }

    public decimal InternalFee { get; set; }

    public List<CryptocurrencyWalletAddressDto> Wallets { get; set; }

    public List<GetCryptocurrencyPriceDto> Prices { get; set; }
}

public class GetCryptocurrencyPriceDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Buy and Sell are nullable when read, although AddCryptocurrencyPriceDto always supplies
    /// both.
    /// </summary>
    public decimal? Buy { get; set; }

    public decimal? Sell { get; set; }

    public bool Published { get; set; }

    public DateTime CreatedDateTime { get; set; }
}

public class CreateCryptocurrencyDto
{
    public string Name { get; set; }

    public string Symbol { get; set; }

    public decimal InternalFee { get; set; }

    /// <summary>
    /// Wallets starts as an empty list, so a request that omits it yields no wallets rather than
    /// null.
    /// </summary>
    public List<CryptocurrencyWalletAddressDto> Wallets { get; set; } = new();
}

public class AddCryptocurrencyPriceDto
{
    public decimal Buy { get; set; }

    public decimal Sell { get; set; }
}
