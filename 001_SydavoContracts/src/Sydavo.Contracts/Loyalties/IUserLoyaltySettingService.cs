/*
 * Service contract for UserLoyaltySetting entities keyed by Guid, adding nothing to IBaseService.
 */
using Sydavo.Domains.Loyalties;
using Sydavo.Pakages.Contracts;
using System;

namespace Sydavo.Contracts.Loyalties
{
    public interface IUserLoyaltySettingService : IBaseService<UserLoyaltySetting, Guid>
    {
    }
}
