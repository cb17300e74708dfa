/*
 * Computes MD5 digests as lowercase hexadecimal, either of raw bytes or of a string's UTF-8
 * encoding.
 */
using System.Security.Cryptography;
using System.Text;

namespace Hint.Common.Security.Hashing;

public static class HashHelper
{
    public static string Md5(byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        var hash = MD5.HashData(buffer);
        return ToHexLower(hash);
    }

    public static string Md5OfUtf8(string value)
    {
        // Null, empty or whitespace-only strings throw instead of being hashed.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var buffer = Encoding.UTF8.GetBytes(value);
        return Md5(buffer);
    }

    private static string ToHexLower(byte[] hash)
    {
        // Each byte becomes two hex digits, so a 16-byte MD5 digest yields 32 characters.
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));

        return sb.ToString();
    }
}
