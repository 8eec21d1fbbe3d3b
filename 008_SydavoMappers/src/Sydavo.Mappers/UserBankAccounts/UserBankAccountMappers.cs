/*
 * Maps bank accounts to read DTOs, and a create DTO to an entity through UserBankAccount.Create
 * with the raw card number.
 */
using Sydavo.Domains.Banks;
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Dtos.UserBankAccounts;

namespace Sydavo.Mappers.UserBankAccounts;

public static class UserBankAccountMappers
{
    public static IEnumerable<GetUserBankAccountDto> ToUserModel(this IEnumerable<UserBankAccount> accounts)
        => accounts.Select(c => c.ToUserModel()!).ToList();

    /// <summary>
    /// A null account yields null and a missing IBAN gives a null Iban, and the list overload's !
    /// only silences the warning, so a null element becomes a null entry.
    /// </summary>
    public static GetUserBankAccountDto? ToUserModel(this UserBankAccount? account) => account == null ? null : new()
    {
        Id = account.Id,
        BankId = account.Bank.Id,
        BankName = account.Bank.Name,
        CardNumber = account.CardNumber.Value,
        Iban = account.IBan?.Value,
        CreatedDateTime = account.CreatedDateTime
    };

    public static UserBankAccount ToEntity(this CreateUserBankAccountDto model, Bank bank, Guid userId)
        => UserBankAccount.Create(userId, bank, model.CardNumber);
}
