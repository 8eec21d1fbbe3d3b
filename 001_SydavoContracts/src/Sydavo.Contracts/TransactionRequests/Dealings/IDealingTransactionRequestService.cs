/*
 * Service contract for DealingTransactionRequest entities keyed by Guid; it only inherits the
 * generic IBaseService members.
 */
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.TransactionRequests.Dealings
{
    public interface IDealingTransactionRequestService : IBaseService<DealingTransactionRequest, Guid>
    {
    }
}
