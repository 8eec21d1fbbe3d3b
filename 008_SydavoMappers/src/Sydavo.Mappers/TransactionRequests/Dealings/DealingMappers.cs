/*
 * Maps dealing requests both ways. A stored request reads back as one result DTO. Buy and sell
 * DTOs become entities through each type's Create factory, using the cryptocurrency, price history
 * and optional discount the caller has already loaded.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests.Dealings;

namespace Sydavo.Mappers.TransactionRequests.Dealings;

public static class EntityToUserModelMappers
{
    public static IEnumerable<GetDealingTransactionRequestResultDto> ToUserModel(this IEnumerable<DealingTransactionRequest> requests)
        => requests.Select(c => c.ToUserModel()).ToList();

    public static GetDealingTransactionRequestResultDto ToUserModel(this DealingTransactionRequest request) => new()
    {
        Id = request.Id,
        CryptocurrencyId = request.Cryptocurrency?.Id ?? 0,
        CryptocurrencyName = request.Cryptocurrency?.Name,
        Amount = request.Amount,
        TotalPrice = request.TotalPrice,
        PaidPrice = request.PaidPrice,
        TransactionState = request.TransactionState,
        CryptocurrencyTransactionState = request.CryptocurrencyTransactionState,
        CryptocurrencyPaymentMethod = request.CryptocurrencyPaymentMethod,
        WalletAddress = request.WalletAddress,
        Txid = request.Txid,
        CreatedDateTime = request.CreatedDateTime
    };
}

public static class UserModelToEntityMappers
{
    /// <summary>
    /// UserId is read with .Value, so a DTO whose UserId has no value throws
    /// InvalidOperationException, and the amount and total price are passed on as sent.
    /// </summary>
    public static BuyTransactionRequest ToEntity(this BuyRequestStep1Dto model, Cryptocurrency cryptocurrency,
        CryptocurrencyPriceHistory priceHistory, Discount? discount)
        => BuyTransactionRequest.Create(model.UserId!.Value, cryptocurrency, priceHistory, discount, model.Amount, model.TotalPrice);

    public static SellTransactionRequest ToEntity(this SellRequestDto model, Cryptocurrency cryptocurrency,
        CryptocurrencyPriceHistory priceHistory, Discount? discount)
        => SellTransactionRequest.Create(model.UserId!.Value, cryptocurrency, priceHistory, discount, model.Amount, model.TotalPrice);
}
