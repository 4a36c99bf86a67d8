/*
 * Hash turns the UTF-8 bytes of a password into a 32-character lowercase hex MD5 digest. Verify
 * rehashes the password and compares the result with a stored digest in constant time, treating
 * empty input on either side as a mismatch.
 */
using System.Security.Cryptography;
using System.Text;

namespace EasyGeneratePaper.Services.Common;

/// <summary>与服务端存储格式对齐的密码哈希算法（MD5 小写十六进制摘要）。</summary>
public static class PasswordHasher
{
    /// <summary>
    /// "x2" writes each byte as two lowercase hex digits, so the 16 digest bytes give 32
    /// characters.
    /// </summary>
    private const string HexFormat = "x2";

    public static string Hash(string password)
    {
        var sb = new StringBuilder(32);
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(password));
        foreach (var b in hash)
        {
            sb.Append(b.ToString(HexFormat));
        }
        return sb.ToString();
    }

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
        {
            return false;
        }
        var computed = Hash(password);
        // Both sides are trimmed and upper-cased, so a stored digest in upper case or padded with
        // whitespace still matches. FixedTimeEquals returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(computed.Trim().ToUpperInvariant()),
            Encoding.UTF8.GetBytes(storedHash.Trim().ToUpperInvariant()));
    }
}
