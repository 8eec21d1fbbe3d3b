/*
 * Sends SMS through the injected KavenegarApi client: SendAsync sends text from the configured
 * sender number, and SendVerifySmsAsync sends a code through the configured verify template.
 */
using Sydavo.Dtos.Commons;
using Kavenegar;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace Sydavo.ExternalServices.SMS;

public class KavehNegarProvider : ISMSProvider
{
    private readonly KavenegarApi _kavenegar;
    private readonly ILogger<KavehNegarProvider> _logger;
    private readonly KavehNegarOptions _settings;
    public KavehNegarProvider(IOptions<AppSettings> options, KavenegarApi kavenegar, ILogger<KavehNegarProvider> logger)
    {
        _settings = options.Value.KavehNegarOptions;
        _kavenegar = kavenegar;
        _logger = logger;
    }
    public async Task<bool> SendAsync(string mobileNumber, string message)
    {
        try
        {
            var response = await _kavenegar.Send(_settings.Number, mobileNumber, message);
            // A positive Status counts as sent, while zero or a negative value is reported as
            // failure.
            return response.Status > 0;
        }
        catch (Exception e)
        {
            // Every exception is logged and turned into false, so SendAsync does not throw to its
            // callers.
            _logger.LogError(e, e.Message);
            return false;
        }

    }

    public async Task<bool> SendVerifySmsAsync(string mobileNumber, string code)
    {
        // Unlike SendAsync, this call catches nothing, so exceptions from VerifyLookup reach the
        // caller.
        var response = await _kavenegar
               .VerifyLookup
            (mobileNumber,
             code,
              _settings.VerifyTemplate);
        return response.Status > 0;
    }
}
