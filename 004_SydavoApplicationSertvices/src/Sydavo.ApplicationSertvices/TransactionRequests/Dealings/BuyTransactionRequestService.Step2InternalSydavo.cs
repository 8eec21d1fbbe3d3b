/*
 * Moves a pending buy request into step two when it is paid from the user's Toman fiat wallet and
 * the coin stays in the Sydavo wallet. It follows the same load, check and save path as the
 * self-wallet internal variant, but also loads the request's current crypto wallet and bank
 * account. It passes no address to Step2InternalSydavo, and it returns the configured redirect URL
 * with the request id filled in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydavo.Contracts.Cryptocurrencies;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.FiatWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Pakages.Enums;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Exceptions;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings;

public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
{
    public async Task<string> BuyRequestStep2InternalSydavoAsync(BaseToSydavoWalletBuyRequestStep2Dto model,
        CancellationToken cancellationToken)
    {
        // Id, owner and Pending state must all match, so a request that already passed step two,
        // or that belongs to someone else, gives NotFoundException. The price Include keeps only
        // published, undeleted prices.
        var buyRequest = await _buyRequestTransactions
            .Include(c => c.PriceHistory)
            .Include(c => c.Cryptocurrency).ThenInclude(c => c.Prices.Where(c => !c.IsDeleted && c.Published))
            .Include(c => c.UserCryptocurrencyWallet)
            .Include(c => c.UserBankAccount)
            .FirstOrDefaultAsync(c => c.Id == model.Id
                                      && c.TransactionRequest.UserId == model.UserId
                                      && c.TransactionState == TransactionState.Pending
                                      && !c.IsDeleted,
                cancellationToken);
        if (buyRequest == null)
            throw new NotFoundException("تراکنشی ثبت نشده است...");

        var userLoyaltySetting = await _userLoyaltySettingService.GetAsync(c => !c.IsDeleted
                                                                                && c.Id == model.UserId,
            cancellationToken);

        var userCryptocurrencyWallet = await _userCryptocurrencyWalletService.GetAsync(c =>
                c.UserId == buyRequest.TransactionRequest.UserId
                && !c.IsDeleted
                && c.Cryptocurrency.Id == buyRequest.Cryptocurrency.Id,
            cancellationToken);
        if (userCryptocurrencyWallet == null)
            throw new NotFoundException("آدرس ولتی برای این ارز برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        var userFiatWallet = await _userFiatWalletService.GetAsync(c =>
                c.UserId == buyRequest.TransactionRequest.UserId
                && !c.IsDeleted
                && c.Wallet.Currency == IranianCurrency.Toman,
            cancellationToken);
        if (userFiatWallet == null)
            throw new NotFoundException("کیف پولی برای شما ثبت نشده است، با پشتیبانی تماس بگیرید...");

        // This service checks no balance itself. If the domain method throws, as with the bad
        // request the tests expect for a short fiat wallet, SaveChanges is never reached and
        // nothing is saved.
        buyRequest.Step2InternalSydavo(userLoyaltySetting, userCryptocurrencyWallet, userFiatWallet);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return _settings.PaymentSetting.RedirectUrl.Replace("{transaction-id}", buyRequest.Id.ToString());
    }
}
