/*
 * Shapes for a user's loyalty summary, whose amounts are preformatted strings, and for listing the
 * fee percent of each payment method per loyalty level.
 */
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.Loyalties;

public class GetLoyaltyInformationDto
{
    public string FullName { get; set; }

    public LoyaltyLevel Level { get; set; }

    public string DailyDeposit { get; set; }

    public string DailyWithdraw { get; set; }

    public string DealVolume { get; set; }

    public string ToNextLevel { get; set; }
}

public class PaymentMethodOptionDto
{
    public PaymentMethod PaymentMethod { get; set; }

    public string Name { get; set; }

    public LoyaltyLevel Level { get; set; }

    public decimal FeePercent { get; set; }
}
