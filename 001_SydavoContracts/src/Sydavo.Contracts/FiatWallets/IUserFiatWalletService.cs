using Sydavo.Domains.FiatWallets;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.FiatWallets;

public interface IUserFiatWalletService : IBaseService<UserFiatWallet, Guid>
{
}
