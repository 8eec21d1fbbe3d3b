/*
 * Discount-related enums; most members carry Persian and English display names through
 * EnumNamesAttribute.
 */
namespace Sydavo.Pakages.Enums;

public enum EnumGroups
{
    /// <summary>
    /// EnumGroups starts at 1, while the other enums here start at 0; reordering members changes
    /// their numeric values.
    /// </summary>
    DiscountModel = 1,
    DiscountUsageType,
    DiscountUrge,
    DiscountPriceType
}

public enum DiscountModelEnum
{
    [EnumNames("مبلغی", "Financial")] Financial,
    [EnumNames("درصدی", "Percentage")] Percentage
}

public enum DiscountUsageType
{
    [EnumNames("همه کاربران", "All users")] AllUsers,
    [EnumNames("کاربران ویژه", "Special users")] SpecialUsers
}

public enum DiscountUrgeType
{
    [EnumNames("تخفیف نقدی", "Cash discount")] CashDiscount,
    [EnumNames("مناسبتی", "Occasional")] Occasional
}

public enum DiscountPriceType
{
    [EnumNames("همه ارزها", "All goods")] AllGood,
    [EnumNames("ارز خاص", "Specific good")] SpecificGood
}
