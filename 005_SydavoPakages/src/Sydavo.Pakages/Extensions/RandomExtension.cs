/*
 * Random strings drawn from a cryptographic generator.
 */
using System.Security.Cryptography;

namespace Sydavo.Pakages.Extensions;

public static class RandomExtension
{
    private const string Digits = "0123456789";
    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// For example, RandomString(6, true) returns six digits.
    /// </summary>
    public static string RandomString(int length, bool onlyDigits = false)
        => RandomNumberGenerator.GetString(onlyDigits ? Digits : Characters, length);
}
