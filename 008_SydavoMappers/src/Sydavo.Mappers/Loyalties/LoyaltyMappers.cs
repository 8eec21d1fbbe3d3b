/*
 * Builds one payment option from a user's loyalty setting: the method and its Persian name come
 * from the argument, and the level and fee percent come from the setting.
 */
using Sydavo.Domains.Loyalties;
using Sydavo.Dtos.Loyalties;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Enums.Extensions;

namespace Sydavo.Mappers.Loyalties;

public static class LoyaltyMappers
{
    public static PaymentMethodOptionDto ToPaymentMethodOptionUserModel(this UserLoyaltySetting setting,
        PaymentMethod paymentMethod) => new()
    {
        PaymentMethod = paymentMethod,
        Name = paymentMethod.GetPersianName(),
        Level = setting.Level,
        FeePercent = setting.FeePercent
    };
}
