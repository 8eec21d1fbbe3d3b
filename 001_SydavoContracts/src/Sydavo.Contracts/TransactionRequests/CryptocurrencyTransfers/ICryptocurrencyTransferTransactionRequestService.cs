/*
 * Service contract for CryptocurrencyTransferTransactionRequest entities keyed by Guid; it only
 * inherits the generic query, add, update and soft-delete members of IBaseService.
 */
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers
{
    public interface ICryptocurrencyTransferTransactionRequestService : IBaseService<CryptocurrencyTransferTransactionRequest, Guid>
    {
    }
}
