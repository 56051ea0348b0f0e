using System.Security.Claims;

namespace Sydara.Auth;

/// <summary>Default no-op when the host does not need principal correction after bind.</summary>
public sealed class NullAuthPrincipalUpdater : IAuthPrincipalUpdater
{
    /// <summary>
    /// Does nothing, so callers keep the principal they already hold.
    /// </summary>
    public void ReplacePrincipal(ClaimsPrincipal principal)
    {
    }
}
