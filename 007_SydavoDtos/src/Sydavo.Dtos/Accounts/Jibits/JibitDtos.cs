namespace Sydavo.Dtos.Accounts.Jibits;

public class JibitAuthorization
{
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }
}

public class JibitBooleanResult
{
    public bool Matched { get; set; }
}

public struct JibitCardToIban
{
    public string Number { get; set; }

    public JibitIbanInfo IbanInfo { get; set; }
}

public class JibitIbanInfo
{
    public string Bank { get; set; }

    public string Iban { get; set; }
}
