/*
 * Result of a payment request: a URL plus an optional token.
 */
namespace Sydavo.Dtos.BankTransactions;

public class GetPaymentRequestResultDto
{
    public string Url { get; set; }

    public string? Token { get; set; }
}
