/*
 * Converts cryptocurrency entities into read DTOs with their network wallets and price history,
 * and builds a new entity by handing a create DTO's converted wallets to Cryptocurrency.Create.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Mappers.CryptocurrencyWallets;

namespace Sydavo.Mappers.Cryptocurrencies;

public static class CryptocurrencyMappers
{
    public static IEnumerable<GetCryptocurrencyDto> ToUserModel(this IEnumerable<Cryptocurrency> cryptocurrencies)
        => cryptocurrencies.Select(c => c.ToUserModel()).ToList();

    /// <summary>
    /// Prices come out newest first by CreatedDateTime, so the first entry is the latest, and each
    /// carries the buy and sell values flattened out of TomanPrice.
    /// </summary>
    public static GetCryptocurrencyDto ToUserModel(this Cryptocurrency cryptocurrency) => new()
    {
        Id = cryptocurrency.Id,
        Name = cryptocurrency.Name,
        Symbol = cryptocurrency.Symbol,
        InternalFee = cryptocurrency.InternalFee,
        Wallets = cryptocurrency.Wallets.Select(c => c.ToUserModel()).ToList(),
        Prices = cryptocurrency.Prices.OrderByDescending(c => c.CreatedDateTime).Select(c => new GetCryptocurrencyPriceDto
        {
            Id = c.Id,
            Buy = c.TomanPrice.Buy,
            Sell = c.TomanPrice.Sell,
            Published = c.Published,
            CreatedDateTime = c.CreatedDateTime
        }).ToList()
    };

    public static Cryptocurrency ToEntity(this CreateCryptocurrencyDto model)
        => Cryptocurrency.Create(model.Name, model.Symbol, model.InternalFee, model.Wallets.Select(c => c.ToValueObject()));
}
