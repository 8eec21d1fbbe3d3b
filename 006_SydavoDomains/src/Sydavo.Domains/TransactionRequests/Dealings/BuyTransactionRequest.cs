/*
 * Drives a crypto purchase after step one. Each Step2 variant sets the fee and the paid price
 * through the base Step2 with a fee sign of +1, then records how the user pays and where the coins
 * go. The card and direct-debit variants leave payment to a later VerifyTransaction, while the
 * internal variants pay at once from the fiat wallet. VerifyCryptoTransaction credits coins bound
 * for the internal wallet; coins sent to an outside address need a txid there.
 */
using Sydavo.Domains.BankTransactions;
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Domains.TransactionRequests.Dealings;

public class BuyTransactionRequest : DealingTransactionRequest
{
    public static BuyTransactionRequest Create(Guid userId, Cryptocurrency cryptocurrency,
        CryptocurrencyPriceHistory priceHistory, Discount? discount, decimal amount, decimal totalPrice)
        => Create<BuyTransactionRequest>(userId, "خرید رمزارز", cryptocurrency, priceHistory, discount, amount, totalPrice);

    public void Step2CreditSydavo(UserLoyaltySetting? loyalty, UserBankAccount bankAccount,
        UserCryptocurrencyWallet cryptocurrencyWallet)
    {
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.BankTransfer, null, 1);
        UserBankAccount = bankAccount;
    }

    public void Step2CreditSelf(UserLoyaltySetting? loyalty, UserBankAccount bankAccount,
        UserCryptocurrencyWallet cryptocurrencyWallet, string address)
    {
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.OutsideWallet, address, 1);
        UserBankAccount = bankAccount;
    }

    public void Step2DirectSydavo(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        string sourceIban, string targetIban, string depositIdentity)
        => Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.BankTransfer, null, 1);

    public void Step2DirectSelf(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        string address, string sourceIban, string targetIban, string depositIdentity)
    {
        // Step2 runs first, so PaidPrice already includes the fee when the bank transaction takes
        // its amount from it.
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.OutsideWallet, address, 1);

        // The direct-debit details travel as named parameters on the bank transaction, which is
        // then attached to the shared TransactionRequest.
        var bankTransaction = BankTransaction.CreateBuyRequestTransaction(TransactionRequest.UserId,
            PaidPrice.GetValueOrDefault(), PaymentMethod.DirectDebit, TransactionRequest, UserBankAccount);
        bankTransaction.AddParameter("SourceIban", sourceIban);
        bankTransaction.AddParameter("TargetIban", targetIban);
        bankTransaction.AddParameter("DepositIdentity", depositIdentity);
        TransactionRequest.BankTransaction = bankTransaction;
    }

    public void Step2InternalSydavo(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        UserFiatWallet fiatWallet)
    {
        // Order matters here. PayFromFiatWallet marks the payment Successful, and
        // VerifyCryptoTransaction needs that state or it throws ConflictException.
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.BankTransfer, null, 1);
        PayFromFiatWallet(fiatWallet);
        VerifyCryptoTransaction(null);
    }

    public void Step2InternalSelf(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        UserFiatWallet fiatWallet, string address)
    {
        Step2(loyalty, cryptocurrencyWallet, CryptocurrencyPaymentMethod.OutsideWallet, address, 1);
        PayFromFiatWallet(fiatWallet);
        // The fiat side is settled now, but the coins still need an outside transfer. The crypto
        // state therefore becomes Paying until VerifyCryptoTransaction receives a txid.
        PayingCryptoTransaction();
    }

    private void PayFromFiatWallet(UserFiatWallet fiatWallet)
    {
        // Debits the fee-inclusive PaidPrice: for example, 10,025,000 for a 10,000,000 purchase
        // with a 25,000 fee.
        fiatWallet.Wallet.DecreaseInventory(PaidPrice.GetValueOrDefault());
        UserFiatWallet = fiatWallet;
        TransactionState = TransactionState.Successful;
    }

    public void VerifyTransaction(BankTransaction bankTransaction)
    {
        TransactionState = TransactionState.Successful;
        Update();
    }

    /// <summary>
    /// واریز رمزارز خریداری شده: به کیف پول سیداوو همان لحظه، به کیف پول کاربر با TXID
    /// </summary>
    public void VerifyCryptoTransaction(string? txid)
    {
        // Rejects a request whose payment is not yet Successful, and also one whose coins are
        // already marked Successful. A second verification therefore throws instead of crediting
        // twice.
        if (TransactionState != TransactionState.Successful || CryptocurrencyTransactionState == CryptoTransactionState.Successful)
            throw new ConflictException("پرداخت این درخواست هنوز انجام نشده است...");

        // BankTransfer means the coins go to the internal wallet and are credited at once; txid
        // may be null in that case. Any other method needs a non-blank txid.
        if (CryptocurrencyPaymentMethod == CryptocurrencyPaymentMethod.BankTransfer)
            UserCryptocurrencyWallet!.InternalWallet.IncreaseInventory(Amount);
        else if (string.IsNullOrWhiteSpace(txid))
            throw new BadRequestException("TXID ضروری است...");

        Txid = txid;
        CryptocurrencyTransactionState = CryptoTransactionState.Successful;
        Update();
    }

    public void PayingCryptoTransaction() => CryptocurrencyTransactionState = CryptoTransactionState.Paying;

    public void ContradictionTransaction(BankTransaction bankTransaction) => TransactionState = TransactionState.Contradiction;

    public void FailedTransaction(BankTransaction bankTransaction) => TransactionState = TransactionState.Failed;
}
