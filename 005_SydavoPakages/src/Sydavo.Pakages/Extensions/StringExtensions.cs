/*
 * String helpers for lowercase SHA-256 hex, Persian-calendar dates and filling URL templates.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Sydavo.Pakages.Extensions;

public static class StringExtensions
{
    public static string ToSHA256(this string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLower();

    public static string ToPersianDateString(this DateTime dateTime)
    {
        var calendar = new PersianCalendar();
        // Persian calendar in yyyy/MM/dd form, zero-padded.
        return $"{calendar.GetYear(dateTime):0000}/{calendar.GetMonth(dateTime):00}/{calendar.GetDayOfMonth(dateTime):00}";
    }

    /// <summary>
    /// Replaces every "{nationalCode}" placeholder with the value, and a null template stays null;
    /// the other Parse methods do the same with their own placeholders.
    /// </summary>
    public static string? ParseNationalCodeParameter(this string? path, string value) => path?.Replace("{nationalCode}", value);

    public static string? ParseMobileNumberParameter(this string? path, string value) => path?.Replace("{mobileNumber}", value);

    public static string? ParseBirthDateParameter(this string? path, string value) => path?.Replace("{birthDate}", value);

    public static string? ParseCardNumberParameter(this string? path, string value) => path?.Replace("{cardNumber}", value);

    public static string? ParseIbanNumberParameter(this string? path, string value) => path?.Replace("{iban}", value);
}
