// Stand-in for two outside servers that cannot be had here, in one small web app on a loopback
// port (--urls, default http://127.0.0.1:5090):
// - the payment gateway (PaymentSetting): send, a payment page per token that takes a card and
//   redirects to the callback URL with token and payment_status, transaction details and verify
//   (amount in rial, CID = SHA-256 of the card that paid). Payments are kept in memory.
// - Jibit (JibitConfigurations, under /jibit): tokens and their refresh, matching of a mobile
//   number, card or IBAN with a national code and birth date, and card to IBAN, all computed
//   from the people and cards of people.json.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PaymentAndJibitStandIn;

public record Card(string Number, string Iban);

public record Person(string NationalCode, string MobileNumber, string BirthDate, List<Card> Cards);

public record SendRequest(string? ApiKey, int Amount, string? CallbackUrl, string? MobileNumber, string? FactorNumber,
    string? Description, string? ValidCardNumber);

public record TokenRequest(string? ApiKey, string? Token);

public class Payment
{
    public required SendRequest Request { get; init; }

    public required string Token { get; init; }

    public string? CardNumber { get; set; }

    public string State { get; set; } = "Created";
}

public static class StandInApp
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5090");
        var app = builder.Build();

        var people = JsonSerializer.Deserialize<List<Person>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "people.json")), Json)!;
        var payments = new ConcurrentDictionary<string, Payment>();
        var signingKey = Encoding.UTF8.GetBytes("sydavo-stand-in");

        MapGateway(app, payments);
        MapJibit(app.MapGroup("/jibit/v1"), people, signingKey);
        return app;
    }

    private static IResult Error(HttpStatusCode status, string error)
        => Results.Json(new { Status = 0, Errors = new[] { error } }, statusCode: (int)status);

    private static void MapGateway(WebApplication app, ConcurrentDictionary<string, Payment> payments)
    {
        app.MapPost("/api/v3/send", (SendRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.ApiKey))
                return Error(HttpStatusCode.Unauthorized, "api_key is required");
            if (request.Amount < 1000)
                return Error(HttpStatusCode.UnprocessableEntity, "amount must be at least 1000 rial");
            if (!Uri.TryCreate(request.CallbackUrl, UriKind.Absolute, out _))
                return Error(HttpStatusCode.UnprocessableEntity, "callback_url is not valid");

            var payment = new Payment { Request = request, Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            payments[payment.Token] = payment;
            return Results.Json(new { Status = 1, payment.Token });
        });

        app.MapGet("/v3/{token}", (string token) => payments.TryGetValue(token, out var payment)
            ? Results.Content($"""
                <html><body>
                <h3>{WebUtility.HtmlEncode(payment.Request.Description)}: {payment.Request.Amount} rial</h3>
                <form method="post">
                  <input name="cardNumber" value="{payment.Request.ValidCardNumber}" />
                  <button name="action" value="pay">Pay</button>
                  <button name="action" value="cancel">Cancel</button>
                </form>
                </body></html>
                """, "text/html")
            : Results.NotFound());

        app.MapPost("/v3/{token}", (string token, HttpRequest http) =>
        {
            if (!payments.TryGetValue(token, out var payment) || payment.State != "Created")
                return Results.NotFound();

            var form = http.Form;
            var paid = form["action"] != "cancel";
            if (paid && !(form["cardNumber"].ToString() is { Length: 16 } card && card.All(char.IsDigit)))
                return Results.BadRequest("card number must be 16 digits");

            payment.CardNumber = paid ? form["cardNumber"].ToString() : null;
            payment.State = paid ? "Paid" : "Failed";
            return Results.Redirect($"{payment.Request.CallbackUrl}?token={token}&payment_status={(paid ? "OK" : "FAILED")}");
        }).DisableAntiforgery();

        app.MapPost("/api/v3/transaction", (TokenRequest request) => Find(payments, request, out var payment)
            ? Results.Json(Details(payment!))
            : Error(HttpStatusCode.NotFound, "token not found"));

        app.MapPost("/api/v3/verify", (TokenRequest request) =>
        {
            if (!Find(payments, request, out var payment))
                return Error(HttpStatusCode.NotFound, "token not found");
            lock (payment!)
            {
                if (payment.State != "Paid")
                    return Error(HttpStatusCode.UnprocessableEntity, $"transaction is {payment.State.ToLower()}, not paid");
                payment.State = "Verified";
            }
            return Results.Json(Details(payment));
        });
    }

    private static bool Find(ConcurrentDictionary<string, Payment> payments, TokenRequest request, out Payment? payment)
        => payments.TryGetValue(request.Token ?? "", out payment) && payment.Request.ApiKey == request.ApiKey;

    private static object Details(Payment payment) => new
    {
        Status = payment.State is "Paid" or "Verified" ? 1 : 0,
        payment.Token,
        Amount = payment.Request.Amount,
        payment.Request.FactorNumber,
        CID = payment.CardNumber == null
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payment.CardNumber))).ToLower()
    };

    private static void MapJibit(RouteGroupBuilder jibit, List<Person> people, byte[] signingKey)
    {
        // Jibit's callers post JSON as text/plain: read the body whatever its content type.
        async Task<JsonElement> Body(HttpRequest request)
            => JsonSerializer.Deserialize<JsonElement>(await new StreamReader(request.Body).ReadToEndAsync());

        // Tokens carry their own HMAC, so that those issued before a restart stay valid.
        string Sign(string value) => Convert.ToHexString(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(value))).ToLower();

        object Issue()
        {
            var accessToken = Guid.NewGuid().ToString("N");
            accessToken += "." + Sign(accessToken);
            return new { accessToken, refreshToken = Sign("refresh:" + accessToken) };
        }

        bool IsIssued(string token) => token.Split('.') is [var value, var signature] && Sign(value) == signature;

        jibit.MapPost("/tokens/generate", async (HttpRequest request) =>
        {
            var body = await Body(request);
            return body.TryGetProperty("apiKey", out var apiKey) && apiKey.GetString() is { Length: > 0 }
                   && body.TryGetProperty("secretKey", out var secretKey) && secretKey.GetString() is { Length: > 0 }
                ? Results.Json(Issue())
                : Results.Unauthorized();
        });

        jibit.MapPost("/tokens/refresh", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var accessToken = body.GetProperty("accessToken").GetString() ?? "";
            return IsIssued(accessToken) && Sign("refresh:" + accessToken) == body.GetProperty("refreshToken").GetString()
                ? Results.Json(Issue())
                : Results.Unauthorized();
        });

        var authorized = jibit.MapGroup("").AddEndpointFilter(async (context, next) =>
            IsIssued(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""))
                ? await next(context)
                : Results.Unauthorized());

        authorized.MapGet("/matching", (string nationalCode, string? mobileNumber, string? birthDate, string? cardNumber, string? iban) =>
        {
            var person = people.FirstOrDefault(c => c.NationalCode == nationalCode);
            var matched = person != null
                          && (mobileNumber == null || person.MobileNumber == mobileNumber)
                          && (birthDate == null || person.BirthDate == birthDate)
                          && (cardNumber == null || person.Cards.Any(c => c.Number == cardNumber))
                          && (iban == null || person.Cards.Any(c => c.Iban == iban));
            return Results.Json(new { matched });
        });

        authorized.MapGet("/cards", (string number) =>
        {
            var card = people.SelectMany(c => c.Cards).FirstOrDefault(c => c.Number == number);
            return card == null
                ? Results.Json(new { code = "card.not_found", message = "card not found" }, statusCode: 404)
                : Results.Json(new { ibanInfo = new { iban = card.Iban } });
        });
    }
}
