using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.TransactionRequests.CurrencyTransfers;

public interface ICurrencyTransferTransactionRequestService : IBaseService<CurrencyTransferTransactionRequest, Guid>
{
}
