/*
 * Verifies passwords against SHA-512 hashes. Each hash is built from the password text joined with
 * the salt text, Base64-encoded, cut to 86 characters, and compared in fixed time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Sydara.Auth;
/// <summary>
/// Backward-compatible SHA-512 hasher for imported legacy databases
/// </summary>
public sealed class Sha512PasswordHasher : IPasswordHasher
{
    public bool Verify(string password, string storedHash, string passwordSaltBase64)
    {
        if (string.IsNullOrWhiteSpace(storedHash))
            return false;

        string computedHash = ComputeHash(password, passwordSaltBase64);
        string expectedHash = storedHash.Trim();

        // SHA-512 gives 64 bytes, which is 88 Base64 characters whose last two are padding.
        // Cutting to 86 keeps the data characters. A shorter stored hash is matched against the
        // same-length prefix of the computed one.
        if (expectedHash.Length >= 86)
            return HashEquals(computedHash, expectedHash[..86]);

        return HashEquals(computedHash[..expectedHash.Length], expectedHash);
    }

    private static bool HashEquals(string left, string right)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    public string ComputeHash(string password, string passwordSaltBase64)
    {
        using var sha512 = SHA512.Create();
        // The salt string is appended as text and not Base64-decoded.
        return Convert.ToBase64String(sha512.ComputeHash(Encoding.UTF8.GetBytes(password + passwordSaltBase64)))[..86];
    }
}
