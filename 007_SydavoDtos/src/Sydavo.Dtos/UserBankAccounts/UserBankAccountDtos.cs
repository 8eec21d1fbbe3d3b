/*
 * Bank account shapes: creating one takes only a card number, while reading adds the id, bank,
 * optional IBAN and creation time.
 */
namespace Sydavo.Dtos.UserBankAccounts;

public class CreateUserBankAccountDto
{
    public string CardNumber { get; set; }
}

public class GetUserBankAccountDto
{
    public Guid Id { get; set; }

    public int BankId { get; set; }

    public string BankName { get; set; }

    public string CardNumber { get; set; }

    public string? Iban { get; set; }

    public DateTime CreatedDateTime { get; set; }
}
