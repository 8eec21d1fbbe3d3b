/*
 * Covers cryptocurrency setup, wallet addresses and bank accounts through the API. Creating a coin
 * gives every user a wallet for it and keeps exactly one published price, and fees are looked up
 * by network. Wallet addresses posted in separate calls are merged into one wallet, can be
 * filtered by network, and are removed one at a time. Bank accounts are added from a card number
 * alone, with the bank name and IBAN filled in, and are refused for duplicates, mismatched
 * identities, unknown banks and unverified users.
 */
using System.Net;
using System.Net.Http.Json;
using Sydavo.Tests.Commons;

namespace Sydavo.Tests.Api;

[Collection(SydavoCollection.Name)]
public class WalletControllerTests
{
    private const string Cryptocurrencies = "/api/v2/cryptocurrencies";
    private const string Wallets = "/api/v2/wallet/cryptocurrencies";
    private const string BankAccounts = "/api/v2/users/bank-accounts";
    private readonly SydavoFactory _factory;

    public WalletControllerTests(SydavoFactory factory) => _factory = factory;

    [Fact]
    public async Task A_new_cryptocurrency_gives_every_user_a_wallet_and_keeps_one_published_price()
    {
        var client = await _factory.SignInAsync();
        var other = await _factory.SignInAsync(SydavoFactory.UnconfirmedUser);

        var (id, firstPrice) = await client.CreateCryptocurrencyAsync();
        // Posting a second price is what leaves two price entries, with the first one unpublished.
        await client.PostAsJsonAsync($"{Cryptocurrencies}/{id}/price", new { buy = 61000, sell = 60000 }).JsonAsync();
        var cryptocurrency = await client.GetAsync($"{Cryptocurrencies}/{id}").JsonAsync();
        var fees = await client.GetAsync($"{Cryptocurrencies}/fees/{id}/TRC20/standard").JsonAsync();

        // In the coin listing the first price entry of the new coin holds the buy price just
        // posted, 61000.
        Assert.Equal(61000, (await client.GetAsync(Cryptocurrencies).JsonAsync()).EnumerateArray()
                                 .Single(c => c.GetProperty("id").GetInt32() == id).GetProperty("prices")[0].GetProperty("buy").GetDecimal());
        // Sorted by creation time, the first price is unpublished and the newer one published, so
        // only one stays published.
        Assert.Equal([false, true], cryptocurrency.GetProperty("prices").EnumerateArray()
                                                  .OrderBy(c => c.GetProperty("createdDateTime").GetDateTime())
                                                  .Select(c => c.GetProperty("published").GetBoolean()));
        // The first price is kept in the history rather than replaced.
        Assert.Contains(cryptocurrency.GetProperty("prices").EnumerateArray(), c => c.Id() == firstPrice);
        // The fee for the TRC20 standard route of this coin is 2.
        Assert.Equal(2, fees.GetProperty("withdrawFee").GetDecimal());
        Assert.Contains((await other.GetAsync(Wallets).JsonAsync()).EnumerateArray(), c => c.GetProperty("cryptocurrencyId").GetInt32() == id);
        // No BEP20 fee exists for this coin, so the lookup gets NotFound instead of a zero fee.
        await client.GetAsync($"{Cryptocurrencies}/fees/{id}/BEP20/standard").FailsAsync(HttpStatusCode.NotFound);
        // Setting a price on a coin id that does not exist answers NotFound.
        await client.PostAsJsonAsync($"{Cryptocurrencies}/999999/price", new { buy = 1, sell = 1 }).FailsAsync(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Wallet_addresses_merge_list_by_network_and_are_removed()
    {
        var client = await _factory.SignInAsync();
        var other = await _factory.SignInAsync(SydavoFactory.UnconfirmedUser);
        var (id, _) = await client.CreateCryptocurrencyAsync();

        // The first post adds two addresses, on standards 2 and 1. The second post adds T-2, which
        // is merged into the same wallet, giving three addresses rather than a replacement.
        await client.PostAsJsonAsync(Wallets, new { cryptocurrencyId = id, wallets = new[] { new { address = "T-1", standard = 2 }, new { address = "0x-1", standard = 1 } } }).JsonAsync();
        await client.PostAsJsonAsync(Wallets, new { cryptocurrencyId = id, wallets = new[] { new { address = "T-2", standard = 2 } } }).JsonAsync();
        var wallet = (await client.GetAsync(Wallets).JsonAsync()).EnumerateArray().Single(c => c.GetProperty("cryptocurrencyId").GetInt32() == id);
        var walletId = wallet.Id();

        Assert.Equal(3, wallet.GetProperty("userWallets").GetArrayLength());
        // Reading the wallet by id shows the first address with a deposit fee of 1.
        Assert.Equal(1m, (await client.GetAsync($"{Wallets}/{walletId}").JsonAsync()).GetProperty("userWallets")[0].GetProperty("depositFee").GetDecimal());
        // Removal is by wallet id plus address, so only T-2 goes.
        await client.DeleteAsync($"{Wallets}?id={walletId}&address=T-2").JsonAsync();
        // The TRC20 filter returns only T-1: T-2 has been removed, and 0x-1 is on standard 1.
        Assert.Equal(["T-1"], (await client.GetAsync($"{Wallets}/{id}/crypto/TRC20/network").JsonAsync()).EnumerateArray().Select(c => c.GetProperty("address").GetString()));
        // Deleting an address that is already gone answers NotFound.
        await client.DeleteAsync($"{Wallets}?id={walletId}&address=T-2").FailsAsync(HttpStatusCode.NotFound);
        // Another user asking for this wallet id gets NotFound rather than Forbidden, so the
        // wallet's existence is not revealed.
        await other.GetAsync($"{Wallets}/{walletId}").FailsAsync(HttpStatusCode.NotFound);
        // An unknown coin id is refused with NotFound even with an empty address list.
        await client.PostAsJsonAsync(Wallets, new { cryptocurrencyId = 999999, wallets = Array.Empty<object>() }).FailsAsync(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_bank_account_is_added_by_its_cards_bank_and_iban_and_refused_when_the_identity_or_card_does_not_hold()
    {
        var client = await _factory.SignInAsync();
        const string card = "6104331234567891";
        // Removes this card if an earlier test or run left it, so the add below does not hit the
        // duplicate check.
        foreach (var existing in (await client.GetAsync(BankAccounts).JsonAsync()).EnumerateArray().Where(c => c.GetProperty("cardNumber").GetString() == card))
            await client.DeleteAsync($"{BankAccounts}?id={existing.Id()}").JsonAsync();

        // The OpenToStandIn counter must not rise while the account is added.
        var open = _factory.OpenToStandIn();
        await client.PostAsJsonAsync(BankAccounts, new { cardNumber = card }).JsonAsync();
        // Only the card number is posted; the bank name and IBAN asserted below are filled in by
        // the service.
        Assert.InRange(_factory.OpenToStandIn(), 0, open);
        var account = (await client.GetAsync(BankAccounts).JsonAsync()).EnumerateArray().Single(c => c.GetProperty("cardNumber").GetString() == card);

        Assert.Equal("بانک ملت", account.GetProperty("bankName").GetString());
        Assert.Equal("IR450120000000201234567002", (await client.GetAsync($"{BankAccounts}/{account.Id()}").JsonAsync()).GetProperty("iban").GetString());
        // Adding the same card again answers Conflict.
        Assert.Contains("قبلا ثبت شده", await client.PostAsJsonAsync(BankAccounts, new { cardNumber = card }).FailsAsync(HttpStatusCode.Conflict));
        // A card that does not match the user's identity is refused with Forbidden.
        Assert.Contains("همخوانی ندارد", await client.PostAsJsonAsync(BankAccounts, new { cardNumber = "6219861234567892" }).FailsAsync(HttpStatusCode.Forbidden));
        // A card number with no recognised bank gets NotFound.
        Assert.Contains("بانک", await client.PostAsJsonAsync(BankAccounts, new { cardNumber = "1111111234567890" }).FailsAsync(HttpStatusCode.NotFound));
        // The unconfirmed user is refused with Forbidden before any card check.
        Assert.Contains("احراز نشده", await (await _factory.SignInAsync(SydavoFactory.UnconfirmedUser))
                                            .PostAsJsonAsync(BankAccounts, new { cardNumber = "6219861234567892" }).FailsAsync(HttpStatusCode.Forbidden));

        await client.DeleteAsync($"{BankAccounts}?id={account.Id()}").JsonAsync();
        // A second delete of the same account answers NotFound, and the card then disappears from
        // the listing.
        await client.DeleteAsync($"{BankAccounts}?id={account.Id()}").FailsAsync(HttpStatusCode.NotFound);
        Assert.DoesNotContain(card, await client.GetStringAsync(BankAccounts));
    }
}
