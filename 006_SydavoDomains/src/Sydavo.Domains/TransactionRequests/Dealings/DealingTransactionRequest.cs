/*
 * Shared base for buy and sell requests. Create records the price snapshot, the discount and the
 * totals, with PaidPrice starting equal to TotalPrice and Fee left unset. Once the user picks a
 * payment route, the subclass calls Step2. Step2 sets Fee and PaidPrice and records the crypto
 * wallet, the payment method and the address.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.TransactionRequests.Dealings;

public abstract class DealingTransactionRequest : BaseEntity<Guid>
{
    public TransactionRequest TransactionRequest { get; protected set; }

    public Cryptocurrency Cryptocurrency { get; protected set; }

    public CryptocurrencyPriceHistory PriceHistory { get; protected set; }

    public Discount? Discount { get; protected set; }

    public UserCryptocurrencyWallet? UserCryptocurrencyWallet { get; protected set; }

    public UserFiatWallet? UserFiatWallet { get; protected set; }

    public UserBankAccount? UserBankAccount { get; set; }

    public decimal Amount { get; protected set; }

    public decimal? TotalPrice { get; protected set; }

    public decimal DiscountPrice { get; protected set; }

    public decimal? Fee { get; protected set; }

    public decimal? PaidPrice { get; protected set; }

    public TransactionState TransactionState { get; protected set; }

    public CryptoTransactionState CryptocurrencyTransactionState { get; protected set; }

    public CryptocurrencyPaymentMethod CryptocurrencyPaymentMethod { get; protected set; }

    public string? WalletAddress { get; protected set; }

    public string? Txid { get; protected set; }

    /// <summary>
    /// DiscountPrice is computed once from the total and is 0 when there is no discount. Step2
    /// later subtracts it from the loyalty fee, not from the price.
    /// </summary>
    protected static T Create<T>(Guid userId, string description, Cryptocurrency cryptocurrency,
        CryptocurrencyPriceHistory priceHistory, Discount? discount, decimal amount, decimal totalPrice)
        where T : DealingTransactionRequest, new()
    {
        var transactionRequest = TransactionRequest.Create(userId, description);
        return new T
        {
            Id = transactionRequest.Id,
            TransactionRequest = transactionRequest,
            Cryptocurrency = cryptocurrency,
            PriceHistory = priceHistory,
            Discount = discount,
            Amount = amount,
            TotalPrice = totalPrice,
            DiscountPrice = discount?.Calculate(totalPrice) ?? 0,
            PaidPrice = totalPrice
        };
    }

    /// <summary>
    /// مرحله دوم: کارمزد سطح وفاداری (کاسته به اندازه تخفیف) و مقصد یا مبدا رمزارز
    /// </summary>
    protected void Step2(UserLoyaltySetting? loyalty, UserCryptocurrencyWallet cryptocurrencyWallet,
        CryptocurrencyPaymentMethod cryptocurrencyPaymentMethod, string? walletAddress, int feeSign)
    {
        var totalPrice = TotalPrice.GetValueOrDefault();
        // The discount only reduces the fee, and never below 0. A total of 10,000,000 at 0.4
        // percent gives 40,000; a 15,000 discount leaves a Fee of 25,000, and a 50,000 discount
        // leaves 0. Without a loyalty setting the fee is 0.
        Fee = Math.Max(0, (loyalty?.CalculateFee(totalPrice) ?? 0) - DiscountPrice);
        // feeSign is +1 for buys and -1 for sells. With the example above, the buyer pays
        // 10,025,000 and the seller receives 9,975,000.
        PaidPrice = totalPrice + feeSign * Fee;
        UserCryptocurrencyWallet = cryptocurrencyWallet;
        CryptocurrencyPaymentMethod = cryptocurrencyPaymentMethod;
        WalletAddress = walletAddress;
        Update();
    }
}
