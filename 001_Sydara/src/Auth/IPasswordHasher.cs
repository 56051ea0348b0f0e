/*
 * Hashes a password with a base64 salt and verifies it against a stored hash.
 */
namespace Sydara.Auth;

public interface IPasswordHasher
{
    bool Verify(string password, string storedHash, string passwordSaltBase64);

    string ComputeHash(string password, string passwordSaltBase64);
}
