/*
 * Extends IBaseService for DepositCurrencyTransactionRequest entities keyed by Guid, with two
 * deposit paths. The credit-card path returns a GetPaymentRequestResultDto, and its verification
 * takes a BankTransaction, a token and a status. The direct-debit path returns a Guid, and its
 * verification takes the deposit request, a bank transaction and a description.
 */
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.CurrencyTransfers;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.CurrencyTransfers
{
    public interface IDepositCurrencyTransactionRequestService : IBaseService<DepositCurrencyTransactionRequest, Guid>
    {
        Task<GetPaymentRequestResultDto> DepositCreditCardAsync(DepositCreditCardCurrencyDto model, CancellationToken cancellationToken);

        /// <summary>
        /// payment_status is a plain string, so the values it accepts are set by implementations,
        /// not by this contract.
        /// </summary>
        Task<string> PaymentVerificationAsync(BankTransaction bankTransaction, string token, string payment_status,
            CancellationToken cancellationToken);

        Task<Guid> DepositDirectDebitAsync(DepositDirectDebitCurrencyDto model, CancellationToken cancellationToken);

        Task VerifyDirectDebitAsync(DepositCurrencyTransactionRequest deposit, BankTransaction bankTransaction, string description, CancellationToken cancellationToken);

    }
}
