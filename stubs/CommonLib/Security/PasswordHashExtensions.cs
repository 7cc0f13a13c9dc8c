// Replaces the ToPasswordHash extension of the maker's CommonLib (stub): a SHA-256 hex digest.
using System.Security.Cryptography;
using System.Text;

namespace CommonLib.Security;

public static class PasswordHashExtensions
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, so the secret itself never leaves the device.
    /// </summary>
    public static string ToPasswordHash(this string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
