/*
 * End-to-end checks of the buy flow over HTTP against the SydavoFactory shared by the collection.
 * Each test signs a user in, funds it where needed, creates a cryptocurrency with a price, opens a
 * request through step one, and then drives one of the step-two routes. Card routes return a
 * gateway URL that the factory pays or cancels, after which the callback settles the request;
 * internal-wallet routes settle at once and answer with a redirect. Results are read back through
 * the request and wallet endpoints, and once through a bank transaction service in a scope.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Tests.Commons;
using Microsoft.Extensions.DependencyInjection;

namespace Sydavo.Tests.Api;

[Collection(SydavoCollection.Name)]
public class BuyTransactionRequestControllerTests
{
    private const string Buy = "/api/v2/requests/buy";
    private readonly SydavoFactory _factory;

    public BuyTransactionRequestControllerTests(SydavoFactory factory) => _factory = factory;

    /// <summary>
    /// Step one always asks for an amount of 1 at the given price and returns the new request's id.
    /// </summary>
    private static async Task<Guid> Step1Async(HttpClient client, int cryptocurrencyId, Guid priceId)
        => (await client.PostAsJsonAsync(Buy + "/step1", new { cryptocurrencyId, priceHistoryId = priceId, amount = 1 }).JsonAsync()).Id();

    private static async Task<JsonElement> RequestAsync(HttpClient client, Guid id) => await client.GetAsync($"{Buy}?id={id}").JsonAsync();

    [Fact]
    public async Task A_card_buy_to_the_sydavo_wallet_is_paid_on_the_gateway_and_settled_by_the_callback()
    {
        var client = await _factory.SignInAsync();
        await client.FundAsync(_factory, 1000);
        var (cryptocurrencyId, priceId) = await client.CreateCryptocurrencyAsync();
        var id = await Step1Async(client, cryptocurrencyId, priceId);

        var payment = await client.PutAsJsonAsync($"{Buy}/step2/{id}/creditcard/digiexwallet", new { cardNumber = HttpExtensions.Card }).JsonAsync();
        // PayAsync submits the card on the gateway page and returns the callback response, whose
        // Location must end in the request id.
        var callback = await _factory.PayAsync(payment.GetProperty("url").GetString()!, HttpExtensions.Card);
        var request = await RequestAsync(client, id);

        Assert.EndsWith(id.ToString(), callback.Headers.Location!.ToString());
        Assert.Equal(3, request.GetProperty("transactionState").GetInt32());
        Assert.Equal(60150, request.GetProperty("paidPrice").GetDecimal());
        Assert.Contains((await client.GetAsync("/api/v2/wallet/cryptocurrencies").JsonAsync()).EnumerateArray(),
            c => c.GetProperty("cryptocurrencyId").GetInt32() == cryptocurrencyId && c.GetProperty("inventory").GetDecimal() == 1);
        // A second step two on the settled request is refused with NotFound, because step two only
        // finds requests still in Pending state.
        Assert.Contains("تراکنشی ثبت نشده", await client.PutAsJsonAsync($"{Buy}/step2/{id}/creditcard/digiexwallet",
            new { cardNumber = HttpExtensions.Card }).FailsAsync(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task A_card_buy_to_the_users_own_wallet_waits_for_its_txid_and_a_cancelled_payment_fails()
    {
        var client = await _factory.SignInAsync();
        await client.FundAsync(_factory, 1000);
        var (cryptocurrencyId, priceId) = await client.CreateCryptocurrencyAsync();
        var id = await Step1Async(client, cryptocurrencyId, priceId);

        var payment = await client.PutAsJsonAsync($"{Buy}/step2/{id}/creditcard/selfcryptowallet",
            new { cardNumber = HttpExtensions.Card, cryptocurrencyPaymentMethodOptions = new { address = "T-own" } }).JsonAsync();
        await _factory.PayAsync(payment.GetProperty("url").GetString()!, HttpExtensions.Card);
        // For a buy to the user's own address, the crypto state is expected to be 2 after payment
        // and to become 3 only once a txid is posted.
        Assert.Equal(2, (await RequestAsync(client, id)).GetProperty("cryptocurrencyTransactionState").GetInt32());
        // The stored bank transaction's amount must equal the paid price reported for the request.
        await using (var scope = _factory.Scope())
            Assert.Equal((await RequestAsync(client, id)).GetProperty("paidPrice").GetDecimal(), (await scope.ServiceProvider.GetRequiredService<IBankTransactionService>()
                .GetAsync(c => c.TransactionRequest.Id == id, default)).Amount.Value);
        await client.PutAsJsonAsync($"{Buy}/verify/{id}/selfcryptowallet/{Guid.Empty}", new { txid = "tron-tx-1" }).JsonAsync();

        var request = await RequestAsync(client, id);
        Assert.Equal("tron-tx-1", request.GetProperty("txid").GetString());
        Assert.Equal(3, request.GetProperty("cryptocurrencyTransactionState").GetInt32());

        var cancelled = await Step1Async(client, cryptocurrencyId, priceId);
        payment = await client.PutAsJsonAsync($"{Buy}/step2/{cancelled}/creditcard/digiexwallet", new { cardNumber = HttpExtensions.Card }).JsonAsync();
        // With pay: false the payment is cancelled on the gateway page, and the request is then
        // expected in transaction state 4; verifying it as a self-wallet buy gives Conflict.
        await _factory.PayAsync(payment.GetProperty("url").GetString()!, HttpExtensions.Card, pay: false);
        Assert.Equal(4, (await RequestAsync(client, cancelled)).GetProperty("transactionState").GetInt32());
        Assert.Contains("کیف پول خودم", await client.PutAsJsonAsync($"{Buy}/verify/{cancelled}/selfcryptowallet/{Guid.Empty}",
            new { txid = "x" }).FailsAsync(HttpStatusCode.Conflict));
        // A callback with a token that was never issued is rejected with BadRequest, even without
        // signing in.
        Assert.Contains("توکن", await _factory.Anonymous().GetAsync("/api/v2/payments/callback?token=unknown&payment_status=OK").FailsAsync(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Buys_from_the_fiat_wallet_settle_at_once_and_are_refused_when_it_is_short()
    {
        var client = await _factory.SignInAsync();
        // The unconfirmed user is never funded, so its internal-wallet buy below is refused with
        // BadRequest.
        var unfunded = await _factory.SignInAsync(SydavoFactory.UnconfirmedUser);
        var (cryptocurrencyId, priceId) = await client.CreateCryptocurrencyAsync(buy: 40000);
        var refused = await Step1Async(unfunded, cryptocurrencyId, priceId);
        Assert.Contains("کافی نیست", await unfunded.PutAsync($"{Buy}/step2/{refused}/internalwallet/digiexwallet", null).FailsAsync(HttpStatusCode.BadRequest));

        // 80200 covers exactly two buys at 40100 each, as the balance assertion below checks.
        await client.FundAsync(_factory, 80200);
        var fiat = await client.FiatAsync();
        var toSydavo = await Step1Async(client, cryptocurrencyId, priceId);
        var toSelf = await Step1Async(client, cryptocurrencyId, priceId);
        // Another user asking for step two of this request gets NotFound, because the lookup also
        // matches the owner.
        Assert.Contains("تراکنشی ثبت نشده", await unfunded.PutAsJsonAsync($"{Buy}/step2/{toSelf}/internalwallet/selfcryptowallet",
            new { cryptocurrencyPaymentMethodOptions = new { address = "T-other" } }).FailsAsync(HttpStatusCode.NotFound));
        var sydavo = await client.PutAsync($"{Buy}/step2/{toSydavo}/internalwallet/digiexwallet", null);
        var self = await client.PutAsJsonAsync($"{Buy}/step2/{toSelf}/internalwallet/selfcryptowallet", new { cryptocurrencyPaymentMethodOptions = new { address = "T-own" } });

        // The internal step two is seen as a Redirect status, and the self buy's Location header
        // must carry its request id.
        Assert.Equal(HttpStatusCode.Redirect, sydavo.StatusCode);
        Assert.EndsWith(toSelf.ToString(), self.Headers.Location!.ToString());
        Assert.Equal(fiat - 2 * 40100, await client.FiatAsync());
        Assert.Equal(2, (await RequestAsync(client, toSelf)).GetProperty("cryptocurrencyTransactionState").GetInt32());
        Assert.Contains("قیمت", await client.PostAsJsonAsync(Buy + "/step1", new { cryptocurrencyId, priceHistoryId = Guid.NewGuid(), amount = 1 })
                                            .FailsAsync(HttpStatusCode.BadRequest));
        // The listing at /2/1 must hold exactly these two requests, the later one first, and /2/2
        // must not repeat toSydavo.
        var page = (await client.GetAsync($"{Buy}/2/1").JsonAsync()).EnumerateArray().Select(c => c.Id()).ToList();
        Assert.Equal([toSelf, toSydavo], page);
        Assert.DoesNotContain(toSydavo, (await client.GetAsync($"{Buy}/2/2").JsonAsync()).EnumerateArray().Select(c => c.Id()));
    }
}
