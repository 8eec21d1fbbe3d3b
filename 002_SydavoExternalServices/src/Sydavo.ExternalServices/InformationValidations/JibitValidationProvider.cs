/*
 * Checks whether a mobile number, card or IBAN belongs to a national ID, and looks up the IBAN of
 * a card, through an external inquiry service. Every lookup goes through GetResponseAsync. That
 * method first gets an access token from GetAuthorizationAsync, then sends an authenticated GET to
 * a configured path template with the parameters filled in. The token and the full authorization
 * response are cached in Redis under AuthCacheKey, so calls made before the entries expire reuse
 * the cached token. Failures surface as FailedDependencyException, BadRequestException or
 * HttpRequestException.
 */
using Sydavo.Dtos.Accounts.Jibits;
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis.Extensions.Core.Abstractions;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ExternalServices.InformationValidations;

public class JibitValidationProvider:IInformationValidationProvider
{
    private readonly ILogger<JibitValidationProvider> _logger;
    private readonly IRedisDatabase _cache;
    private readonly JibitConfigurations _jibitConfigurations;
    public JibitValidationProvider(ILogger<JibitValidationProvider> logger, IRedisDatabase cache, IOptions<AppSettings> options)
    {
        _logger = logger;
        _cache = cache;
        _jibitConfigurations = options.Value.JibitConfigurations;
    }
    public async Task<string> GetAuthorizationAsync(CancellationToken cancellationToken)
    {
        // Two cache entries are read: AuthCacheKey + ".token" holds only the access token, and
        // AuthCacheKey holds the whole authorization response JSON.
        var existToken = await _cache.GetAsync<string>(_jibitConfigurations.AuthCacheKey + ".token");
        var existDetail = await _cache.GetAsync<string>(_jibitConfigurations.AuthCacheKey);
        var content = JsonConvert.SerializeObject(new
        {
            apiKey = _jibitConfigurations.ApiKey,
            secretKey = _jibitConfigurations.SecretKey,
        });
        var path = _jibitConfigurations.GenerateTokenPath;
        // A cached token is returned at once, and the credential body built above then goes
        // unused.
        if (!string.IsNullOrEmpty(existToken))
        {
            return existToken;
        }
        // With no cached token but a cached response, that stored JSON becomes the body posted to
        // the refresh path, in place of the key pair.
        if (!string.IsNullOrEmpty(existDetail))
        {
            content = existDetail;
            path = _jibitConfigurations.RefereshTokenPath;
        }
        using var client = new HttpClient()
        {
            BaseAddress = new Uri(_jibitConfigurations.BaseUrl)
        };
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpContent stringContent = new StringContent(content);
        using var response = await client.PostAsync(path,
                                              stringContent,
                                              cancellationToken);
        // EnsureSuccessStatusCode throws HttpRequestException for any non-2xx status. A 2xx other
        // than 200 skips the branch and returns an empty string, which GetResponseAsync turns into
        // FailedDependencyException.
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.OK)
        {
            var result = await response.Content.ReadAsStringAsync(cancellationToken);
            var auth = JsonConvert.DeserializeObject<JibitAuthorization>(result);
            // Both entries get the same absolute expiry based on local time: ExpireTokenByHour 2
            // gives now + 2 hours, and null falls back to 24 hours.
            var expire = DateTime.Now.AddHours(_jibitConfigurations.ExpireTokenByHour ?? 24);
            await _cache.AddAsync(_jibitConfigurations.AuthCacheKey + ".token", auth.AccessToken, expire);
            await _cache.AddAsync(_jibitConfigurations.AuthCacheKey, result, expire);
            return auth.AccessToken;
        }
        return "";
    }
    /// <summary>
    /// The response is returned undisposed; callers own it and dispose it with using.
    /// </summary>
    public async Task<HttpResponseMessage> GetResponseAsync(string requestUri, CancellationToken cancellationToken)
    {
        var token = await GetAuthorizationAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
        {
            var exception = new FailedDependencyException(
                  "در حال حاضر سیستم قادر به استعلام نیست، لطفا پس از مدتی مجددا تلاش کنید",
                  new()
                  {
                      new ValidationError("Authorization", "Token is empty")
                  });
            _logger.LogError(exception, "Authorization token is empty");
            throw exception;
        }
        // Each call builds and disposes its own client, which carries the token as a Bearer
        // Authorization header.
        using var client = new HttpClient()
        {
            BaseAddress = new Uri(_jibitConfigurations.BaseUrl),
            DefaultRequestHeaders =
            {
                    {"Authorization",$"Bearer {token}"}
            }
        };
        var response = await client.GetAsync(requestUri);
        // Non-2xx statuses throw HttpRequestException here. The check below only catches 2xx codes
        // other than 200, such as 204, and reports them as a failed dependency.
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.OK)
        {
            var exception = new FailedDependencyException(
                   "در حال حاضر سیستم قادر به استعلام نیست، لطفا پس از مدتی مجددا تلاش کنید",
                   new()
                   {
                      new ValidationError("StatusCode", $"{response.StatusCode}")
                   });
            _logger.LogError(exception, $"StatusCode {response.StatusCode}");
            throw exception;
        }
        return response;
    }
    public async Task<bool> ValidateMobileNumberByNationalIdAsync(string nationalId, string mobile, CancellationToken cancellationToken)
    {
        // The Parse extensions fill the placeholders in the configured path. If the chain yields
        // null, an empty relative URI is requested, and that resolves to BaseUrl itself.
        using var responseMessage = await GetResponseAsync(
                _jibitConfigurations
                .ValidateMobileNumberByNationalIdPath
                .ParseNationalCodeParameter(nationalId)
                .ParseMobileNumberParameter(mobile) ?? "",
                cancellationToken);
        // There is no try block here, so a parse error from Newtonsoft propagates as it is instead
        // of becoming FailedDependencyException as in the card and IBAN checks.
        var response = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonConvert.DeserializeObject<JibitBooleanResult>(response);
        return result.Matched;
    }
    public async Task<bool> ValidateCardByNationalIdAndBirthDateAsync(string nationalId, string cardNumber, DateTime birthDate, CancellationToken cancellationToken)
    {
        // The birth date is converted with ToPersianDateString before it is put into the path.
        var date = birthDate.ToPersianDateString();
        using var responseMessage = await GetResponseAsync(
                  _jibitConfigurations
                  .ValidateCardByNationalIdAndBirthDatePath
                  .ParseBirthDateParameter(date)
                  .ParseCardNumberParameter(cardNumber)
                  .ParseNationalCodeParameter(nationalId) ?? "",
                  cancellationToken);
        var response = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
        // A parse error ends in this catch, and so does a null result from a JSON null body, when
        // Matched is read. The catch logs the raw body and throws FailedDependencyException, with
        // the exception message as the validation error.
        try
        {
            var result = JsonConvert.DeserializeObject<JibitBooleanResult>(response);
            return result.Matched;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, response);
            throw new FailedDependencyException("در حال حاضر سیستم قادر به استعلام نیست، لطفا پس از مدتی مجددا تلاش کنید", new() { new ValidationError("Response", ex.Message) });
        }
    }

    public async Task<bool> ValidateIbanByNationalIdAndBirthDateAsync(string nationalId, string iban, DateTime birthDate, CancellationToken cancellationToken)
    {
        // Same flow as the card check, with the IBAN put into the path in place of the card
        // number.
        var date = birthDate.ToPersianDateString();
        using var responseMessage = await GetResponseAsync(
                  _jibitConfigurations
                  .ValidateIbanByNationalIdAndBirthDatePath
                  .ParseBirthDateParameter(date)
                  .ParseIbanNumberParameter(iban)
                  .ParseNationalCodeParameter(nationalId) ?? "",
                  cancellationToken);
        var response = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            var result = JsonConvert.DeserializeObject<JibitBooleanResult>(response);
            return result.Matched;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, response);
            throw new FailedDependencyException("در حال حاضر سیستم قادر به استعلام نیست، لطفا پس از مدتی مجددا تلاش کنید", new() { new ValidationError("Response", ex.Message) });
        }
    }

    public async Task<JibitCardToIban?> CardToIbanAsync(string cardNumber, CancellationToken cancellationToken)
    {
        using var responseMessage = await GetResponseAsync(
                _jibitConfigurations
                .CardToIbanPath
                .ParseCardNumberParameter(cardNumber) ?? "",
                cancellationToken);
        // A JSON null body returns null without throwing, which matches the nullable return type.
        // Only a parse error reaches the catch, which logs the raw body and throws
        // BadRequestException built from the response content.
        var value = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            return JsonConvert.DeserializeObject<JibitCardToIban>(value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, value);
            throw new BadRequestException(responseMessage.Content);
        }
    }
}
