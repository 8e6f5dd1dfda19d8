namespace MelleVel.Core.IO;

using System;
using System.Security.Cryptography;

/// <summary>
/// SHA-256 helpers: hashes are 64 lowercase hex characters.
/// </summary>
public static class Sha256Hex
{
    /// <summary>The only accepted hash length.</summary>
    public const int Length = 64;

    /// <summary>Lowercase SHA-256 of <paramref name="data"/>.</summary>
    public static string Compute(byte[] data)
    {
        _ = data ?? throw new ArgumentNullException(nameof(data));
        using var sha = System.Security.Cryptography.SHA256.Create();
        return ToLowerHex(sha.ComputeHash(data));
    }

    /// <summary>True for a syntactically valid lowercase SHA-256.</summary>
    public static bool IsValid(string? text)
    {
        if (text == null || text.Length != Length)
        {
            return false;
        }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Uppercase hex is rejected, so string comparison of hashes can be ordinal.
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>True when <paramref name="expectedHex"/> is valid and <paramref name="data"/> hashes to it exactly.</summary>
    public static bool Matches(byte[] data, string? expectedHex)
    {
        // An invalid expected hash never matches, even before hashing.
        return IsValid(expectedHex) && string.Equals(Compute(data), expectedHex, StringComparison.Ordinal);
    }

    private static string ToLowerHex(byte[] bytes)
    {
        const string Digits = "0123456789abcdef";
        var chars = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // High nibble first: byte 0xAB becomes "ab".
            chars[i * 2] = Digits[bytes[i] >> 4];
            chars[i * 2 + 1] = Digits[bytes[i] & 0x0F];
        }
        return new string(chars);
    }
}
