/*
 * Drives a crypto sale through the base Step2 with a fee sign of -1, so the fiat payout is the
 * total less the fee. Coins already in the internal wallet are debited and settled at once. Coins
 * sent from an outside wallet wait in WaitingForApproval until VerifyTransaction settles them.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Domains.TransactionRequests.Dealings;

public class SellTransactionRequest : DealingTransactionRequest
{
    public static SellTransactionRequest Create(Guid userId, Cryptocurrency cryptocurrency,
        CryptocurrencyPriceHistory priceHistory, Discount? discount, decimal amount, decimal totalPrice)
        => Create<SellTransactionRequest>(userId, "فروش رمزارز", cryptocurrency, priceHistory, discount, amount, totalPrice);

    public void Step2SydavoWallet(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        UserFiatWallet fiatWallet)
    {
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.BankTransfer, null, -1);
        // The crypto debit comes before Settle, so the fiat wallet is credited only after
        // DecreaseInventory returns.
        cryptocurrencyWallet.InternalWallet.DecreaseInventory(Amount);
        Settle(fiatWallet);
    }

    public void Step2SelfWallet(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        CryptocurrencyWalletValueObject userWallet, string txid)
    {
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.OutsideWallet, userWallet.Address, -1);
        Txid = txid;
        CryptocurrencyTransactionState = CryptoTransactionState.WaitingForApproval;
    }

    /// <summary>
    /// تایید دریافت رمزارز از کیف پول کاربر و واریز مبلغ به کیف پول تومانی
    /// </summary>
    public void VerifyTransaction(UserFiatWallet fiatWallet)
    {
        // Only the outside-wallet route sets WaitingForApproval. After Settle the state is
        // Successful, so a repeated call throws instead of paying out twice.
        if (CryptocurrencyTransactionState != CryptoTransactionState.WaitingForApproval)
            throw new ConflictException("رمزارزی برای این درخواست ارسال نشده است...");
        Settle(fiatWallet);
    }

    private void Settle(UserFiatWallet fiatWallet)
    {
        // Credits PaidPrice: for example, 9,975,000 for a 10,000,000 sale with a 25,000 fee.
        fiatWallet.Wallet.IncreaseInventory(PaidPrice.GetValueOrDefault());
        UserFiatWallet = fiatWallet;
        TransactionState = TransactionState.Successful;
        CryptocurrencyTransactionState = CryptoTransactionState.Successful;
        Update();
    }
}
