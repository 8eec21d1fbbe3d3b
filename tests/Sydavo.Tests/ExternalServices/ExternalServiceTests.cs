/*
 * Integration tests for a payment gateway and a validation provider, both resolved from a scope of
 * the shared SydavoFactory fixture. The token tests read the cache key from AppSettings and set or
 * delete Redis entries under that key and its ".token" suffix directly. A finally block removes
 * what each test seeded, so later tests start from a known state.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Dtos.Commons;
using Sydavo.ExternalServices.InformationValidations;
using Sydavo.Pakages.Exceptions;
using Sydavo.Tests.Commons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis.Extensions.Core.Abstractions;

namespace Sydavo.Tests.ExternalServices;

/// <summary>
/// xUnit runs tests in one collection sequentially with one factory instance, so these Redis writes
/// do not race each other.
/// </summary>
[Collection(SydavoCollection.Name)]
public class ExternalServiceTests
{
    private const string Card = "6037991234567890";
    private readonly SydavoFactory _factory;

    public ExternalServiceTests(SydavoFactory factory) => _factory = factory;

    [Fact]
    public async Task An_error_answer_from_the_gateway_becomes_a_bad_request_that_names_neither_card_nor_mobile()
    {
        await using var scope = _factory.Scope();
        var gateway = scope.ServiceProvider.GetRequiredService<IPaymentProvider>();

        // Amount 10 must be refused by the gateway, and the message must name the amount without
        // echoing the card number or the user.
        var exception = await Assert.ThrowsAsync<BadRequestException>(() =>
            gateway.SendRequestAsync(10, SydavoFactory.ConfirmedUser, "factor-2", "test", Card, default));
        Assert.Contains("amount", exception.Message);
        Assert.DoesNotContain(Card, exception.Message);
        Assert.DoesNotContain(SydavoFactory.ConfirmedUser, exception.Message);
    }

    [Fact]
    public async Task Jibit_keeps_its_token_in_redis_for_its_hours_and_refreshes_it_with_the_cached_refresh_token()
    {
        await using var scope = _factory.Scope();
        var jibit = scope.ServiceProvider.GetRequiredService<IInformationValidationProvider>();
        var cache = scope.ServiceProvider.GetRequiredService<IRedisDatabase>();
        var cacheKey = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.JibitConfigurations.AuthCacheKey;
        // Clearing both entries forces a fresh token fetch instead of reusing one left by an
        // earlier run.
        await cache.RemoveAllAsync([cacheKey, cacheKey + ".token"]);

        var token = await jibit.GetAuthorizationAsync(default);
        // The TTL must fall in the last minute of 24 hours, e.g. 23h59m30s passes; a missing TTL
        // becomes zero through ?? default and fails.
        Assert.InRange(await cache.Database.KeyTimeToLiveAsync(cacheKey + ".token") ?? default, TimeSpan.FromHours(24) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
        Assert.Equal(token, await jibit.GetAuthorizationAsync(default));

        // Only the token is dropped, so the refresh entry under the bare key is used and yields a
        // new token.
        await cache.RemoveAsync(cacheKey + ".token");
        var refreshed = await jibit.GetAuthorizationAsync(default);
        Assert.NotEqual(token, refreshed);

        await cache.RemoveAsync(cacheKey + ".token");
        // With no token cached and a bogus refresh token stored, the refresh request must fail.
        await cache.AddAsync(cacheKey, $$"""{"accessToken":"{{refreshed}}","refreshToken":"tampered"}""", TimeSpan.FromMinutes(1));
        try
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => jibit.GetAuthorizationAsync(default));
        }
        finally
        {
            await cache.RemoveAsync(cacheKey);
        }
    }

    [Fact]
    public async Task An_empty_jibit_token_is_a_failed_dependency()
    {
        await using var scope = _factory.Scope();
        var jibit = scope.ServiceProvider.GetRequiredService<IInformationValidationProvider>();
        var cache = scope.ServiceProvider.GetRequiredService<IRedisDatabase>();
        var cacheKey = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.JibitConfigurations.AuthCacheKey;
        // A whitespace-only cached token must stop the call with FailedDependencyException.
        await cache.AddAsync(cacheKey + ".token", " ", TimeSpan.FromMinutes(1));

        try
        {
            await Assert.ThrowsAsync<FailedDependencyException>(() => jibit.CardToIbanAsync(Card, default));
        }
        finally
        {
            await cache.RemoveAsync(cacheKey + ".token");
        }
    }
}
