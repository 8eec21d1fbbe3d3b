/*
 * Exposes stored user fiat wallets through the generic BaseService keyed by Guid, adding no
 * behaviour beyond handing the database context and logger to the base.
 */
using Sydavo.Contracts.FiatWallets;
using Sydavo.Domains.FiatWallets;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.FiatWallets;

public class UserFiatWalletService : BaseService<UserFiatWallet, Guid, UserFiatWalletService>, IUserFiatWalletService
{
    public UserFiatWalletService(ApplicationDbContext dbContext, ILogger<UserFiatWalletService> logger) : base(dbContext, logger)
    {
    }
}
