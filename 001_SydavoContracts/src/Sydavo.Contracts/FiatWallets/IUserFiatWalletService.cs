/*
 * Service contract for UserFiatWallet entities keyed by Guid, adding nothing to IBaseService.
 */
using Sydavo.Domains.FiatWallets;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.FiatWallets
{
    public interface IUserFiatWalletService : IBaseService<UserFiatWallet, Guid>
    {
    }
}
