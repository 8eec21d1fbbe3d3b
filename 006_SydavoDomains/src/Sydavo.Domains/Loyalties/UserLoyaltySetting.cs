/*
 * Stores a user's loyalty level and fee percentage.
 */
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;

namespace Sydavo.Domains.Loyalties;

/// <summary>
/// تنظیمات وفاداری کاربر؛ شناسه آن همان شناسه کاربر است
/// </summary>
public class UserLoyaltySetting : BaseEntity<Guid>
{
    public LoyaltyLevel Level { get; private set; }

    public decimal FeePercent { get; private set; }

    public static UserLoyaltySetting Create(Guid userId, LoyaltyLevel level, decimal feePercent) => new()
    {
        Id = userId,
        Level = level,
        FeePercent = feePercent
    };

    /// <summary>
    /// FeePercent is a percentage: a price of 1,250,000 at 0.5 gives 6,250. Decimal Math.Round
    /// rounds halves to even, so 0.5 becomes 0 and 1.5 becomes 2.
    /// </summary>
    public decimal CalculateFee(decimal price) => Math.Round(price * FeePercent / 100);
}
