/*
 * Request and response shapes for an external payment gateway: getting a token, reading an error
 * list, and fetching a transaction's details by token.
 */
namespace Sydavo.Dtos.BankTransactions.Vandars;

public class TokenRequets
{
    public string ApiKey { get; set; }

    /// <summary>
    /// Amount is an int here, unlike the decimal amounts in the domain, so a decimal value has to
    /// be converted before it is placed here.
    /// </summary>
    public int Amount { get; set; }

    public string CallbackUrl { get; set; }

    public string MobileNumber { get; set; }

    public string FactorNumber { get; set; }

    public string Description { get; set; }

    public string ValidCardNumber { get; set; }
}

public class GetTokenResponse
{
    public int Status { get; set; }

    public string Token { get; set; }
}

public class GetErrorResponse
{
    public int Status { get; set; }

    public List<string> Errors { get; set; } = new();
}

public class GetTransactionRequestDto
{
    public string ApiKey { get; set; }

    public string Token { get; set; }
}

public class GetTransactionRequestDetailsResponseDto
{
    public int Status { get; set; }

    public string Token { get; set; }

    public decimal? Amount { get; set; }

    public string FactorNumber { get; set; }

    public string? CID { get; set; }
}
