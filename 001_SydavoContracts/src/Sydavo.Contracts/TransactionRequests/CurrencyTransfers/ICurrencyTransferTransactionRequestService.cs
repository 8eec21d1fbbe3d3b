/*
 * Service contract for CurrencyTransferTransactionRequest entities keyed by Guid; it only inherits
 * the generic members of IBaseService.
 */
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.TransactionRequests.CurrencyTransfers
{
    public interface ICurrencyTransferTransactionRequestService : IBaseService<CurrencyTransferTransactionRequest, Guid>
    {
    }
}
