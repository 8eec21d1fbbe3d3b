/*
 * Extends IBaseService for WithdrawCryptocurrencyTransactionRequest entities keyed by Guid.
 * WithdrawAsync takes a withdraw DTO and returns a Guid, the same type as the service's entity
 * key.
 */
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers
{
    public interface IWithdrawCryptocurrencyTransactionRequestService : IBaseService<WithdrawCryptocurrencyTransactionRequest, Guid>
    {
        Task<Guid> WithdrawAsync(WithdrawCryptocurrencyDto model, CancellationToken cancellationToken);
    }
}
