/*
 * Turns API responses into JSON values and assertions, and chains API calls into whole test flows.
 * JsonAsync and FailsAsync await a pending request and check its status. Id reads an identifier
 * from either of two JSON shapes. CreateCryptocurrencyAsync, FiatAsync and FundAsync run on a
 * signed-in client. FundAsync ends in SydavoFactory.PayAsync so that the payment callback runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sydavo.Tests.Commons;

public static class HttpExtensions
{
    /// <summary>
    /// FundAsync uses this card number both to add the bank account and to make the card deposit.
    /// </summary>
    public const string Card = "6037991234567890";

    public static async Task<JsonElement> JsonAsync(this Task<HttpResponseMessage> request)
    {
        var response = await request;
        // The body is read before the assertion so that a failure message shows the status code
        // together with the server's answer.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {body}");
        // An empty body yields a default JsonElement whose ValueKind is Undefined, so callers must
        // not read properties from it.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// The message the API answered with, once the status is the one expected.
    /// </summary>
    public static async Task<string> FailsAsync(this Task<HttpResponseMessage> request, HttpStatusCode status)
    {
        var response = await request;
        Assert.Equal(status, response.StatusCode);
        // The error body must be a JSON object with a string message property, or GetProperty
        // throws.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString()!;
    }

    /// <summary>
    /// Accepts either a bare GUID string or an object with an id property, so one call handles both
    /// shapes.
    /// </summary>
    public static Guid Id(this JsonElement element) => element.ValueKind == JsonValueKind.String
        ? element.GetGuid()
        : element.GetProperty("id").GetGuid();

    /// <summary>
    /// A new cryptocurrency through the API, with its published price.
    /// </summary>
    public static async Task<(int Id, Guid PriceId)> CreateCryptocurrencyAsync(this HttpClient client, decimal buy = 60000, decimal sell = 59000)
    {
        var name = "Coin " + Guid.NewGuid().ToString("N")[..6];
        // The create response is only status-checked. The id is then found by listing every
        // cryptocurrency and matching the random name, which must appear exactly once.
        await client.PostAsJsonAsync("/api/v2/cryptocurrencies", new
        {
            name, symbol = "CN", internalFee = 0.5,
            wallets = new[] { new { address = "T-sydavo", standard = 2, depositFee = 1, withdrawFee = 2, transferInterval = 5 } }
        }).JsonAsync();
        var id = (await client.GetAsync("/api/v2/cryptocurrencies").JsonAsync()).EnumerateArray()
                                                                          .Single(c => c.GetProperty("name").GetString() == name).GetProperty("id").GetInt32();
        await client.PostAsJsonAsync($"/api/v2/cryptocurrencies/{id}/price", new { buy, sell }).JsonAsync();
        // The published price's id is read through Id, from the prices array of that single
        // cryptocurrency.
        var price = (await client.GetAsync($"/api/v2/cryptocurrencies/{id}").JsonAsync()).GetProperty("prices").EnumerateArray()
                                                                                          .Single(c => c.GetProperty("published").GetBoolean()).Id();
        return (id, price);
    }

    public static async Task<decimal> FiatAsync(this HttpClient client)
        => (await client.GetAsync("/api/v2/wallets/fiats").JsonAsync()).GetProperty("inventory").GetDecimal();

    /// <summary>
    /// Tomans into the fiat wallet: a card deposit paid on the gateway's page, verified by the callback.
    /// </summary>
    public static async Task FundAsync(this HttpClient client, SydavoFactory factory, decimal amount)
    {
        var added = await client.PostAsJsonAsync("/api/v2/users/bank-accounts", new { cardNumber = Card });
        // Conflict is accepted because the signed-in user may already hold this card from an
        // earlier call.
        Assert.True(added.IsSuccessStatusCode || added.StatusCode == HttpStatusCode.Conflict);
        var payment = await client.PostAsJsonAsync("/api/v2/requests/currencies/deposit/creditcard", new { cardNumber = Card, amount }).JsonAsync();
        // The deposit answers with a gateway URL, and paying there must end in a Redirect from the
        // API callback. The resulting inventory is not checked here.
        Assert.Equal(HttpStatusCode.Redirect, (await factory.PayAsync(payment.GetProperty("url").GetString()!, Card)).StatusCode);
    }
}
