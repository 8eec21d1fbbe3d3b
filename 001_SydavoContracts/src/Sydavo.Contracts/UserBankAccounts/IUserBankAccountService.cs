using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.UserBankAccounts;

public interface IUserBankAccountService : IBaseService<UserBankAccount, Guid>
{
}
