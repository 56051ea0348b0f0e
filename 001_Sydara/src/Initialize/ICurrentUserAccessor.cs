/*
 * Gives the current ClaimsPrincipal, which may be null when absent.
 */
using System.Security.Claims;

namespace Sydara.Initialize;

public interface ICurrentUserAccessor
{
    ClaimsPrincipal? User { get; }
}
