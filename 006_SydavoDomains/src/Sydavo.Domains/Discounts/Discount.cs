/*
 * A discount code with its type, validity window and usage limits. It can check whether it is
 * usable and work out the amount it takes off a price.
 */
using Sydavo.Pakages.Entities;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Exceptions;

namespace Sydavo.Domains.Discounts;

public class Discount : BaseEntity<Guid>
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

    public int UsedCount { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// The checks run in order, so the first failing rule decides the message.
    /// </summary>
    public void ValidateDiscountCode()
    {
        if (IsDeleted || !Published)
            throw new BadRequestException("این کد تخفیف فعال نیست...");

        // A null StartDateTime or ExpireDateTime compares false, so that bound does not apply.
        if (StartDateTime > DateTime.Now)
            throw new BadRequestException("زمان استفاده از این کد تخفیف هنوز نرسیده است...");

        if (ExpireDateTime < DateTime.Now)
            throw new BadRequestException("این کد تخفیف منقضی شده است...");

        // A MaxUsageCount of 0 means no usage limit.
        if (MaxUsageCount > 0 && UsedCount >= MaxUsageCount)
            throw new BadRequestException("ظرفیت استفاده از این کد تخفیف تمام شده است...");
    }

    /// <summary>
    /// A Financial discount is capped at the price, so Value 50000 on a price of 30000 gives 30000.
    /// A Percentage discount uses banker's rounding, so 10 percent of 1005 is 100.5, which rounds
    /// to 100.
    /// </summary>
    public decimal Calculate(decimal price)
        => Model == DiscountModelEnum.Financial ? Math.Min(Value, price) : Math.Round(price * Value / 100);
}
