using Sydara.Auth;

namespace Sydara.Application.Services.Auth;

/// <summary>Signs a user in with user name and password on a host that holds the principal itself (desktop).</summary>
public interface ICredentialSignInHandler
{
    Task<CredentialSignInResult> SignInAsync(string username, string password, bool rememberMe, CancellationToken cancellationToken = default);
}
