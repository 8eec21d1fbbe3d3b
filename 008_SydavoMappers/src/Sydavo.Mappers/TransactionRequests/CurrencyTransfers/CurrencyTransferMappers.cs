/*
 * Converts fiat transfer requests into result DTOs.
 */
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;

namespace Sydavo.Mappers.TransactionRequests.CurrencyTransfers;

public static class CurrencyTransferMappers
{
    public static IEnumerable<GetCurrencyTransactionRequestResultDto> ToUserModel(this IEnumerable<CurrencyTransferTransactionRequest> requests)
        => requests.Select(c => c.ToUserModel()).ToList();

    public static GetCurrencyTransactionRequestResultDto ToUserModel(this CurrencyTransferTransactionRequest request) => new()
    {
        Id = request.Id,
        Amount = request.Amount,
        Description = request.TransactionRequest?.Description,
        TransactionState = request.TransactionState,
        CreatedDateTime = request.CreatedDateTime
    };
}
