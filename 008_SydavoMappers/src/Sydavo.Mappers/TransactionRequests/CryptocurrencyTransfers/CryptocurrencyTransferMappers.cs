/*
 * Turns crypto transfer requests into result DTOs by copying id, currency id, amount, txid,
 * address, network standard, state and creation time, and the list overload materialises its
 * output with ToList.
 */
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;

namespace Sydavo.Mappers.TransactionRequests.CryptocurrencyTransfers;

public static class CryptocurrencyTransferMappers
{
    public static IEnumerable<GetCryptocurrencyTransactionRequestResultDto> ToUserModel(this IEnumerable<CryptocurrencyTransferTransactionRequest> requests)
        => requests.Select(c => c.ToUserModel()).ToList();

    public static GetCryptocurrencyTransactionRequestResultDto ToUserModel(this CryptocurrencyTransferTransactionRequest request) => new()
    {
        Id = request.Id,
        CryptocurrencyId = request.CryptocurrencyId,
        Amount = request.Amount,
        Txid = request.Txid,
        Address = request.Address,
        NetworkStandard = request.NetworkStandard,
        CryptocurrencyTransactionState = request.CryptocurrencyTransactionState,
        CreatedDateTime = request.CreatedDateTime
    };
}
