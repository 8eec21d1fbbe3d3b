using Sydavo.Contracts.BankTransactions;
using Sydavo.Dtos.Commons;
using Sydavo.ExternalServices.InformationValidations;
using Sydavo.ExternalServices.SMS;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Extensions;
using Sydavo.Tests.Commons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis.Extensions.Core.Abstractions;

namespace Sydavo.Tests.ExternalServices;

[Collection(SydavoCollection.Name)]
public class ExternalServiceTests
{
    private const string Card = "6037991234567890";
    private readonly SydavoFactory _factory;

    public ExternalServiceTests(SydavoFactory factory) => _factory = factory;

    [Fact]
    public async Task A_card_payment_is_sent_paid_detailed_and_verified_once()
    {
        await using var scope = _factory.Scope();
        var gateway = scope.ServiceProvider.GetRequiredService<IPaymentProvider>();

        var payment = await gateway.SendRequestAsync(15000, SydavoFactory.ConfirmedUser, "factor-1", "test", Card, default);
        await _factory.PayAsync(payment.Url, Card);
        var details = await gateway.PayInformationAsync(payment.Token!, default);
        var verified = await gateway.PayVerifyAsync(payment.Token!, default);

        Assert.Equal(150000, details.Amount);
        Assert.Equal(Card.ToSHA256(), details.CID);
        Assert.Equal("factor-1", verified.FactorNumber);
        await Assert.ThrowsAsync<BadRequestException>(() => gateway.PayVerifyAsync(payment.Token!, default));
    }

    [Fact]
    public async Task An_error_answer_from_the_gateway_becomes_a_bad_request()
    {
        await using var scope = _factory.Scope();
        var gateway = scope.ServiceProvider.GetRequiredService<IPaymentProvider>();

        var exception = await Assert.ThrowsAsync<BadRequestException>(() =>
            gateway.SendRequestAsync(10, SydavoFactory.ConfirmedUser, "factor-2", "test", Card, default));
        Assert.Contains("amount", exception.Message);
    }

    [Fact]
    public async Task Jibit_matches_cards_finds_ibans_and_takes_its_token_from_redis_the_second_time()
    {
        await using var scope = _factory.Scope();
        var jibit = scope.ServiceProvider.GetRequiredService<IInformationValidationProvider>();
        var cache = scope.ServiceProvider.GetRequiredService<IRedisDatabase>();
        var cacheKey = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.JibitConfigurations.AuthCacheKey;
        await cache.RemoveAllAsync([cacheKey, cacheKey + ".token"]);
        var birthDate = new DateTime(1990, 5, 12);

        Assert.True(await jibit.ValidateCardByNationalIdAndBirthDateAsync("0012345678", Card, birthDate, default));
        Assert.False(await jibit.ValidateCardByNationalIdAndBirthDateAsync("0012345678", "6219861234567892", birthDate, default));
        Assert.Equal("IR170170000000101234567001", (await jibit.CardToIbanAsync(Card, default))!.Value.IbanInfo.Iban);

        var token = await cache.GetAsync<string>(cacheKey + ".token");
        Assert.Equal(token, await jibit.GetAuthorizationAsync(default));

        await cache.RemoveAsync(cacheKey + ".token");
        var refreshed = await jibit.GetAuthorizationAsync(default);
        Assert.NotEqual(token, refreshed);
        Assert.True(await jibit.ValidateMobileNumberByNationalIdAsync("0012345678", SydavoFactory.ConfirmedUser, default));
    }

    [Fact]
    public async Task An_empty_jibit_token_is_a_failed_dependency()
    {
        await using var scope = _factory.Scope();
        var jibit = scope.ServiceProvider.GetRequiredService<IInformationValidationProvider>();
        var cache = scope.ServiceProvider.GetRequiredService<IRedisDatabase>();
        var cacheKey = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.JibitConfigurations.AuthCacheKey;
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

    [Fact]
    public async Task An_sms_reaches_the_outbox()
    {
        await using var scope = _factory.Scope();
        var sms = scope.ServiceProvider.GetRequiredService<ISMSProvider>();

        Assert.True(await sms.SendAsync("09129990000", "کد شما 48213"));
        Assert.True(await sms.SendVerifySmsAsync("09129990001", "73920"));

        Assert.Equal("48213", _factory.LastCodeSentTo("09129990000"));
        Assert.Equal("73920", _factory.LastCodeSentTo("09129990001"));
    }
}
