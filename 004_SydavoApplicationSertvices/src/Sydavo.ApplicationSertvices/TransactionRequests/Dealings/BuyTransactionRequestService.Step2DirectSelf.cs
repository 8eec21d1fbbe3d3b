/*
 * Moves a pending buy request of the calling user into step two when it is paid by direct bank
 * transfer and the coin goes to an address the user gives. It loads the request with its price
 * history and its cryptocurrency's published, undeleted prices. It then looks up the user's
 * loyalty setting and the user's wallet for that cryptocurrency, and hands them, with the address
 * and the transfer details, to the request's Step2DirectSelf before saving. Unlike the
 * Sydavo-wallet transfer variant, it writes no bank transaction and opens no explicit database
 * transaction.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.TransactionRequests;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService
    : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
{
    #region Sydavo Methods

    public async Task<Guid> BuyRequestStep2DirectSelfAsync(
        DirectDebitToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await _buyRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency)
            .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .FirstOrDefaultAsync(c => c.Id == model.Id && c.TransactionRequest.UserId == model.UserId && c.TransactionState == TransactionState.Pending &&
                                      !c.IsDeleted, cancellationToken);

        // Only a request still in Pending state and owned by model.UserId matches, so a repeated
        // step-two call on the same request, or a call on another user's request, ends here.
        if (buyRequest is null)
            throw new NotFoundException("تراکنشی ثبت نشده است...");

        var loyaltySetting = await _userLoyaltySettingService.GetAsync(
            c => !c.IsDeleted
                 && c.Id == model.UserId, cancellationToken);

        var cryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(c =>
            c.UserId == buyRequest.TransactionRequest.UserId
            && !c.IsDeleted
            && c.Cryptocurrency!.Id == buyRequest.Cryptocurrency.Id, cancellationToken);

        if (cryptocurrencyWallet is null)
            throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        buyRequest.Step2DirectSelf(loyaltySetting, cryptocurrencyWallet, model.CryptocurrencyPaymentMethodOptions!.Value.Address,
            model.PaymentOptions.SourceIban, model.PaymentOptions.TargetIban, model.PaymentOptions.DepositIdentity);

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return buyRequest.Id;
    }
    
    #endregion
}
