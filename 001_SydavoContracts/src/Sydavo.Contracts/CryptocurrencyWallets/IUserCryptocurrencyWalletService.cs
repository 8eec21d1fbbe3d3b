/*
 * Extends IBaseService for UserCryptocurrencyWallet entities keyed by Guid with an asynchronous
 * delete that takes a wallet id, a user id and an address together.
 */
using Sydavo.Domains.CryptocurrencyWallets;
using Sydavo.Pakages.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavo.Contracts.CryptocurrencyWallets
{
    public interface IUserCryptocurrencyWalletService : IBaseService<UserCryptocurrencyWallet, Guid>
    {
        Task DeleteWalletAddressAsync(Guid id, Guid userId, string address, CancellationToken cancellationToken);

    }
}
