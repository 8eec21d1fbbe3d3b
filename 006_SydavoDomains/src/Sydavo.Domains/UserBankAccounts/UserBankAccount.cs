/*
 * A user's bank card, with the IBAN attached later.
 */
using Sydavo.Domains.Banks;
using Sydavo.Domains.Commons.ValueObjects;
using Sydavo.Pakages.Entities;

namespace Sydavo.Domains.UserBankAccounts;

public class UserBankAccount : BaseEntity<Guid>
{
    public Guid UserId { get; private set; }

    public Bank Bank { get; private set; }

    public CardNumberValueObject CardNumber { get; private set; }

    public IbanValueObject? IBan { get; private set; }

    public static UserBankAccount Create(Guid userId, Bank bank, string cardNumber) => new()
    {
        UserId = userId,
        Bank = bank,
        CardNumber = CardNumberValueObject.Create(cardNumber)
    };

    /// <summary>
    /// IBan stays null until this is called. The call also replaces Bank, so the account's bank
    /// follows the value passed with the IBAN, not the one given with the card.
    /// </summary>
    public void SetIban(string iban, Bank bank)
    {
        IBan = IbanValueObject.Create(iban);
        Bank = bank;
    }
}
