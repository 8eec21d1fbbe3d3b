/*
 * Attribute that gives an enum member a Persian and an English display name, which EnumExtensions
 * reads back.
 */
namespace Sydavo.Pakages.Enums;

[AttributeUsage(AttributeTargets.Field)]
public class EnumNamesAttribute : Attribute
{
    public EnumNamesAttribute(string persianName, string englishName)
    {
        PersianName = persianName;
        EnglishName = englishName;
    }

    public string PersianName { get; }

    public string EnglishName { get; }
}

public static class EnumHelper
{
    /// <summary>
    /// The argument is ignored and serves only so that T can be inferred.
    /// </summary>
    public static IEnumerable<T> GetAllItems<T>(T _) where T : struct, Enum => Enum.GetValues<T>();
}
