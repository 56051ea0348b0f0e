/*
 * Verify recomputes the hash and compares it exactly. Every failure path, including an empty hash,
 * counts as a mismatch.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sydara.Auth;

/// <summary>
/// Desktop login: password:[base64Salt] → SHA-256 → base64, compared to Users.PasswordHash.
/// </summary>
public sealed class DesktopSha256PasswordHasher : IPasswordHasher
{
    public string ComputeHash(string password, string passwordSaltBase64)
    {
        try
        {
            // The salt string is used as given and is not decoded: for password "abc" and salt
            // "S", the hashed text is "abc:[S]".
            if (string.IsNullOrEmpty(password) || passwordSaltBase64 is null)
                return "";

            var combined = $"{password}:[{passwordSaltBase64}]";
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            return Convert.ToBase64String(bytes);
        }
        catch
        {
            return "";
        }
    }

    public bool Verify(string password, string storedHash, string passwordSaltBase64)
    {
        // Only the stored hash is trimmed; case and every other character must match exactly.
        if (string.IsNullOrEmpty(storedHash))
            return false;

        var computed = ComputeHash(password, passwordSaltBase64);
        if (string.IsNullOrEmpty(computed))
            return false;

        return string.Equals(
            computed,
            storedHash.Trim(),
            StringComparison.Ordinal);
    }
}
