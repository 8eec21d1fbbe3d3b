using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.TransactionRequests.Dealings;

public interface IDealingTransactionRequestService : IBaseService<DealingTransactionRequest, Guid>
{
}
