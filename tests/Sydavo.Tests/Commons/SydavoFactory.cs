using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydavo.Exchange.API.Commons.Identitis;
using Sydavo.Infrastructures.Commons;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PaymentAndJibitStandIn;

namespace Sydavo.Tests.Commons;

/// <summary>
/// Every test class marked with this collection name shares one SydavoFactory, built once before
/// the first of them and disposed after the last.
/// </summary>
[CollectionDefinition(Name)]
public class SydavoCollection : ICollectionFixture<SydavoFactory>
{
    public const string Name = "Sydavo";
}

/// <summary>
/// The program as it starts, on a test database of the local PostgreSQL, the local Redis, the
/// payment and Jibit stand-in on a free loopback port, and an SMS outbox of its own.
/// </summary>
public class SydavoFactory : IAsyncLifetime
{
    public const string Password = "Sydavo@1234";
    public const string AdminUser = "09120000000";
    public const string ConfirmedUser = "09120000001";
    public const string UnconfirmedUser = "09120000002";
    private const string Connection = "Host=127.0.0.1;Port=5432;Database=sydavo_tests;Username=sydavo;Password=sydavo";

    private readonly WebApplication _standIn;
    /// <summary>
    /// WebApplicationFactory builds the host only when Services or CreateClient is first used, so
    /// the environment variables the constructor sets are already in place by then.
    /// </summary>
    private readonly WebApplicationFactory<Program> _application = new();

    public SydavoFactory()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        StandInUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // Double underscores map to nested configuration sections in ASP.NET Core's environment
        // variable provider. Outbox already has its value here because property initializers run
        // before the constructor body.
        foreach (var (key, value) in new Dictionary<string, string>
                 {
                     ["ConnectionStrings__DefaultConnection"] = Connection,
                     ["PaymentSetting__BaseUrl"] = StandInUrl,
                     ["PaymentSetting__CallbackUrl"] = "http://localhost/api/v2/payments/callback",
                     ["JibitConfigurations__BaseUrl"] = StandInUrl + "/jibit/",
                     ["UploadPath"] = Path.Combine(Path.GetTempPath(), "sydavo-tests-uploads"),
                     ["LoggerOptions__MinimumLevel"] = "Warning",
                     ["KAVENEGAR_OUTBOX"] = Outbox
                 })
            Environment.SetEnvironmentVariable(key, value);

        _standIn = StandInApp.Create(["--urls", StandInUrl]);
    }

    public string StandInUrl { get; }

    public string Outbox { get; } = Path.Combine(Path.GetTempPath(), $"sydavo-tests-outbox-{Guid.NewGuid():N}.jsonl");

    public async Task InitializeAsync()
    {
        await _standIn.StartAsync();
        // The test database is dropped before seeding so that no rows from an earlier run remain.
        await using (var context = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(Connection).Options))
            await context.Database.EnsureDeletedAsync();
        SeedData.EnsureSeedData(Connection);
    }

    public async Task DisposeAsync()
    {
        await _application.DisposeAsync();
        await _standIn.DisposeAsync();
    }

    /// <summary>
    /// The program's connections to the stand-in that are open now.
    /// </summary>
    public int OpenToStandIn() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(c => c.State == TcpState.Established && c.RemoteEndPoint.Port == new Uri(StandInUrl).Port);

    /// <summary>
    /// Services resolved by the Arrange helpers need a scope like this one, and the caller disposes
    /// it.
    /// </summary>
    public AsyncServiceScope Scope() => _application.Services.CreateAsyncScope();

    /// <summary>
    /// Redirects are not followed, so tests can assert Redirect status codes and read Location
    /// themselves.
    /// </summary>
    public HttpClient Anonymous() => _application.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Sends a password-grant request to the token endpoint with the app client's credentials. The
    /// response is returned unchecked, so tests can also assert failed sign-ins.
    /// </summary>
    public static async Task<HttpResponseMessage> RequestTokenAsync(HttpClient client, string userName, string password)
        => await client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = "sydavo_app",
            ["client_secret"] = "sydavo-app-secret",
            ["scope"] = "sydavo_api",
            ["username"] = userName,
            ["password"] = password
        }));

    public async Task<HttpClient> SignInAsync(string userName = ConfirmedUser, string password = Password)
    {
        var client = Anonymous();
        var response = await RequestTokenAsync(client, userName, password);
        // A failed sign-in throws HttpRequestException here instead of handing back an
        // unauthenticated client.
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The digits of the last SMS that reached the outbox for this receptor.
    /// </summary>
    public string LastCodeSentTo(string receptor)
    {
        // Each outbox line is parsed as one JSON object. Last throws if no message went to this
        // receptor.
        var message = File.ReadAllLines(Outbox).Select(c => JsonDocument.Parse(c).RootElement)
                          .Last(c => c.GetProperty("receptor").GetString() == receptor)
                          .GetProperty("message").GetString()!;
        // The first run of digits in the message is taken as the code. A message without digits
        // gives an empty string.
        return Regex.Match(message, "[0-9]+").Value;
    }

    /// <summary>
    /// Pays (or cancels) on the stand-in gateway's page and follows its redirect to the API's callback.
    /// </summary>
    public async Task<HttpResponseMessage> PayAsync(string paymentUrl, string cardNumber, bool pay = true)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = await browser.PostAsync(paymentUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["cardNumber"] = cardNumber,
            ["action"] = pay ? "pay" : "cancel"
        }));
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        // Only the path and query of the redirect are replayed, on an in-memory client, so the
        // callback reaches the in-memory API whatever host the Location names.
        return await Anonymous().GetAsync(page.Headers.Location!.PathAndQuery);
    }
}
