/*
 * Extends IBaseService for BuyTransactionRequest entities keyed by Guid with a two-step buy. Step
 * 1 takes a request DTO and returns a Guid. Step 2 has six variants, one for each pairing of
 * destination (Sydavo wallet or self wallet) with mode (credit card, direct debit or internal).
 */
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.TransactionRequests.Dealings
{
    public interface IBuyTransactionRequestService : IBaseService<BuyTransactionRequest, Guid>
    {
        Task<Guid> BuyRequestStep1Async(BuyRequestStep1Dto request, CancellationToken cancellationToken);

        /// <summary>
        /// Both credit-card variants return GetPaymentRequestResultDto, the type
        /// IPaymentProvider.SendRequestAsync returns. The direct-debit variants return a Guid and
        /// the internal variants return a string.
        /// </summary>
        Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSydavoAsync(CreditCardToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

        Task<Guid> BuyRequestStep2DirectSydavoAsync(DirectDebitToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

        Task<string> BuyRequestStep2InternalSydavoAsync(BaseToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

        /// <summary>
        /// Has the same bank transaction, token and payment_status parameters as the deposit
        /// service's PaymentVerificationAsync.
        /// </summary>
        Task<string> PaymentVerificationAsync(BankTransaction bankTransaction, string token, string payment_status,
            CancellationToken cancellationToken);

        Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSelfAsync(CreditCardToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

        Task<Guid> BuyRequestStep2DirectSelfAsync(DirectDebitToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

        Task<string> BuyRequestStep2InternalSelfAsync(BaseToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken);

    }
}
