using Sydavo.Pakages.Entities;

namespace Sydavo.Domains.Banks;

/// <summary>
/// A bank and the card-number prefixes that identify it.
/// </summary>
public class Bank : BaseEntity<int>
{
    public string Name { get; private set; }

    public List<BankCardFormat> CardFormats { get; private set; } = new();

    /// <summary>
    /// Each prefix becomes one BankCardFormat; with no prefixes the list is empty.
    /// </summary>
    public static Bank Create(string name, params string[] cardPrefixes) => new()
    {
        Name = name,
        CardFormats = cardPrefixes.Select(c => new BankCardFormat { Value = c }).ToList()
    };
}

public class BankCardFormat
{
    public string Value { get; set; }
}
