/*
 * Display-name lookup for enum values.
 */
using System.Reflection;

namespace Sydavo.Pakages.Enums.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Falls back to ToString when the member has no EnumNamesAttribute or the value matches no
    /// named member.
    /// </summary>
    public static string GetPersianName(this Enum value) => GetNames(value)?.PersianName ?? value.ToString();

    public static string GetEnglishName(this Enum value) => GetNames(value)?.EnglishName ?? value.ToString();

    private static EnumNamesAttribute? GetNames(Enum value)
        => value.GetType().GetField(value.ToString())?.GetCustomAttribute<EnumNamesAttribute>();
}
