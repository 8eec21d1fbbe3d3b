/*
 * Extends IBaseService for DepositCryptocurrencyTransactionRequest entities keyed by Guid.
 * DepositAsync takes a deposit DTO and returns a Guid, the same type as the service's entity key.
 */
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers
{
    public interface IDepositCryptocurrencyTransactionRequestService : IBaseService<DepositCryptocurrencyTransactionRequest, Guid>
    {
        Task<Guid> DepositAsync(DepositCryptocurrencyDto model, CancellationToken cancellationToken);
    }
}
