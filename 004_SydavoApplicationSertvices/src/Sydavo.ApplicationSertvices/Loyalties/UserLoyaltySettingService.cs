/*
 * Exposes stored user loyalty settings through the generic BaseService keyed by Guid, adding no
 * behaviour of its own beyond passing the database context and logger on.
 */
using Sydavo.Contracts.Loyalties;
using Sydavo.Domains.Loyalties;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.Loyalties;

public class UserLoyaltySettingService : BaseService<UserLoyaltySetting, Guid, UserLoyaltySettingService>, IUserLoyaltySettingService
{
    public UserLoyaltySettingService(ApplicationDbContext dbContext, ILogger<UserLoyaltySettingService> logger) : base(dbContext, logger)
    {
    }
}
