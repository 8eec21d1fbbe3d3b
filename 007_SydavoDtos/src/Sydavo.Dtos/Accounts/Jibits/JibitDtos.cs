/*
 * Shapes for an external service: an access token, a match flag, and a card lookup whose IBAN sits
 * inside IbanInfo.
 */
namespace Sydavo.Dtos.Accounts.Jibits;

public class JibitAuthorization
{
    public string AccessToken { get; set; }
}

public class JibitBooleanResult
{
    public bool Matched { get; set; }
}

public struct JibitCardToIban
{
    public JibitIbanInfo IbanInfo { get; set; }
}

public class JibitIbanInfo
{
    public string Iban { get; set; }
}
