/*
 * Abstracts a payment provider in three asynchronous calls: one sends a request built from amount,
 * mobile, factor number, description and card number, and two take a token and return the same
 * details response type.
 */
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.BankTransactions.Vandars;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.BankTransactions
{
    public interface IPaymentProvider
    {
        /// <summary>
        /// amount is an int, so any amount passed must fit in 32 bits.
        /// </summary>
        Task<GetPaymentRequestResultDto> SendRequestAsync(int amount, string mobile, string factorNumber,
            string description, string cardNumber,
            CancellationToken cancellationToken);

        Task<GetTransactionRequestDetailsResponseDto> PayInformationAsync(string token,
            CancellationToken cancellationToken);

        Task<GetTransactionRequestDetailsResponseDto> PayVerifyAsync(string token,
            CancellationToken cancellationToken);

    }
}
