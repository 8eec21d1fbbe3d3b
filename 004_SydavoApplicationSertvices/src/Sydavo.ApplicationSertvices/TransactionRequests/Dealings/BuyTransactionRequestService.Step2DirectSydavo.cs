/*
 * Moves a pending buy request into step two for a direct bank transfer whose coin is credited to
 * the Sydavo wallet, and records the transfer as a bank transaction. After loading the request it
 * swaps in the user's bank account that matches the source IBAN, fetches the loyalty setting and
 * the cryptocurrency wallet, and lets Step2DirectSydavo change the request. It then builds a Paya
 * bank transaction for the request's total and stores it, together with the request's changes,
 * inside one explicit database transaction. The returned id is that of the bank transaction, not
 * of the buy request.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Contracts.UserBankAccounts;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Infrastructures.Commons;
using Sydavo.Mappers.TransactionRequests.Dealings;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings
{
    public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>,
        IBuyTransactionRequestService
    {
        public async Task<Guid> BuyRequestStep2DirectSydavoAsync(
            DirectDebitToSydavoWalletBuyRequestStep2Dto model,
            CancellationToken cancellationToken)
        {
            var buyRequest = await _buyRequestTransactions
                .Include(c => c.PriceHistory)
                .Include(c => c.UserBankAccount)
                .Include(c => c.Cryptocurrency)
                .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
                .FirstOrDefaultAsync(c =>
                    c.Id == model.Id &&
                    c.TransactionRequest.UserId == model.UserId &&
                    c.TransactionState == TransactionState.Pending &&
                    !c.IsDeleted, cancellationToken);

            if (buyRequest is null)
                throw new NotFoundException("تراکنشی ثبت نشده است...");

            // The account brought in by the Include above is replaced: only an undeleted account
            // of this user whose IBAN equals the transfer's source IBAN is accepted, so paying
            // from an unregistered account stops here.
            buyRequest.UserBankAccount = await _userBankAccountService.GetAsync(c =>
                    !c.IsDeleted &&
                    c.UserId == model.UserId &&
                    c.IBan.Value == model.PaymentOptions.SourceIban,
                cancellationToken);

            if (buyRequest.UserBankAccount is null)
                throw new NotFoundException("این شماره کارت برای شما ثبت نشده است، لطفا ابتدا اقدام به ثبت آن نمایید.");


            // Unlike the wallet lookup below, this result is not checked before it reaches the
            // domain method.
            var userLoyaltySetting = await _userLoyaltySettingService.GetAsync(c =>
                !c.IsDeleted &&
                c.Id == model.UserId, cancellationToken);

            var cryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(c =>
                    c.UserId == buyRequest.TransactionRequest.UserId &&
                    !c.IsDeleted &&
                    c.Cryptocurrency.Id == buyRequest.Cryptocurrency.Id,
                cancellationToken);

            if (cryptocurrencyWallet is null)
                throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

            buyRequest.Step2DirectSydavo(userLoyaltySetting, cryptocurrencyWallet,
                model.PaymentOptions.SourceIban, model.PaymentOptions.TargetIban,
                model.PaymentOptions.DepositIdentity);

            // A request whose TotalPrice is null gives a transaction amount of 0 through
            // GetValueOrDefault.
            var transactionStep2 = BankTransaction.CreateBuyRequestTransaction(
                buyRequest.TransactionRequest.UserId, buyRequest.TotalPrice.GetValueOrDefault(), PaymentMethod.Paya,
                buyRequest.TransactionRequest, buyRequest.UserBankAccount);

            // The domain step above runs before this transaction and outside the try, so an
            // exception it throws propagates before anything is saved or logged.
            var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            try
            {
                transactionStep2.AddParameter("SourceIban", model.PaymentOptions.SourceIban);
                transactionStep2.AddParameter("TargetIban", model.PaymentOptions.TargetIban);
                transactionStep2.AddParameter("DepositIdentity", model.PaymentOptions.DepositIdentity);
                await _bankTransactions.AddAsync(transactionStep2, cancellationToken);
                // This single SaveChanges writes both the new bank transaction and the buy
                // request's step-two changes.
                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken);
                return transactionStep2.Id;
            }
            catch (BadRequestException ex)
            {
                // A BadRequestException raised while saving still leaves a record: the bank
                // transaction is stored with an Errors parameter holding the message and committed
                // before the exception is rethrown.
                transactionStep2.AddParameter("Errors", ex.Message);

                await _bankTransactions.AddAsync(transactionStep2, cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken);
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is logged and rolled back, so neither the bank transaction nor
                // the request's changes are kept in the database.
                _logger.LogError(exception, exception.Message);
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
    }
}
