/*
 * Starts payment by card for a pending buy request that belongs to the calling user. It checks the
 * card number, the registered bank account and the user's wallet for the currency. It then applies
 * the domain step, asks the payment provider for a payment token and stores a CreditVoucher bank
 * transaction holding that token. The work after the bank-account check runs inside one database
 * transaction. Gateway rejections are saved with their error and rethrown, and any other failure
 * is rolled back and rethrown.
 */
using Sydavo.Pakages.BaseServices;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.Exceptions;
using Sydavo.Domains.BankTransactions;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Domains.Loyalties;
using Microsoft.Extensions.Logging;
using Sydavo.Pakages.Enums;
using Sydavo.Domains.CryptocurrencyWallets;
using System.Collections.Generic;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Pakages.Entities;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
{
    #region BuyRequestStep2CreditSydavo
    public async Task<GetPaymentRequestResultDto> BuyRequestStep2CreditSydavoAsync(
        CreditCardToSydavoWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        // Only a null card number is refused here; its match against the user's registered
        // accounts happens in the bank-account lookup below.
        if (model.CardNumber == null)
        {
            throw new BadRequestException("شماره کارت ضروری است...");
        }

        // The buy request must belong to the caller, still be Pending and not be deleted; the
        // price and the cryptocurrency's published prices are loaded along with it.
        var buyRequest = await _buyRequestTransactions
                                    .Include(c => c.PriceHistory)
                                    .Include(c => c.Cryptocurrency)
                                    .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
                                    .FirstOrDefaultAsync(c => c.Id == model.Id &&
                            c.TransactionRequest.UserId == model.UserId &&
                            c.TransactionState == TransactionState.Pending &&
                            !c.IsDeleted, cancellationToken);
        if (buyRequest == null)
        {
            throw new NotFoundException("تراکنشی ثبت نشده است...");
        }

        // Loyalty settings are looked up with the user id and may be null; they are passed as
        // found to the domain step.
        var userLoyalties = await _userLoyaltySettingService.GetAsync(
            c => !c.IsDeleted && c.Id == model.UserId, cancellationToken);

        var userBankAccount = await _userBankAccountService.GetAsync(
                                c => !c.IsDeleted && c.UserId == model.UserId &&
                                c.CardNumber.Value == model.CardNumber, cancellationToken);
        if (userBankAccount == null)
        {
            throw new NotFoundException("این شماره کارت برای شما ثبت نشده است، لطفا ابتدا اقدام به ثبت آن نمایید.");
        }

        // The transaction is opened after the bank-account check and before the wallet lookup;
        // `await using` disposes it whether the method commits, rolls back or throws.
        await using var dbTransaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        var userCryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(
                                        c => c.UserId == buyRequest.TransactionRequest.UserId &&
                                            !c.IsDeleted && c.Cryptocurrency.Id == buyRequest.Cryptocurrency.Id,
                                            cancellationToken);
        if (userCryptocurrencyWallet == null)
        {
            throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");
        }

        // Step2CreditSydavo updates the request with the loyalty settings, bank account and
        // wallet. PaidPrice, read next, sets the bank transaction amount and the charge sent to
        // the gateway.
        buyRequest.Step2CreditSydavo(userLoyalties, userBankAccount, userCryptocurrencyWallet);

        await UpdateAsync(buyRequest, cancellationToken);

        // A null PaidPrice becomes 0 both here and in the gateway call, and the bank account
        // passed is the one set on the buy request by the domain step.
        var transaction = BankTransaction.CreateBuyRequestTransaction(
                buyRequest.TransactionRequest.UserId,
                buyRequest.PaidPrice ?? 0,
                PaymentMethod.CreditVoucher,
                buyRequest.TransactionRequest,
                buyRequest.UserBankAccount);

        GetPaymentRequestResultDto? result = null;
        try
        {
            var user = await _accountService.GetProfileAsync(buyRequest.TransactionRequest.UserId, cancellationToken);

            // The amount is cast to int, which drops any fraction: a PaidPrice of 1500.7 is sent
            // as 1500. The buy request id is passed as the order reference, and the user's phone
            // number is required to be non-null.
            result = await _paymentProvider.SendRequestAsync((int)(buyRequest.PaidPrice ?? 0), user.PhoneNumber!,
                                buyRequest.Id.ToString(), "پرداخت خرید", model.CardNumber, cancellationToken);

            // The gateway token is kept as a parameter because PaymentVerificationAsync later
            // receives that token to look up and verify the payment.
            transaction.AddParameter("Token", result.Token);

            await _bankTransactions.AddAsync(transaction, cancellationToken);

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            await dbTransaction.CommitAsync(cancellationToken);
        }
        catch (BadRequestException e)
        {
            // When the gateway rejects the request, the bank transaction is still stored with the
            // error and committed, then the exception is rethrown so the caller sees the failure.
            transaction.AddParameter("Errors", e.Message);

            await _bankTransactions.AddAsync(transaction, cancellationToken);

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await dbTransaction.CommitAsync(cancellationToken);

            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            // For any other exception, the rollback discards the domain update and the bank
            // transaction, and the exception is rethrown after logging.
            await dbTransaction.RollbackAsync(cancellationToken);

            throw;
        }

        // Reaching this line means the try block finished, so result holds the provider's
        // response.
        return result!;
    }
    #endregion
}
