/*
 * Drives cryptocurrency and toman deposits and withdrawals through the API as the confirmed user,
 * with an admin client verifying requests. A crypto deposit adds to the wallet inventory only
 * after an admin verifies it. Withdrawals take two steps: a POST returns a tempToken, and a PATCH
 * carries the SMS code, which the factory reports via LastCodeSentTo. The tests also check listing
 * order, single-use verification, burning a code after three wrong tries, and refusal when SMS
 * delivery is redirected.
 */
using System.Net;
using System.Net.Http.Json;
using Sydavo.Tests.Commons;

namespace Sydavo.Tests.Api;

/// <summary>
/// Shares the factory and its data with the other classes in the collection, so balances are read
/// before and after an action rather than assumed.
/// </summary>
[Collection(SydavoCollection.Name)]
public class TransferControllerTests
{
    private const string CryptoDeposit = "/api/v2/requests/cryptocurrencies/deposit";
    private const string CryptoWithdraw = "/api/v2/requests/cryptocurrencies/withdraw";
    private const string Deposit = "/api/v2/requests/currencies/deposit";
    private const string Withdraw = "/api/v2/requests/currencies/withdraw";
    private readonly SydavoFactory _factory;

    public TransferControllerTests(SydavoFactory factory) => _factory = factory;

    /// <summary>
    /// Opens its own DI scope for each call, reads the confirmed user's id, and disposes the scope
    /// on return. The admin verify endpoints take this id as the userId query parameter.
    /// </summary>
    private async Task<Guid> UserIdAsync()
    {
        await using var scope = _factory.Scope();
        return await scope.ServiceProvider.UserIdAsync(SydavoFactory.ConfirmedUser);
    }

    /// <summary>
    /// Reads the caller's crypto wallets and returns the inventory of the one for the given coin.
    /// Single throws if no wallet or more than one matches.
    /// </summary>
    private async Task<decimal> InventoryAsync(HttpClient client, int cryptocurrencyId)
        => (await client.GetAsync("/api/v2/wallet/cryptocurrencies").JsonAsync()).EnumerateArray()
            .Single(c => c.GetProperty("cryptocurrencyId").GetInt32() == cryptocurrencyId).GetProperty("inventory").GetDecimal();

    [Fact]
    public async Task A_cryptocurrency_deposit_is_listed_and_verified_once_by_an_admin()
    {
        var client = await _factory.SignInAsync();
        var admin = await _factory.SignInAsync(SydavoFactory.AdminUser);
        // Each test creates its own cryptocurrency, so its wallet starts empty and exact
        // inventories such as 5 and 2 can be asserted.
        var (cryptocurrencyId, _) = await client.CreateCryptocurrencyAsync();

        var first = (await client.PostAsJsonAsync(CryptoDeposit, new { cryptocurrencyId, amount = 5, txid = "tron-in-1", networkStandard = 2 }).JsonAsync()).Id();
        var second = (await client.PostAsJsonAsync(CryptoDeposit, new { cryptocurrencyId, amount = 7, txid = "tron-in-2", networkStandard = 2 }).JsonAsync()).Id();
        // The user client may not verify its own deposit, so only the admin call that follows
        // moves the deposit on.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PatchAsync($"{CryptoDeposit}/verify/{first}?userId={await UserIdAsync()}", null)).StatusCode);
        await admin.PatchAsync($"{CryptoDeposit}/verify/{first}?userId={await UserIdAsync()}", null).JsonAsync();

        // The later deposit comes first in the listing, so the listing is newest first.
        Assert.Equal([second, first], (await client.GetAsync(CryptoDeposit + "/20/1").JsonAsync()).EnumerateArray().Take(2).Select(c => c.Id()));
        Assert.Equal(cryptocurrencyId, (await client.GetAsync($"{CryptoDeposit}?id={first}").JsonAsync()).GetProperty("cryptocurrencyId").GetInt32());
        // Only the verified deposit of 5 counts; the second deposit of 7 is still unverified and
        // adds nothing.
        Assert.Equal(5, await InventoryAsync(client, cryptocurrencyId));
        // Verifying the same deposit again answers NotFound, so a deposit is verified at most
        // once.
        await admin.PatchAsync($"{CryptoDeposit}/verify/{first}?userId={await UserIdAsync()}", null).FailsAsync(HttpStatusCode.NotFound);
        // An empty txid is refused with BadRequest, and the message names the TXID.
        Assert.Contains("TXID", await client.PostAsJsonAsync(CryptoDeposit, new { cryptocurrencyId, amount = 5, txid = "", networkStandard = 2 }).FailsAsync(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task A_cryptocurrency_withdrawal_is_confirmed_by_the_sms_code_and_verified_with_its_txid_by_an_admin()
    {
        var client = await _factory.SignInAsync();
        var admin = await _factory.SignInAsync(SydavoFactory.AdminUser);
        var (cryptocurrencyId, _) = await client.CreateCryptocurrencyAsync();
        // Registers the address T-own on standard 2, which is the address and network the
        // withdrawals below send to.
        await client.PostAsJsonAsync("/api/v2/wallet/cryptocurrencies", new { cryptocurrencyId, wallets = new[] { new { address = "T-own", standard = 2 } } }).JsonAsync();
        var deposit = (await client.PostAsJsonAsync(CryptoDeposit, new { cryptocurrencyId, amount = 5, txid = "tron-in-3", networkStandard = 2 }).JsonAsync()).Id();
        await admin.PatchAsync($"{CryptoDeposit}/verify/{deposit}?userId={await UserIdAsync()}", null).JsonAsync();

        // Six is more than the five verified coins, so the request is refused for lack of
        // inventory before any SMS step.
        Assert.Contains("کافی نیست", await client.PostAsJsonAsync(CryptoWithdraw, new { cryptocurrencyId, amount = 6, wallet = new { address = "T-own", networkStandard = 2 } })
                                                 .FailsAsync(HttpStatusCode.BadRequest));
        // Each call opens a new withdrawal of 3 and returns its tempToken. The factory's last sent
        // code then belongs to that request.
        async Task<string?> RequestCodeAsync() => (await client.PostAsJsonAsync(CryptoWithdraw, new { cryptocurrencyId, amount = 3, wallet = new { address = "T-own", networkStandard = 2 } })
                                                      .JsonAsync()).GetProperty("tempToken").GetString();
        var tempToken = await RequestCodeAsync();
        // Three wrong codes are each answered Forbidden. After them even the real code gets
        // NotFound, so the token is spent after three failures.
        for (var i = 0; i < 3; i++)
            await client.PatchAsync($"{CryptoWithdraw}/wrong?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.Forbidden);
        await client.PatchAsync($"{CryptoWithdraw}/{_factory.LastCodeSentTo(SydavoFactory.ConfirmedUser)}?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.NotFound);
        // A new request issues a new token and a new code, which replace the spent ones.
        tempToken = await RequestCodeAsync();
        var code = _factory.LastCodeSentTo(SydavoFactory.ConfirmedUser);
        // The wrong code is chosen so it can never equal the real one: "11111" if the real code is
        // "00000", otherwise "00000".
        Assert.Contains("اشتباه", await client.PatchAsync($"{CryptoWithdraw}/{(code == "00000" ? "11111" : "00000")}?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.Forbidden));
        var id = (await client.PatchAsync($"{CryptoWithdraw}/{code}?tempToken={tempToken}", null).JsonAsync()).Id();
        // Sending the same token and code again after success gives NotFound, so a confirmation
        // works only once.
        await client.PatchAsync($"{CryptoWithdraw}/{code}?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.NotFound);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PatchAsync($"{CryptoWithdraw}/verify/{id}/tron-out-1?userId={await UserIdAsync()}", null)).StatusCode);
        // The admin verification carries the outgoing txid in the path; the withdrawal read back
        // below must show it.
        await admin.PatchAsync($"{CryptoWithdraw}/verify/{id}/tron-out-1?userId={await UserIdAsync()}", null).JsonAsync();

        var withdrawal = await client.GetAsync($"{CryptoWithdraw}?id={id}").JsonAsync();
        Assert.Equal("tron-out-1", withdrawal.GetProperty("txid").GetString());
        Assert.Equal("T-own", withdrawal.GetProperty("address").GetString());
        // The inventory is 5 deposited minus 3 withdrawn, which leaves 2.
        Assert.Equal(2, await InventoryAsync(client, cryptocurrencyId));
        Assert.Contains(id.ToString(), await client.GetStringAsync(CryptoWithdraw + "/20/1"));
    }

    [Fact]
    public async Task Toman_deposits_by_card_and_direct_debit_are_listed_and_a_card_not_registered_is_refused()
    {
        var client = await _factory.SignInAsync();
        var fiat = await client.FiatAsync();

        // The counter returned by OpenToStandIn is read before funding; afterwards it may have
        // risen by at most one.
        var open = _factory.OpenToStandIn();
        await client.FundAsync(_factory, 120000);
        Assert.InRange(_factory.OpenToStandIn(), 0, open + 1);
        await client.PostAsJsonAsync(Deposit + "/directdebit", new
        {
            sourceIban = "IR170170000000101234567001", targetIban = "IR000000000000000000000001", depositIdentity = "dd-1", amount = 30000
        }).JsonAsync();
        var listed = (await client.GetAsync(Deposit + "/20/1").JsonAsync()).EnumerateArray().ToList();

        // Funding with 120000 raises the fiat balance by exactly that amount. The direct debit is
        // not yet counted.
        Assert.Equal(fiat + 120000, await client.FiatAsync());
        // Newest first: the direct debit of 30000 was posted after the 120000 funding, so it leads
        // the list.
        Assert.Equal([30000m, 120000m], listed.Take(2).Select(c => c.GetProperty("amount").GetDecimal()));
        // The funded card deposit, read by id, and the direct debit carry different
        // transactionState codes, 3 and 0.
        Assert.Equal(3, (await client.GetAsync($"{Deposit}?id={listed[1].Id()}").JsonAsync()).GetProperty("transactionState").GetInt32());
        Assert.Equal(0, listed[0].GetProperty("transactionState").GetInt32());
        // The card was never added as a bank account for this user, so the card deposit is refused
        // with NotFound.
        Assert.Contains("ثبت نشده", await client.PostAsJsonAsync(Deposit + "/creditcard", new { cardNumber = "6219861234567892", amount = 1000 })
                                                .FailsAsync(HttpStatusCode.NotFound));
        await client.GetAsync($"{Deposit}?id={Guid.NewGuid()}").FailsAsync(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_toman_withdrawal_is_confirmed_by_the_sms_code_and_refused_past_the_inventory_three_wrong_codes_or_a_failed_sms()
    {
        var client = await _factory.SignInAsync();
        await client.FundAsync(_factory, 10000);
        // Takes the first of the user's bank accounts as the payout target; FundAsync is called
        // before this lookup.
        var account = (await client.GetAsync("/api/v2/users/bank-accounts").JsonAsync())[0].Id();

        // Asks for one more than the current fiat balance, so the refusal fires at the smallest
        // excess.
        Assert.Contains("کافی نیست", await client.PostAsJsonAsync(Withdraw, new { userBankAccountId = account, amount = await client.FiatAsync() + 1 })
                                                 .FailsAsync(HttpStatusCode.BadRequest));
        // Each call starts a new withdrawal of 5000 and returns the tempToken its SMS code belongs
        // to.
        async Task<string?> RequestCodeAsync() => (await client.PostAsJsonAsync(Withdraw, new { userBankAccountId = account, amount = 5000 }).JsonAsync()).GetProperty("tempToken").GetString();
        var tempToken = await RequestCodeAsync();
        for (var i = 0; i < 3; i++)
            await client.PatchAsync($"{Withdraw}/wrong?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.Forbidden);
        await client.PatchAsync($"{Withdraw}/{_factory.LastCodeSentTo(SydavoFactory.ConfirmedUser)}?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.NotFound);
        tempToken = await RequestCodeAsync();
        // With a fresh token, the last code sent confirms the withdrawal; the listing below shows
        // it.
        await client.PatchAsync($"{Withdraw}/{_factory.LastCodeSentTo(SydavoFactory.ConfirmedUser)}?tempToken={tempToken}", null).JsonAsync();

        var listed = (await client.GetAsync(Withdraw + "/20/1").JsonAsync())[0];
        Assert.Equal(5000, listed.GetProperty("amount").GetDecimal());
        Assert.Equal(listed.Id(), (await client.GetAsync($"{Withdraw}?id={listed.Id()}").JsonAsync()).Id());
        // A confirmed toman withdrawal is still listed with transactionState 0.
        Assert.Equal(0, listed.GetProperty("transactionState").GetInt32());
        // The token used for the confirmed withdrawal is refused with NotFound when sent again
        // with any code.
        Assert.Contains("منقضی", await client.PatchAsync($"{Withdraw}/12345?tempToken={tempToken}", null).FailsAsync(HttpStatusCode.NotFound));

        // The outbox variable points at the system temp directory only inside this try. The
        // withdrawal request is then expected to fail with BadRequest.
        Environment.SetEnvironmentVariable("KAVENEGAR_OUTBOX", Path.GetTempPath());
        try
        {
            Assert.Contains("پیامک", await client.PostAsJsonAsync(Withdraw, new { userBankAccountId = account, amount = 5000 }).FailsAsync(HttpStatusCode.BadRequest));
        }
        finally
        {
            // Restored in finally so that later tests can still read sent codes from the factory's
            // outbox, even if the assertion throws.
            Environment.SetEnvironmentVariable("KAVENEGAR_OUTBOX", _factory.Outbox);
        }
    }
}
