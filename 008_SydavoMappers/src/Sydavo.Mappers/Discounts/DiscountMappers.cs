/*
 * Copies discount fields one to one between the Discount entity and its DTOs, and a list is
 * converted item by item and materialised with ToList.
 */
using Sydavo.Domains.Discounts;
using Sydavo.Dtos.Discounts;

namespace Sydavo.Mappers.Discounts;

public static class DiscountMappers
{
    public static IEnumerable<GetDiscountDto> ToUserModel(this IEnumerable<Discount> discounts)
        => discounts.Select(c => c.ToUserModel()).ToList();

    public static GetDiscountDto ToUserModel(this Discount discount) => new()
    {
        Id = discount.Id,
        Title = discount.Title,
        Code = discount.Code,
        Model = discount.Model,
        UsageType = discount.UsageType,
        UrgeType = discount.UrgeType,
        PriceType = discount.PriceType,
        Value = discount.Value,
        StartDateTime = discount.StartDateTime,
        ExpireDateTime = discount.ExpireDateTime,
        MaxUsageCount = discount.MaxUsageCount,
        UsedCount = discount.UsedCount,
        DisplayOrder = discount.DisplayOrder
    };

    /// <summary>
    /// Id and UsedCount are not copied, so each keeps whatever default the Discount type gives it,
    /// and a request cannot set how often the code was used.
    /// </summary>
    public static Discount ToEntity(this CreateDiscountDto model) => new()
    {
        Title = model.Title,
        Code = model.Code,
        Model = model.Model,
        UsageType = model.UsageType,
        UrgeType = model.UrgeType,
        PriceType = model.PriceType,
        Value = model.Value,
        StartDateTime = model.StartDateTime,
        ExpireDateTime = model.ExpireDateTime,
        MaxUsageCount = model.MaxUsageCount,
        DisplayOrder = model.DisplayOrder
    };
}
