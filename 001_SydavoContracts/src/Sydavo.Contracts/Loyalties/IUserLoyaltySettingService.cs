using Sydavo.Domains.Loyalties;
using Sydavo.Pakages.Contracts;

namespace Sydavo.Contracts.Loyalties;

public interface IUserLoyaltySettingService : IBaseService<UserLoyaltySetting, Guid>
{
}
