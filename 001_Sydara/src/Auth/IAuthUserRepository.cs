/*
 * Finds a stored user by name; the sign-in handler treats null as an unknown user.
 */
namespace Sydara.Auth;

public interface IAuthUserRepository
{
    Task<AuthUserRecord?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default);
}
