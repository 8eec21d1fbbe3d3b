/*
 * Runs step two of a pending buy request paid by card into the user's own wallet, ending in a
 * payment-provider request whose result is returned to the caller. It first checks the card
 * number, then loads the user's pending request (with price history and published, non-deleted
 * coin prices), loyalty setting, registered card and wallet for the coin. Inside one database
 * transaction it applies these to the request, calls the provider, and stores a bank transaction
 * holding either the provider token or its error. Provider rejections (BadRequestException) are
 * committed with the error recorded; any other failure rolls back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings
{
    public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>,
        IBuyTransactionRequestService
    {
        public async Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSelfAsync(
            CreditCardToSelfWalletBuyRequestStep2Dto model,
            CancellationToken cancellationToken)
        {
            #region Model

            if (model.CardNumber == null)
                throw new BadRequestException("شماره کارت ضروری است...");

            #endregion

            #region RequestConfirm

            // Matches only a request owned by model.UserId, still Pending and not deleted, so a
            // request from another user, or one already processed, ends in NotFoundException.
            var buyRequest = await _buyRequestTransactions
                .Include(c => c.PriceHistory)
                .Include(c => c.Cryptocurrency)
                .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
                .FirstOrDefaultAsync(c => c.Id == model.Id
                                          && c.TransactionRequest.UserId == model.UserId
                                          && c.TransactionState == Pakages.Enums.TransactionState.Pending
                                          && !c.IsDeleted, cancellationToken);

            if (buyRequest == null)
                throw new NotFoundException("تراکنشی ثبت نشده است...");

            #endregion

            #region Loyalty

            // Looked up by Id equal to the user id, not by a UserId column; no null check follows,
            // so a missing setting reaches Step2CreditSelf as whatever GetAsync returns.
            var loyalty = await _userLoyaltySettingService.GetAsync(c =>
                    !c.IsDeleted && c.Id == model.UserId,
                cancellationToken);

            #endregion

            #region BankAccount

            // The card must already be registered to this user; comparing CardNumber.Value ties
            // the match to the exact stored number.
            var bankAccount =
                await _userBankAccountService.GetAsync(c => !c.IsDeleted && c.UserId == model.UserId && c.CardNumber.Value ==  model.CardNumber, cancellationToken);

            if (bankAccount == null)
                throw new NotFoundException(
                    "این شماره کارت برای شما ثبت نشده است، لطفا ابتدا اقدام به ثبت آن نمایید.");

            #endregion

            // Opened after the read-only checks, so those failures leave nothing to roll back.
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);


            #region CryptocurrencyWallet

            var userCryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(c =>
                c.UserId == buyRequest.TransactionRequest.UserId && !c.IsDeleted
                                                                 && c.Cryptocurrency.Id == buyRequest.Cryptocurrency.Id, cancellationToken);

            if (userCryptocurrencyWallet == null)
                throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

            #endregion

            #region Create Transaction

            // The domain method sets the request from loyalty, card, wallet and the address given
            // for the payment option; PaidPrice read below comes from the request after this call.
            buyRequest.Step2CreditSelf(loyalty, bankAccount, userCryptocurrencyWallet,
                model.CryptocurrencyPaymentMethodOptions!.Value.Address);

            await UpdateAsync(buyRequest, cancellationToken);

            // A missing PaidPrice becomes 0 here and in the provider call.
            var bankTransaction =
                BankTransaction.CreateBuyRequestTransaction(buyRequest.TransactionRequest.UserId,
                    buyRequest.PaidPrice ?? 0,
                    Pakages.Enums.PaymentMethod.Online, buyRequest.TransactionRequest, buyRequest.UserBankAccount);

            #endregion

            try
            {
                var user = await _accountService.GetProfileAsync(buyRequest.TransactionRequest.UserId,
                    cancellationToken);

                // The amount is cast to int, which drops any fraction, e.g. 1500.75 is sent as
                // 1500; the request id is passed as the provider-side reference.
                var result = await _paymentProvider.SendRequestAsync((int)(buyRequest.PaidPrice ?? 0),
                    user.PhoneNumber!, buyRequest.Id.ToString(), "پرداخت خرید", model.CardNumber!,
                    cancellationToken);

                bankTransaction.AddParameter("Token", result.Token!);
                await _bankTransactions.AddAsync(bankTransaction, cancellationToken);


                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken);

                return result;
            }
            catch (BadRequestException badRequestException)
            {
                // A provider rejection is still kept as a bank transaction carrying the error text
                // and committed before rethrowing, so the attempt stays recorded.
                bankTransaction.AddParameter("Errors", badRequestException.Message);
                await _bankTransactions.AddAsync(bankTransaction, cancellationToken);

                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken);
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is logged and the whole transaction, including the request
                // update, is rolled back.
                _logger.LogError(exception, exception.Message);

                await transaction.RollbackAsync(cancellationToken);


                throw;
            }
        }
    }
}
