/*
 * Extends IBaseService for WithdrawCurrencyTransactionRequest entities keyed by Guid.
 * WithdrawAsync takes a DTO and returns a Guid, and VerifyAsync takes an existing withdraw request
 * with a bank transaction and a description and returns no value.
 */
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.CurrencyTransfers
{
    public interface IWithdrawCurrencyTransactionRequestService : IBaseService<WithdrawCurrencyTransactionRequest, Guid>
    {
        Task<Guid> WithdrawAsync(WithdrawCurrencyDto model, CancellationToken cancellationToken);

        Task VerifyAsync(WithdrawCurrencyTransactionRequest withdraw, BankTransaction bankTransaction, string description,
            CancellationToken cancellationToken);

    }
}
