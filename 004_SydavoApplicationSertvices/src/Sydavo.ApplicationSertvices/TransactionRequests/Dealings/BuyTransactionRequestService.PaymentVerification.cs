/*
 * Confirms a bank-gateway payment for a pending buy request and returns the redirect URL to send
 * the user to. It first records the gateway's payment information and marks the bank transaction
 * Paid in a save of its own. It then opens a database transaction in which the provider's data is
 * checked for contradictions. With no contradiction, it verifies the payment and moves the buy
 * request on. With a contradiction, both records are marked accordingly. A BadRequestException is
 * stored and committed as a failure, while any other exception is logged and rolled back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService, IBaseService<BuyTransactionRequest, Guid>
{
    public async Task<string> PaymentVerificationAsync(BankTransaction entity, string token, string payment_status, CancellationToken cancellationToken)
    {
        var bankTransaction = await _bankTransactions
            .Include(c => c.Parameters)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == entity.Id);

        // Only a buy request that is still Pending and not deleted qualifies, so a second callback
        // for an already processed request ends in the NotFoundException below.
        var result = await _buyRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency).ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .Include(c => c.UserBankAccount)
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == bankTransaction.TransactionRequest.Id && c.TransactionState == TransactionState.Pending && !c.IsDeleted,
                cancellationToken);

        if (result is null)
        {
            _logger.LogError("Buy reguest {BuyTransactionId} not found for {UserId}", bankTransaction.TransactionRequest.Id,
                bankTransaction.UserId);
            throw new NotFoundException("درخواست خریدی ثبت نشده است...");
        }

        await _accountService.GetProfileAsync(result.TransactionRequest.UserId, cancellationToken);
        // The provider's payment information for the token is saved as the "PaySuccessResult"
        // parameter. The Paid state is then committed by the SaveChangesAsync below, before the
        // database transaction starts, so both stay stored even if later steps roll back.
        var response = await _paymentProvider.PayInformationAsync(token, cancellationToken);
        await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("PaySuccessResult", JsonConvert.SerializeObject(response), bankTransaction));

        bankTransaction.ChangeState(TransactionState.Paid);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The bank transaction is loaded again after the save so that its Parameters collection
        // reflects the row just added before CheckContradiction inspects it.
        bankTransaction = await _bankTransactions
            .Include(c => c.Parameters)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == entity.Id);

        var context = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // CheckContradiction compares the bank transaction with the provider response and
            // returns key/value pairs. Each pair is stored as a parameter, and an empty result is
            // what counts as a clean payment.
            var parameters = _bankTransactionService.CheckContradiction(bankTransaction, response);
            foreach (var item in parameters)
                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create(item.Key, item.Value, bankTransaction));

            if (!parameters.Any())
            {
                // The gateway verification call is made only when no contradiction was found; its
                // response is kept as "Successful-Details" next to the fixed "Successful" message.
                var verifyResponse = await _paymentProvider.PayVerifyAsync(token, cancellationToken);
                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful", "پرداخت با موفقیت انجام شد.", bankTransaction));
                await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Successful-Details", JsonConvert.SerializeObject(verifyResponse), bankTransaction));

                bankTransaction.ChangeState(TransactionState.Verified);
                result.VerifyTransaction(bankTransaction);
                // For the BankTransfer payment method the crypto side is verified at once with no
                // argument; for any other method the request is moved to its paying-crypto state
                // instead.
                if (result.CryptocurrencyPaymentMethod == CryptocurrencyPaymentMethod.BankTransfer)
                    result.VerifyCryptoTransaction(null);
                else
                {
                    result.PayingCryptoTransaction();
                }
            }
            else
            {
                bankTransaction.ChangeState(TransactionState.Contradiction);
                result.ContradictionTransaction(bankTransaction);
            }

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            await context.CommitAsync(cancellationToken);
        }
        catch (BadRequestException ex)
        {
            // A BadRequestException raised inside the try is recorded as an "Errors" parameter,
            // and the Failed states are committed rather than rolled back, so the failure stays
            // visible.
            await _bankTransactionParameters.AddAsync(BankTransactionParameters.Create("Errors", ex.Message, bankTransaction));
            bankTransaction.ChangeState(TransactionState.Failed);
            result.FailedTransaction(bankTransaction);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await context.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and the transaction rolled back. The method does not
            // rethrow, so the caller still gets the redirect URL below.
            _logger.LogError(ex, ex.Message);
            await context.RollbackAsync(cancellationToken);
        }
        // The "{transaction-id}" placeholder in the configured redirect URL is replaced with the
        // buy request's id on every path that reaches this line.
        return _settings.PaymentSetting.RedirectUrl.Replace("{transaction-id}", result.Id.ToString());
    }
}
