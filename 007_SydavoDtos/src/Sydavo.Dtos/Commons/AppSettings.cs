/*
 * Option classes for the application's settings. Every nested section starts as a new empty
 * object, so reading a section never meets a null object, though its unset strings stay null.
 */
namespace Sydavo.Dtos.Commons;

public class AppSettings
{
    public PaymentSetting PaymentSetting { get; set; } = new();

    public KavehNegarOptions KavehNegarOptions { get; set; } = new();

    public JibitConfigurations JibitConfigurations { get; set; } = new();

    public List<string> Developers { get; set; } = new();

    public string DeveloperCode { get; set; }

    /// <summary>
    /// Defaults to the bare placeholder {0}, so the message is only the value put in its place
    /// unless it is set otherwise.
    /// </summary>
    public string OTPMessage { get; set; } = "{0}";

    public ApiConfiguration ApiConfiguration { get; set; } = new();

    public LoggerOptions LoggerOptions { get; set; } = new();

    public string UploadPath { get; set; } = "uploads";
}

public class PaymentSetting
{
    public string BaseUrl { get; set; }

    public string MerchantId { get; set; }

    public string CallbackUrl { get; set; }

    public string SendPath { get; set; }

    public string PaymentPath { get; set; }

    public string TransactionDetailsPath { get; set; }

    public string TransactionVerifyPath { get; set; }

    /// <summary>
    /// Template for the URL that the internal-wallet step-two buys return. Each {transaction-id} in
    /// it is replaced by the buy request id, and a null value makes that Replace call throw.
    /// </summary>
    public string? RedirectUrl { get; set; }
}

public class KavehNegarOptions
{
    public string ApiKey { get; set; }

    public string Number { get; set; }

    public string VerifyTemplate { get; set; }
}

public class JibitConfigurations
{
    public string BaseUrl { get; set; }

    public string ApiKey { get; set; }

    public string SecretKey { get; set; }

    public string AuthCacheKey { get; set; } = "jibit:authorization";

    public int? ExpireTokenByHour { get; set; }

    public string GenerateTokenPath { get; set; }

    public string RefereshTokenPath { get; set; }

    public string ValidateMobileNumberByNationalIdPath { get; set; }

    public string ValidateCardByNationalIdAndBirthDatePath { get; set; }

    public string ValidateIbanByNationalIdAndBirthDatePath { get; set; }

    public string CardToIbanPath { get; set; }
}

public class ApiConfiguration
{
    public string ApiName { get; set; } = "Sydavo Exchange API";

    public string ApiVersion { get; set; } = "v2";
}
