/*
 * Calls the application services directly from DI scopes of the shared factory instead of going
 * through HTTP. The tests cover sells, buys by direct debit and card, fiat deposits and
 * withdrawals, sign-up with each identity check, newest-first listings and card-deposit
 * contradictions. Each test works in one scope and then opens a fresh scope to read results, so
 * the assertions load state anew rather than reusing objects from the working scope. The shared
 * helper makes and verifies crypto deposits, and the other extension helpers come from the test
 * commons.
 */
using System.Net;
using System.Net.Http.Headers;
using Sydavo.Contracts.Accounts;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Contracts.CryptocurrencyWallets;
using Sydavo.Contracts.Loyalties;
using Sydavo.Contracts.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.CurrencyTransfers;
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.Accounts;
using Sydavo.Dtos.Accounts;
using Sydavo.Dtos.BankTransactions.Vandars;
using Sydavo.Dtos.TransactionRequests;
using Sydavo.Dtos.TransactionRequests.CryptocurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.CurrencyTransfers;
using Sydavo.Dtos.TransactionRequests.Dealings;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;
using Sydavo.Tests.Commons;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis.Extensions.Core.Abstractions;

namespace Sydavo.Tests.ApplicationServices;

[Collection(SydavoCollection.Name)]
public class ApplicationServiceTests
{
    /// <summary>
    /// This is the IBAN the wallet test expects for card 6104331234567891. Here it is the source
    /// IBAN of direct debits, and it is checked in bank-transaction parameters.
    /// </summary>
    private const string Iban = "IR450120000000201234567002";
    private readonly SydavoFactory _factory;

    public ApplicationServiceTests(SydavoFactory factory) => _factory = factory;

    /// <summary>
    /// Creates a crypto deposit with a fresh random txid and loads it back together with its user
    /// wallet. It then calls Verify on the entity, saves it with UpdateAsync, and returns the
    /// request id. For an unknown user the call throws NotFoundException, as the sell test shows.
    /// </summary>
    private static async Task<Guid> DepositCryptocurrencyAsync(IServiceProvider services, Guid userId, int cryptocurrencyId, decimal amount)
    {
        var deposits = services.GetRequiredService<IDepositCryptocurrencyTransactionRequestService>();
        var id = await deposits.DepositAsync(new DepositCryptocurrencyDto
        {
            CryptocurrencyId = cryptocurrencyId, Amount = amount, Txid = "tx-" + Guid.NewGuid(), NetworkStandard = CryptoNetworkStandard.Bitcoin, UserId = userId
        }, default);
        // The include argument loads UserCryptocurrencyWallet with the deposit before Verify runs
        // on the entity.
        var deposit = await deposits.GetAsync(c => c.Id == id, c => c.UserCryptocurrencyWallet, default);
        deposit.Verify();
        await deposits.UpdateAsync(deposit, default);
        return id;
    }

    [Fact]
    public async Task A_sell_pays_toman_from_the_sydavo_wallet_or_once_its_own_wallet_transfer_is_verified()
    {
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var sells = services.GetRequiredService<ISellTransactionRequestService>();
        var userId = await services.UserIdAsync(SydavoFactory.ConfirmedUser);
        // The coin is created with a sell price of 900, which the amounts below depend on.
        var (cryptocurrency, price) = await services.CryptocurrencyAsync(sell: 900);
        // Two verified coins cover the sell of 2 to the Sydavo wallet.
        await DepositCryptocurrencyAsync(services, userId, cryptocurrency.Id, 2);
        // A random user id has no wallet or account, so the deposit throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => DepositCryptocurrencyAsync(services, Guid.NewGuid(), cryptocurrency.Id, 1));
        var fiat = await services.FiatInventoryAsync(userId);

        // The first sell is given by amount (2 coins) and is paid out from the Sydavo wallet in
        // step 2.
        var sydavoId = await sells.SellRequestStep1Async(new SellRequestDto
        {
            CryptocurrencyId = cryptocurrency.Id, PriceHistoryId = price.Id, Amount = 2, UserId = userId
        }, default);
        // Step 2 by a different user id throws NotFoundException, so a request only advances for
        // its owner.
        await Assert.ThrowsAsync<NotFoundException>(() => sells.SellRequestStep2SydavoAsync(sydavoId, Guid.NewGuid(), default));
        // The returned string ends with the request id. A repeat call then throws
        // NotFoundException, so the step runs once.
        Assert.EndsWith(sydavoId.ToString(), await sells.SellRequestStep2SydavoAsync(sydavoId, userId, default));
        await Assert.ThrowsAsync<NotFoundException>(() => sells.SellRequestStep2SydavoAsync(sydavoId, userId, default));

        // The second sell is given by TotalPrice instead of amount; at a sell price of 900 that
        // becomes Amount 1, which is asserted later.
        var selfId = await sells.SellRequestStep1Async(new SellRequestDto
        {
            CryptocurrencyId = cryptocurrency.Id, PriceHistoryId = price.Id, TotalPrice = 900, UserId = userId
        }, default);
        var step2 = new SelfWalletSellRequestStep2Dto { Wallet = new CryptocurrencyWalletDto { Address = "bc1-own" }, Txid = "tx-sell" };
        // The id and user id are set through SetId and SetUserId rather than in the initializer.
        step2.SetId(selfId);
        step2.SetUserId(userId);
        await sells.SellRequestStep2SelfWalletAsync(step2, default);
        // The self-wallet sell is settled only here, after the user's own transfer with txid
        // tx-sell has been recorded in step 2.
        await sells.VerifySelfWalletAsync(selfId, userId, default);

        await using var after = _factory.Scope();
        var saved = after.ServiceProvider.GetRequiredService<ISellTransactionRequestService>();
        var sydavo = await saved.GetAsync(c => c.Id == sydavoId, default);
        var self = await saved.GetAsync(c => c.Id == selfId, default);

        Assert.Equal(TransactionState.Successful, sydavo.TransactionState);
        // Two coins at 900 would gross 1800; the paid price must be strictly less.
        Assert.True(sydavo.PaidPrice < 1800);
        Assert.Equal(TransactionState.Successful, self.TransactionState);
        Assert.Equal(1, self.Amount);
        Assert.Equal("tx-sell", self.Txid);
        // The fiat balance rises by exactly the two paid prices, so each sell is credited once.
        Assert.Equal(fiat + sydavo.PaidPrice + self.PaidPrice, await after.ServiceProvider.FiatInventoryAsync(userId));
    }

    [Fact]
    public async Task A_buy_by_direct_debit_waits_pending_with_its_bank_transaction_to_either_wallet()
    {
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var buys = services.GetRequiredService<IBuyTransactionRequestService>();
        var userId = await services.UserIdAsync(SydavoFactory.ConfirmedUser);
        // Makes sure the card 6104331234567891 is registered as a bank account, which the card
        // buys below use.
        await services.BankAccountAsync(userId, "6104331234567891");
        var (cryptocurrency, price) = await services.CryptocurrencyAsync();
        // Each call opens a new buy request for 1 coin at the given price, so every step-2 variant
        // below gets its own request.
        async Task<Guid> Step1() => await buys.BuyRequestStep1Async(new BuyRequestStep1Dto
        {
            CryptocurrencyId = cryptocurrency.Id, PriceHistoryId = price.Id, Amount = 1, UserId = userId
        }, default);
        // One options object is shared by the DTOs below. Changing SourceIban later also changes
        // what those DTOs reference.
        var options = new DirectDebitPaymentOptions { SourceIban = Iban, TargetIban = "IR000000000000000000000001", DepositIdentity = "dd-7" };

        var sydavo = new DirectDebitToSydavoWalletBuyRequestStep2Dto { PaymentOptions = options };
        sydavo.SetId(await Step1());
        sydavo.SetUserId(userId);
        // The Sydavo-wallet direct debit returns the id of the bank transaction it creates; the
        // checks after the fresh scope use it.
        var bankTransactionId = await buys.BuyRequestStep2DirectSydavoAsync(sydavo, default);

        var self = new DirectDebitToSelfWalletBuyRequestStep2Dto
        {
            PaymentOptions = options, CryptocurrencyPaymentMethodOptions = new CryptocurrencyPaymentMethodOptions { Address = "bc1-own" }
        };
        self.SetId(await Step1());
        // A random user id makes the self-wallet step throw NotFoundException; with the real id it
        // returns the request id.
        self.SetUserId(Guid.NewGuid());
        await Assert.ThrowsAsync<NotFoundException>(() => buys.BuyRequestStep2DirectSelfAsync(self, default));
        self.SetUserId(userId);
        Assert.Equal(self.Id, await buys.BuyRequestStep2DirectSelfAsync(self, default));

        // An IBAN that matches none of the user's accounts makes the direct-debit step throw
        // NotFoundException.
        options.SourceIban = "IR999999999999999999999999";
        var unknown = new DirectDebitToSydavoWalletBuyRequestStep2Dto { PaymentOptions = options };
        unknown.SetId(await Step1());
        unknown.SetUserId(userId);
        await Assert.ThrowsAsync<NotFoundException>(() => buys.BuyRequestStep2DirectSydavoAsync(unknown, default));

        var wallets = services.GetRequiredService<IUserCryptocurrencyWalletService>();
        // Soft-deletes the user's wallet for this coin. Card buys to either wallet then throw
        // NotFoundException, and a repeat call still does.
        await wallets.SoftDeleteAsync(await wallets.GetAsync(c => c.UserId == userId && c.Cryptocurrency.Id == cryptocurrency.Id, default), default);
        var byCard = new CreditCardToSydavoWalletBuyRequestStep2Dto { CardNumber = "6104331234567891" };
        byCard.SetId(await Step1());
        byCard.SetUserId(userId);
        var byCardToSelf = new CreditCardToSelfWalletBuyRequestStep2Dto { CardNumber = byCard.CardNumber, CryptocurrencyPaymentMethodOptions = self.CryptocurrencyPaymentMethodOptions };
        byCardToSelf.SetId(byCard.Id);
        byCardToSelf.SetUserId(userId);
        await Assert.ThrowsAsync<NotFoundException>(() => buys.BuyRequestStep2CreditSydavoAsync(byCard, default));
        await Assert.ThrowsAsync<NotFoundException>(() => buys.BuyRequestStep2CreditSelfAsync(byCardToSelf, default));
        await Assert.ThrowsAsync<NotFoundException>(() => buys.BuyRequestStep2CreditSydavoAsync(byCard, default));

        await using var after = _factory.Scope();
        var savedBuys = after.ServiceProvider.GetRequiredService<IBuyTransactionRequestService>();
        var bankTransactions = after.ServiceProvider.GetRequiredService<IBankTransactionService>();
        var bankTransaction = await bankTransactions.GetAsync(c => c.Id == bankTransactionId, default);
        var selfRequest = await savedBuys.GetAsync(c => c.Id == self.Id, default);

        Assert.Equal(sydavo.Id, bankTransaction.TransactionRequest.Id);
        Assert.Contains(bankTransaction.Parameters, c => c.Key == "DepositIdentity" && c.Value == "dd-7");
        // The direct-debit buy stays Pending after step 2, with its bank transaction linked to it.
        Assert.Equal(TransactionState.Pending, (await savedBuys.GetAsync(c => c.Id == sydavo.Id, default)).TransactionState);
        // The self-wallet buy records an outside-wallet payment method and keeps the given
        // address.
        Assert.Equal(CryptocurrencyPaymentMethod.OutsideWallet, selfRequest.CryptocurrencyPaymentMethod);
        Assert.Equal("bc1-own", selfRequest.WalletAddress);
        Assert.Contains((await bankTransactions.GetAsync(c => c.TransactionRequest.Id == self.Id, default)).Parameters,
            c => c.Key == "SourceIban" && c.Value == Iban);
    }

    [Fact]
    public async Task A_direct_debit_deposit_and_a_withdrawal_are_verified_and_a_withdrawal_past_the_inventory_fails()
    {
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var deposits = services.GetRequiredService<IDepositCurrencyTransactionRequestService>();
        var withdraws = services.GetRequiredService<IWithdrawCurrencyTransactionRequestService>();
        var bankTransactions = services.GetRequiredService<IBankTransactionService>();
        var userId = await services.UserIdAsync(SydavoFactory.ConfirmedUser);
        // Registers or fetches the account for this card; the withdrawals below pay out to it.
        var account = await services.BankAccountAsync(userId, "6104331234567891");
        var fiat = await services.FiatInventoryAsync(userId);

        // A direct-debit deposit of 50000 is created and then verified with a message. The bank
        // transaction id returned leads to the request.
        var depositTransactionId = await deposits.DepositDirectDebitAsync(new DepositDirectDebitCurrencyDto
        {
            SourceIban = Iban, TargetIban = "IR000000000000000000000001", DepositIdentity = "dd-8", Amount = 50000, UserId = userId
        }, default);
        var depositTransaction = await bankTransactions.GetAsync(c => c.Id == depositTransactionId, default);
        var deposit = await deposits.GetAsync(c => c.Id == depositTransaction.TransactionRequest.Id, default);
        await deposits.VerifyDirectDebitAsync(deposit, depositTransaction, "واریز شد", default);

        // Creates a withdrawal, loads its bank transaction and request, and verifies them with a
        // message. It returns the bank transaction id, so SavedState can find both records later.
        async Task<Guid> Withdraw(decimal amount)
        {
            var bankTransactionId = await withdraws.WithdrawAsync(new WithdrawCurrencyDto
            {
                UserBankAccountId = account.Id, Amount = amount, UserId = userId
            }, default);
            var bankTransaction = await bankTransactions.GetAsync(c => c.Id == bankTransactionId, default);
            var withdraw = await withdraws.GetAsync(c => c.Id == bankTransaction.TransactionRequest.Id, default);
            await withdraws.VerifyAsync(withdraw, bankTransaction, "پرداخت شد", default);
            return bankTransactionId;
        }

        var paid = await Withdraw(20000);
        // The balance is now fiat + 50000 - 20000 = fiat + 30000, so fiat + 30001 is one over. The
        // request is still created and verified, and both records end up Failed.
        var refused = await Withdraw(fiat + 30001);

        await using var after = _factory.Scope();
        var saved = after.ServiceProvider;
        // Reads the withdrawal request and its bank transaction in the fresh scope and pairs their
        // states for a single equality check.
        async Task<WithdrawCurrencyTransactionRequestState> SavedState(Guid bankTransactionId)
        {
            var bankTransaction = await saved.GetRequiredService<IBankTransactionService>().GetAsync(c => c.Id == bankTransactionId, default);
            var withdraw = await saved.GetRequiredService<IWithdrawCurrencyTransactionRequestService>()
                                      .GetAsync(c => c.Id == bankTransaction.TransactionRequest.Id, default);
            return new(withdraw.TransactionState, bankTransaction.TransactionState);
        }

        Assert.Equal(TransactionState.Successful, (await saved.GetRequiredService<IDepositCurrencyTransactionRequestService>()
                                                              .GetAsync(c => c.Id == deposit.Id, default)).TransactionState);
        Assert.Equal(new(TransactionState.Successful, TransactionState.Successful), await SavedState(paid));
        Assert.Equal(new(TransactionState.Failed, TransactionState.Failed), await SavedState(refused));
        // Only the deposit and the first withdrawal count: fiat + 50000 - 20000 = fiat + 30000.
        Assert.Equal(fiat + 30000, await saved.FiatInventoryAsync(userId));
    }

    /// <summary>
    /// A record, so Assert.Equal compares the two states by value.
    /// </summary>
    private record WithdrawCurrencyTransactionRequestState(TransactionState Request, TransactionState BankTransaction);

    /// <summary>
    /// Builds a three-byte form file with the given content type and file name, for testing the
    /// upload type checks.
    /// </summary>
    private static IFormFile File(string contentType, string name)
        => new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "file", name) { Headers = new HeaderDictionary(), ContentType = contentType };

    [Fact]
    public async Task An_account_signs_up_by_sms_and_passes_each_identity_check_that_a_bank_account_needs()
    {
        const string phone = "09120000003";
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var accounts = services.GetRequiredService<IAccountService>();
        // Removes any OTP entry left under this phone's key before the first request.
        await services.GetRequiredService<IRedisDatabase>().RemoveAsync("account:otp:phone:" + phone);

        var otp = await accounts.RequestOTPAsync(phone, default);
        // The remaining lifetime lies between 1 and the TTL the request reported.
        Assert.InRange(await accounts.GetTTLOTPAsync(phone, default), 1, otp.TTL);
        // Three wrong codes each throw ForbiddenException. The real code then throws
        // NotFoundException, so the OTP is burnt.
        for (var i = 0; i < 3; i++)
            await Assert.ThrowsAsync<ForbiddenException>(() => accounts.ConfirmPhoneNumberOTP(otp.TempToken, "wrong", default));
        await Assert.ThrowsAsync<NotFoundException>(() => accounts.ConfirmPhoneNumberOTP(otp.TempToken, _factory.LastCodeSentTo(phone), default));
        // The key is cleared again before a new OTP is requested, after the failed attempts above.
        await services.GetRequiredService<IRedisDatabase>().RemoveAsync("account:otp:phone:" + phone);
        otp = await accounts.RequestOTPAsync(phone, default);
        // Confirming the phone with the last sent code returns the new user.
        var user = await accounts.ConfirmPhoneNumberOTP(otp.TempToken, _factory.LastCodeSentTo(phone), default);

        Assert.True(user.PhoneNumberConfirmed);
        // Sign-up also creates a loyalty setting under the user's id and a fiat wallet with a zero
        // balance.
        Assert.NotNull(await services.GetRequiredService<IUserLoyaltySettingService>().GetAsync(c => c.Id == user.Id, default));
        Assert.Equal(0, await services.FiatInventoryAsync(user.Id));
        // Registering the same phone again throws ConflictException.
        await Assert.ThrowsAsync<ConflictException>(() => accounts.RegisterAsync(new RegisterDto { PhoneNumber = phone, Password = "Sydavo@1234" }, default));

        var client = _factory.Anonymous();
        // A token from GetTokenAsync is accepted by the HTTP API as a Bearer token.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await accounts.GetTokenAsync(user, default));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/v2/wallets/fiats")).StatusCode);

        var refusals = new List<string>();
        // Adding a bank account at each stage must throw ForbiddenException; its message is stored
        // so the stages can be told apart.
        async Task Refused() => refusals.Add((await Assert.ThrowsAsync<ForbiddenException>(() =>
            services.BankAccountAsync(user.Id, "6221061234567893"))).Message);

        await Refused();
        // A national code without a birth date is refused; the next call sends both.
        await Assert.ThrowsAsync<ForbiddenException>(() => accounts.VerifyInformationAsync(user.Id, new VerificationInformationDto { NationalCode = "0012345678" }, default));
        await accounts.VerifyInformationAsync(user.Id, new VerificationInformationDto { NationalCode = "0034567890", BirthDate = new DateTime(1995, 1, 30) }, default);
        await Refused();
        await accounts.VerifyRuleAsync(user.Id, default);
        await Refused();
        // Documents cannot be verified before any file is uploaded, and a text/plain file is
        // refused as a selfie image.
        await Assert.ThrowsAsync<BadRequestException>(() => accounts.VerifyDocumentsAsync(user.Id, default));
        await Assert.ThrowsAsync<BadRequestException>(() => accounts.UploadSelfieImageFileAsync(File("text/plain", "a.txt"), user.Id, default));
        await accounts.UploadSelfieImageFileAsync(File("image/jpeg", "selfie.jpg"), user.Id, default);
        await accounts.UploadSelfieVideoFileAsync(File("video/mp4", "selfie.mp4"), user.Id, default);
        await accounts.VerifyDocumentsAsync(user.Id, default);
        await Refused();
        await accounts.AdminVerifyFileAsync(user.Id, ConfirmationFileType.SelfieImage, default);
        // Five refusals are collected, one after each of phone, personal info, rules, documents
        // and the selfie image check. Since only four messages are distinct, two of the stages
        // give the same message.
        await Refused();
        await accounts.AdminVerifyFileAsync(user.Id, ConfirmationFileType.SelfieVideo, default);

        // After the admin verifies the selfie video too, the same card is accepted, and its IBAN
        // is filled in.
        var account = await services.BankAccountAsync(user.Id, "6221061234567893");
        Assert.Equal("IR690540000000401234567004", account.IBan!.Value);
        Assert.Equal(4, refusals.Distinct().Count());
        await using var after = _factory.Scope();
        // Assert.Equivalent compares each flag, so every identity check must read as done from a
        // fresh scope.
        Assert.Equivalent(new VerificationStateDto
        {
            ConfirmPhoneNumber = true, ConfirmPersonalInfo = true, ConfirmRules = true, HasSelfieImage = true,
            HasSelfieVideo = true, ConfirmDocuments = true, AdminConfirmDocuments = true
        }, await after.ServiceProvider.GetRequiredService<IAccountService>().GetVerificationStateAsync(user.Id, default));
    }

    [Fact]
    public async Task The_listings_of_dealings_and_transfers_come_newest_first()
    {
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var userId = await services.UserIdAsync(SydavoFactory.ConfirmedUser);
        var (cryptocurrency, price) = await services.CryptocurrencyAsync();
        var buys = services.GetRequiredService<IBuyTransactionRequestService>();
        var sells = services.GetRequiredService<ISellTransactionRequestService>();
        var deposits = services.GetRequiredService<IDepositCurrencyTransactionRequestService>();
        await services.BankAccountAsync(userId, "6104331234567891");

        // The buy comes before the sell, so the sell is the newer dealing and comes first below.
        var buy = await buys.BuyRequestStep1Async(new BuyRequestStep1Dto { CryptocurrencyId = cryptocurrency.Id, PriceHistoryId = price.Id, Amount = 1, UserId = userId }, default);
        var sell = await sells.SellRequestStep1Async(new SellRequestDto { CryptocurrencyId = cryptocurrency.Id, PriceHistoryId = price.Id, Amount = 1, UserId = userId }, default);
        // Creates a 1000 direct-debit deposit and returns the id of its transaction request, not
        // of the bank transaction, to match the ids the listings return.
        async Task<Guid> DirectDebit(string depositIdentity)
        {
            var bankTransactionId = await deposits.DepositDirectDebitAsync(new DepositDirectDebitCurrencyDto
            {
                SourceIban = Iban, TargetIban = "IR0", DepositIdentity = depositIdentity, Amount = 1000, UserId = userId
            }, default);
            return (await services.GetRequiredService<IBankTransactionService>().GetAsync(c => c.Id == bankTransactionId, default)).TransactionRequest.Id;
        }
        var olderDeposit = await DirectDebit("dd-9");
        var newerDeposit = await DirectDebit("dd-10");
        var olderCrypto = await DepositCryptocurrencyAsync(services, userId, cryptocurrency.Id, 1);
        var newerCrypto = await DepositCryptocurrencyAsync(services, userId, cryptocurrency.Id, 2);

        // Each listing is filtered to this user and sorted by creation time, newest first.
        var dealings = (await services.GetRequiredService<IDealingTransactionRequestService>()
                                      .GetSortedListDESCAsync(c => c.CreatedDateTime, c => c.TransactionRequest.UserId == userId)).Select(c => c.Id).ToList();
        var currencies = (await services.GetRequiredService<ICurrencyTransferTransactionRequestService>()
                                        .GetSortedListDESCAsync(c => c.CreatedDateTime, c => c.TransactionRequest.UserId == userId)).Select(c => c.Id).ToList();
        // With the extra argument 2, the whole list is compared below, so exactly the two newest
        // crypto transfers must come back.
        var cryptos = (await services.GetRequiredService<ICryptocurrencyTransferTransactionRequestService>()
                                     .GetSortedListDESCAsync(c => c.CreatedDateTime, c => c.TransactionRequest.UserId == userId, 2)).Select(c => c.Id).ToList();

        // Only the first two entries are compared, because earlier tests leave older dealings and
        // deposits for the same user.
        Assert.Equal([sell, buy], dealings.Take(2));
        Assert.Equal([newerDeposit, olderDeposit], currencies.Take(2));
        Assert.Equal([newerCrypto, olderCrypto], cryptos);
    }

    [Fact]
    public async Task A_card_deposit_paid_with_another_card_or_another_amount_is_a_contradiction_and_one_the_gateway_refuses_is_recorded()
    {
        await using var scope = _factory.Scope();
        var services = scope.ServiceProvider;
        var userId = await services.UserIdAsync(SydavoFactory.ConfirmedUser);
        await services.BankAccountAsync(userId, "6104331234567891");
        var fiat = await services.FiatInventoryAsync(userId);
        var deposits = services.GetRequiredService<IDepositCurrencyTransactionRequestService>();

        // The card deposit of 70000 returns a payment URL and a token; the token later finds the
        // bank transaction.
        var payment = await deposits.DepositCreditCardAsync(new DepositCreditCardCurrencyDto
        {
            CardNumber = "6104331234567891", Amount = 70000, UserId = userId
        }, default);
        // The payment is made with a card other than the registered one, which triggers the card
        // contradiction.
        var callback = await _factory.PayAsync(payment.Url, "6037991234567890");
        await using var after = _factory.Scope();
        var bankTransactions = after.ServiceProvider.GetRequiredService<IBankTransactionService>();
        var bankTransaction = await bankTransactions.GetAsync(c => c.Parameters.Any(d => d.Key == "Token" && d.Value == payment.Token), default);

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        // The mismatched card puts the bank transaction in Contradiction with a Card-Contradiction
        // parameter, and the fiat balance stays unchanged.
        Assert.Equal(TransactionState.Contradiction, bankTransaction.TransactionState);
        Assert.Contains(bankTransaction.Parameters, c => c.Key == "Card-Contradiction");
        Assert.Equal(fiat, await after.ServiceProvider.FiatInventoryAsync(userId));
        // Checking against a response with a different amount yields only the Amount-Contradiction
        // key; the card is not checked again here.
        Assert.Equal(["Amount-Contradiction"], bankTransactions.CheckContradiction(bankTransaction,
            new GetTransactionRequestDetailsResponseDto { Amount = 690000 }).Keys);

        // An amount of 10 is refused with BadRequestException. The bank transaction is still
        // saved, with the refusal message stored as its Errors parameter.
        var refused = await Assert.ThrowsAsync<BadRequestException>(() => deposits.DepositCreditCardAsync(new DepositCreditCardCurrencyDto
        {
            CardNumber = "6104331234567891", Amount = 10, UserId = userId
        }, default));
        await using var afterRefusal = _factory.Scope();
        Assert.Contains((await afterRefusal.ServiceProvider.GetRequiredService<IBankTransactionService>()
                .GetAsync(c => c.UserId == userId && c.Amount.Value == 10, default)).Parameters, c => c.Key == "Errors" && c.Value == refused.Message);
    }
}
