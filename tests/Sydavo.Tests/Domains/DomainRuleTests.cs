/*
 * Exercises domain entities directly, without database or HTTP: buying and selling through
 * transaction requests, crypto deposits and withdrawals on a user's internal wallet, and discount
 * code checks. Each test publishes a price on its own Bitcoin entity, builds wallets in memory,
 * drives a request through its steps and asserts the resulting states and inventories. xUnit
 * creates a new class instance for every test, so _userId and _bitcoin are never shared between
 * tests.
 */
using Sydavo.Domains.Cryptocurrencies;
using Sydavo.Domains.CryptocurrencyTransactions.ValueObjects;
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Domains.Discounts;
using Sydavo.Domains.FiatWallets;
using Sydavo.Domains.Loyalties;
using Sydavo.Domains.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos.Cryptocurrencies;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Tests.Domains;

public class DomainRuleTests
{
    private readonly Guid _userId = Guid.NewGuid();
    private readonly Cryptocurrency _bitcoin = Cryptocurrency.Create("Bitcoin", "BTC", 0, []);

    /// <summary>
    /// Single requires exactly one published price, so each test calls this at most once on its
    /// Bitcoin.
    /// </summary>
    private CryptocurrencyPriceHistory PublishPrice(decimal buy, decimal sell)
    {
        _bitcoin.AddPrice(new AddCryptocurrencyPriceDto { Buy = buy, Sell = sell });
        return _bitcoin.Prices.Single(c => c.Published);
    }

    /// <summary>
    /// Creates a fiat wallet for a random user and raises it to the given inventory.
    /// </summary>
    private static UserFiatWallet FiatWallet(decimal inventory)
    {
        var wallet = UserFiatWallet.Create(Guid.NewGuid());
        wallet.Wallet.IncreaseInventory(inventory);
        return wallet;
    }

    [Fact]
    public void Buying_from_the_fiat_wallet_settles_at_once_less_the_loyalty_fee()
    {
        var price = PublishPrice(1000, 900);
        // Per the assertions below, this request takes 2 units of the coin for 2000 toman from the
        // fiat wallet.
        var request = BuyTransactionRequest.Create(_userId, _bitcoin, price, null, 2, 2000);
        var cryptoWallet = UserCryptocurrencyWallet.Create(_userId, _bitcoin);
        var fiatWallet = FiatWallet(5000);

        request.Step2InternalSydavo(UserLoyaltySetting.Create(_userId, LoyaltyLevel.Basic, 1), cryptoWallet, fiatWallet);

        Assert.Equal(TransactionState.Successful, request.TransactionState);
        Assert.Equal(CryptoTransactionState.Successful, request.CryptocurrencyTransactionState);
        // 5000 − 2000 − 20 = 2980, where 20 is 1 percent of 2000, the figure passed to the loyalty
        // setting.
        Assert.Equal(2980, fiatWallet.Wallet.Inventory);
        // Settling through the internal path credits the 2 units to the internal wallet at once.
        Assert.Equal(2, cryptoWallet.InternalWallet.Inventory);
    }

    [Fact]
    public void A_card_buy_to_the_users_own_wallet_needs_its_payment_before_its_txid()
    {
        var request = BuyTransactionRequest.Create(_userId, _bitcoin, PublishPrice(1000, 900), null, 1, 1000);
        var cryptoWallet = UserCryptocurrencyWallet.Create(_userId, _bitcoin);
        request.Step2CreditSelf(null, null!, cryptoWallet, "bc1-user-address");

        Assert.Equal(TransactionState.Pending, request.TransactionState);
        // Recording a txid before the card payment is verified is a conflict.
        Assert.Throws<ConflictException>(() => request.VerifyCryptoTransaction("txid-1"));

        request.VerifyTransaction(null!);
        request.PayingCryptoTransaction();
        // Once the payment is made, a null txid is still refused.
        Assert.Throws<BadRequestException>(() => request.VerifyCryptoTransaction(null));
        request.VerifyCryptoTransaction("txid-1");

        Assert.Equal(CryptoTransactionState.Successful, request.CryptocurrencyTransactionState);
        Assert.Equal("txid-1", request.Txid);
        // The coin goes to the user's own address, so the internal wallet stays at 0.
        Assert.Equal(0, cryptoWallet.InternalWallet.Inventory);
    }

    [Fact]
    public void A_sell_from_the_users_own_wallet_pays_toman_less_the_fee_once_verified()
    {
        var request = SellTransactionRequest.Create(_userId, _bitcoin, PublishPrice(1000, 900), null, 1, 900);
        var cryptoWallet = UserCryptocurrencyWallet.Create(_userId, _bitcoin);
        var fiatWallet = FiatWallet(0);

        // Verifying before the user has sent the coin and its txid is a conflict.
        Assert.Throws<ConflictException>(() => request.VerifyTransaction(fiatWallet));

        request.Step2SelfWallet(UserLoyaltySetting.Create(_userId, LoyaltyLevel.Basic, 10), cryptoWallet,
            CryptocurrencyWalletValueObject.Create("bc1-user-address", CryptoNetworkStandard.Bitcoin, false, null, null), "txid-2");
        Assert.Equal(CryptoTransactionState.WaitingForApproval, request.CryptocurrencyTransactionState);

        request.VerifyTransaction(fiatWallet);

        Assert.Equal(TransactionState.Successful, request.TransactionState);
        // 900 − 90 = 810, where 90 is 10 percent of 900, the loyalty figure given at
        // Step2SelfWallet.
        Assert.Equal(810, fiatWallet.Wallet.Inventory);
    }

    [Fact]
    public void A_sell_to_the_sydavo_wallet_needs_the_cryptocurrency_in_the_internal_wallet()
    {
        var request = SellTransactionRequest.Create(_userId, _bitcoin, PublishPrice(1000, 900), null, 1, 900);
        var cryptoWallet = UserCryptocurrencyWallet.Create(_userId, _bitcoin);
        var fiatWallet = FiatWallet(0);

        // The internal wallet holds nothing, so the sale is refused and no toman is credited.
        Assert.Throws<BadRequestException>(() => request.Step2SydavoWallet(null, cryptoWallet, fiatWallet));
        Assert.Equal(0, fiatWallet.Wallet.Inventory);
    }

    [Fact]
    public void Crypto_deposits_raise_and_withdrawals_lower_the_internal_wallet()
    {
        var wallet = UserCryptocurrencyWallet.Create(_userId, _bitcoin);
        var destination = CryptocurrencyWalletValueObject.Create("bc1-out", CryptoNetworkStandard.Bitcoin, false, null, null);

        DepositCryptocurrencyTransactionRequest.Create(_bitcoin, wallet, _userId, 3, "txid-3", CryptoNetworkStandard.Bitcoin).Verify();
        var withdraw = WithdrawCryptocurrencyTransactionRequest.Create(_bitcoin, wallet, _userId, 2, destination);
        withdraw.Verify("txid-4");

        // 3 deposited minus 2 withdrawn leaves 1, so the next withdrawal of 2 is refused.
        Assert.Equal(1, wallet.InternalWallet.Inventory);
        Assert.Equal(CryptoTransactionState.Successful, withdraw.CryptocurrencyTransactionState);
        Assert.Throws<BadRequestException>(() =>
            WithdrawCryptocurrencyTransactionRequest.Create(_bitcoin, wallet, _userId, 2, destination).Verify("txid-5"));
    }

    [Fact]
    public void A_discount_code_is_refused_before_its_start_after_its_expiry_and_once_used_up()
    {
        // Each of the first three discounts breaks one rule. The last one is inside its date
        // window with one use left and must not throw.
        Assert.Throws<BadRequestException>(() => new Discount { StartDateTime = DateTime.Now.AddDays(1) }.ValidateDiscountCode());
        Assert.Throws<BadRequestException>(() => new Discount { ExpireDateTime = DateTime.Now.AddDays(-1) }.ValidateDiscountCode());
        Assert.Throws<BadRequestException>(() => new Discount { MaxUsageCount = 2, UsedCount = 2 }.ValidateDiscountCode());
        new Discount { ExpireDateTime = DateTime.Now.AddDays(1), MaxUsageCount = 2, UsedCount = 1 }.ValidateDiscountCode();
    }
}
