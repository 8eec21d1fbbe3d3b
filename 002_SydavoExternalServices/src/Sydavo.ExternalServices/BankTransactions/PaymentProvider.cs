/*
 * Wraps a payment gateway's HTTP API as three JSON POST calls that share one pattern. Each call
 * builds a request carrying the configured merchant key, serializes it with Newtonsoft.Json, posts
 * it to a configured path relative to BaseUrl, and deserializes either the success body or an
 * error body. SendRequestAsync obtains a token and turns it into a payment URL.
 * PayInformationAsync and PayVerifyAsync send a token to the details or verify path and return the
 * gateway's details object. A non-success status is logged and thrown as BadRequestException, and
 * every exception, including that one, is logged again by the method's catch and rethrown.
 */
using Sydavo.Contracts.BankTransactions;
using Sydavo.Dtos.BankTransactions;
using Sydavo.Dtos.BankTransactions.Vandars;
using Sydavo.Dtos.Commons;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.ExternalServices.BankTransactions;

public class PaymentProvider : IPaymentProvider
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;
    private readonly ILogger<PaymentProvider> _logger;

    public PaymentProvider(HttpClient httpClient, IOptions<AppSettings> settings, ILogger<PaymentProvider> logger)
    {
        _logger = logger;
        _settings = settings.Value;
        _httpClient = httpClient;
        // The typed client is a fresh instance per resolution, so setting BaseAddress and Timeout
        // here touches only this provider. BaseUrl must be an absolute URI or the Uri constructor
        // throws. Calls running past 55 seconds are cancelled by HttpClient with
        // TaskCanceledException.
        _httpClient.BaseAddress = new Uri(_settings.PaymentSetting.BaseUrl);
        _httpClient.Timeout = TimeSpan.FromSeconds(55);
    }
    public async Task<GetPaymentRequestResultDto> SendRequestAsync(int amount, string mobile, string factorNumber, string description, string cardNumber, CancellationToken cancellationToken)
    {
        try
        {
            // The gateway receives ten times the caller's amount: amount 5000 is posted as 50000.
            // CallbackUrl comes from settings, not from the caller.
            var request = new TokenRequets
            {
                ApiKey = _settings.PaymentSetting.MerchantId,
                Amount = amount * 10,
                CallbackUrl = _settings.PaymentSetting.CallbackUrl,
                Description = description,
                FactorNumber = factorNumber,
                MobileNumber = mobile,
                ValidCardNumber = cardNumber
            };
            using var requestMessage =
           new HttpRequestMessage(HttpMethod.Post, _settings.PaymentSetting.SendPath);
            var jsonString = JsonConvert.SerializeObject(request);
            requestMessage.Content = new StringContent(
                jsonString,
                                  Encoding.UTF8,
                                              "application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, and the body is read
            // afterwards by ReadAsStringAsync. The using declarations dispose the request and
            // response when the method exits.
            using var response = await _httpClient.SendAsync(
                requestMessage,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
                );
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);

                var tokenResponse = JsonConvert.DeserializeObject<GetTokenResponse>(responseString);

                // The URL is BaseUrl concatenated with PaymentPath after its {token} placeholder
                // is replaced: with PaymentPath "pay/{token}" and token "abc", Url is BaseUrl +
                // "pay/abc". No separator is inserted, so any slash between the two parts must
                // come from the settings.
                return new()
                {
                    Url = _settings.PaymentSetting.BaseUrl + _settings.PaymentSetting.PaymentPath.Replace("{token}", tokenResponse.Token),
                    Token = tokenResponse.Token
                };
            }
            // Any non-2xx status ends up here. The body is read in the error shape, with a Status
            // and an Errors collection that is joined with commas.
            var badResaultString = await response.Content.ReadAsStringAsync(cancellationToken);
            var badResaultObject = JsonConvert.DeserializeObject<GetErrorResponse>(badResaultString);
            // Doubled braces are literal braces in the message template, so the line reads like
            // {factor:F,status:S,Errors:[a,b]} while Factor, Status and Errors stay structured
            // properties.
            _logger.LogError("{{factor:{Factor},status:{Status},Errors:[{Errors}]}}",
            factorNumber, badResaultObject.Status, string.Join(',', badResaultObject.Errors));


            throw new BadRequestException($"{{factor:{factorNumber},status:{badResaultObject.Status},Errors:[{string.Join(',', badResaultObject.Errors)}]}}");

        }
        catch (Exception e)
        {
            // Only the message is logged, so the BadRequestException thrown above is logged a
            // second time; throw; keeps the original stack trace.
            _logger.LogError(e.Message);
            throw;
        }


    }

    public async Task<GetTransactionRequestDetailsResponseDto> PayInformationAsync(string token, CancellationToken cancellationToken)
    {
        try
        {
            // Details and verification send the same body, the merchant key plus the token, and
            // differ only in the configured path.
            var request = new GetTransactionRequestDto
            {
                ApiKey = _settings.PaymentSetting.MerchantId,
                Token = token
            };
            using var requestMessage =
           new HttpRequestMessage(HttpMethod.Post, _settings.PaymentSetting.TransactionDetailsPath);
            var jsonString = JsonConvert.SerializeObject(request);
            requestMessage.Content = new StringContent(
                jsonString,
                                  Encoding.UTF8,
                                              "application/json");
            using var response = await _httpClient.SendAsync(
                requestMessage,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
                );
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                // The details DTO is returned exactly as deserialized, without checks.
                var dataObject = JsonConvert.DeserializeObject<GetTransactionRequestDetailsResponseDto>(responseString);
                return dataObject;
            }
            var badResaultString = await response.Content.ReadAsStringAsync(cancellationToken);
            var badResaultObject = JsonConvert.DeserializeObject<GetErrorResponse>(badResaultString);
            // Unlike SendRequestAsync, this log line and the exception text carry no factor
            // number, only the status and the errors.
            _logger.LogError("{{status:{Status},Errors:[{Errors}]}}",badResaultObject.Status,string.Join(',',badResaultObject.Errors));
            throw new BadRequestException($"{{status:{badResaultObject.Status},Errors:[{string.Join(',',badResaultObject.Errors)}]}}");
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            throw;
        }
    }

    public async Task<GetTransactionRequestDetailsResponseDto> PayVerifyAsync(string token, CancellationToken cancellationToken)
    {
        try
        {
            // Same flow as PayInformationAsync, posted to TransactionVerifyPath, and the result is
            // read into the same details DTO.
            var request = new GetTransactionRequestDto
            {
                ApiKey = _settings.PaymentSetting.MerchantId,
                Token = token
            };
            using var requestMessage =
           new HttpRequestMessage(HttpMethod.Post, _settings.PaymentSetting.TransactionVerifyPath);
            var jsonString = JsonConvert.SerializeObject(request);
            requestMessage.Content = new StringContent(
                jsonString,
                                  Encoding.UTF8,
                                              "application/json");
            using var response = await _httpClient.SendAsync(
                requestMessage,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
                );
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                var dataObject = JsonConvert.DeserializeObject<GetTransactionRequestDetailsResponseDto>(responseString);
                return dataObject;
            }
            var badResaultString = await response.Content.ReadAsStringAsync(cancellationToken);
            var badResaultObject = JsonConvert.DeserializeObject<GetErrorResponse>(badResaultString);
            _logger.LogError("{{status:{Status},Errors:[{Errors}]}}",badResaultObject.Status,string.Join(',',badResaultObject.Errors));
            throw new BadRequestException($"{{status:{badResaultObject.Status},Errors:[{string.Join(',',badResaultObject.Errors)}]}}");
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            throw;
        }
    }
}
