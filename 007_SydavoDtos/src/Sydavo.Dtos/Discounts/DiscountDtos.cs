/*
 * Fields for defining a discount code: its model, usage, urge and price types, value, optional
 * validity window and usage cap. The read shape adds Id and UsedCount.
 */
using Sydavo.Pakages.Enums;

namespace Sydavo.Dtos.Discounts;

public class CreateDiscountDto
{
    public string Title { get; set; }

    public string Code { get; set; }

    public DiscountModelEnum Model { get; set; }

    public DiscountUsageType UsageType { get; set; }

    public DiscountUrgeType UrgeType { get; set; }

    public DiscountPriceType PriceType { get; set; }

    public decimal Value { get; set; }

    public DateTime? StartDateTime { get; set; }

    public DateTime? ExpireDateTime { get; set; }

    public int MaxUsageCount { get; set; }

    public int DisplayOrder { get; set; }
}

public class GetDiscountDto : CreateDiscountDto
{
    public Guid Id { get; set; }

    public int UsedCount { get; set; }
}
