/*
 * Moves a pending buy request into step two when it is paid from the user's Toman fiat wallet and
 * the coin goes to an address the user gives. It loads the request with its price history and
 * published prices, and requires both the user's wallet for the request's cryptocurrency and the
 * user's Toman fiat wallet. It passes them, with the loyalty setting and the address, to
 * Step2InternalSelf, saves, and answers with a redirect URL rather than an id.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;
public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
{
    public async Task<string> BuyRequestStep2InternalSelfAsync(BaseToSelfWalletBuyRequestStep2Dto model, CancellationToken cancellationToken)
    {
        var buyRequest = await _buyRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency)
            .ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .FirstOrDefaultAsync(c => c.IsDeleted == false && c.TransactionState == TransactionState.Pending && c.Id == model.Id && c.TransactionRequest.UserId == model.UserId, cancellationToken);
        if (buyRequest == null)
        {
            throw new NotFoundException("تراکنشی ثبت نشده است...");
        }

        var userLoyaltySetting = await _userLoyaltySettingService.GetAsync(c => c.IsDeleted == false && c.Id == model.UserId, cancellationToken);

        var cryptoWallet = await _userCryptocurrencyWalletService.GetAsync(c => c.IsDeleted == false && c.UserId == buyRequest.TransactionRequest.UserId && c.Cryptocurrency.Id == buyRequest.Cryptocurrency.Id, cancellationToken);
        if (cryptoWallet == null)
        {
            throw new NotFoundException($"آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");
        }

        // Only a wallet whose currency is Toman is looked up, so a user whose fiat wallets are all
        // in other currencies still gets NotFoundException.
        var fiatWallet = await _userFiatWalletService.GetAsync(c => c.IsDeleted == false && c.UserId == buyRequest.TransactionRequest.UserId && c.Wallet.Currency == IranianCurrency.Toman, cancellationToken);
        if (fiatWallet == null)
        {
            throw new NotFoundException("کیف پولی برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");
        }

        buyRequest.Step2InternalSelf(userLoyaltySetting, cryptoWallet, fiatWallet, model.CryptocurrencyPaymentMethodOptions.Value.Address);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The {transaction-id} placeholder of the configured RedirectUrl is replaced by the buy
        // request id; for example, a setting ending in /buy/{transaction-id} yields a URL ending
        // in the request's GUID. A setting without the placeholder comes back unchanged.
        return _settings.PaymentSetting.RedirectUrl.Replace("{transaction-id}", buyRequest.Id.ToString());
    }
}
