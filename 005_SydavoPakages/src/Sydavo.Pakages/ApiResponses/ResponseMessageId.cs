/*
 * Constant user-facing messages used as exception texts; LoginRequired is also the default message
 * of UnauthorizedException.
 */
namespace Sydavo.Pakages.ApiResponses;

public static class ResponseMessageId
{
    public const string LoginRequired = "لطفا ابتدا وارد حساب کاربری خود شوید...";
    public const string LoginErrorUserNotLogin = "کاربر وارد سامانه نشده است...";
    public const string User_NotFound = "کاربر پیدا نشد...";
    public const string GetUserInfoFailed = "دریافت اطلاعات کاربر با خطا مواجه شد...";
    public const string DiscountCodeNotFound = "کد تخفیف پیدا نشد...";
    public const string DiscountKeyNotExist = "کد تخفیف وجود ندارد...";
    public const string InvalidDiscountCode = "کد تخفیف معتبر نیست...";
}
