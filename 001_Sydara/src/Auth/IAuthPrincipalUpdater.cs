/*
 * Swaps the principal the host holds for a new one.
 */
using System.Security.Claims;

namespace Sydara.Auth;

public interface IAuthPrincipalUpdater
{
    void ReplacePrincipal(ClaimsPrincipal principal);
}
