/*
 * Service contract for UserBankAccount entities keyed by Guid, adding nothing to IBaseService.
 */
using Sydavo.Domains.UserBankAccounts;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.UserBankAccounts
{
    public interface IUserBankAccountService : IBaseService<UserBankAccount, Guid>
    {
    }
}
