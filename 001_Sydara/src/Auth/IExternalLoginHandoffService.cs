/*
 * Starts a Google sign-in and returns its result.
 */
namespace Sydara.Auth;

public interface IExternalLoginHandoffService
{
    Task<ExternalLoginResult> SignInWithGoogleAsync(CancellationToken cancellationToken = default);
}
