/*
 * Reads and rewrites the claims that identify a signed-in session: user id, name, display name,
 * active database and session id. Every reader goes through FindClaimValue, which takes the first
 * claim of a matching type across all identities, ignoring case. The readers fall back through
 * several claim types and return a fixed placeholder or null when nothing usable is found.
 */
using System.Security.Claims;
using Microsoft.Extensions.Primitives;

namespace Sydara.Auth;

public static class SydaraAuthSessionPrincipal
{
    public static ClaimsPrincipal WithSessionId(ClaimsPrincipal principal, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(principal);
        // A blank session id, or a principal with no authenticated identity, returns the input
        // instance unchanged.
        if (string.IsNullOrWhiteSpace(sessionId)) return principal;
        var current = principal.Identities.FirstOrDefault(i => i.IsAuthenticated);
        if (current is null) return principal;
        // Any earlier SessionId claim is removed first so only one remains. The rebuilt identity
        // keeps the original authentication type and name and role claim types, so Identity.Name
        // resolves as before.
        var claims = current.Claims
            .Where(c => !string.Equals(c.Type, "SessionId", StringComparison.OrdinalIgnoreCase))
            .ToList();
        claims.Add(new Claim("SessionId", sessionId));
        var identity = new ClaimsIdentity(claims, current.AuthenticationType, current.NameClaimType, current.RoleClaimType);
        return new ClaimsPrincipal(identity);
    }

    public static string? GetSessionId(ClaimsPrincipal principal) => FindClaimValue(principal, "SessionId");

    /// <summary>Active database name (providerKey) from claims.</summary>
    public static string? GetDatabaseName(ClaimsPrincipal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        var explicitName = FindClaimValue(principal, "InitialCatalog");
        // InitialCatalog wins over the older "Database" claim; both values are trimmed.
        if (!string.IsNullOrWhiteSpace(explicitName)) return explicitName.Trim();
        var fromDatabaseClaim = FindClaimValue(principal, "Database");
        return string.IsNullOrWhiteSpace(fromDatabaseClaim) ? null : fromDatabaseClaim.Trim();
    }

    public static int? GetUserId(ClaimsPrincipal principal)
    {
        var raw = FindClaimValue(principal, "UserId")
                  ?? FindClaimValue(principal, "Id")
                  ?? FindClaimValue(principal, ClaimTypes.NameIdentifier);
        // Only positive integers count, so "0", "-3" or "abc" give null.
        return int.TryParse(raw, out var id) && id > 0 ? id : null;
    }

    public static string GetUserKey(ClaimsPrincipal principal)
    {
        // The ?? chain falls through only when a claim is missing. A UserId claim whose value is
        // blank stops the chain and yields "anonymous".
        var raw = FindClaimValue(principal, "UserId")
                  ?? FindClaimValue(principal, "Id")
                  ?? FindClaimValue(principal, ClaimTypes.NameIdentifier)
                  ?? FindClaimValue(principal, "Username")
                  ?? principal.Identity?.Name;
        // The key is trimmed and lowercased, so " U42 " becomes "u42".
        return string.IsNullOrWhiteSpace(raw) ? "anonymous" : raw.Trim().ToLowerInvariant();
    }

    public static string GetUsername(ClaimsPrincipal principal)
    {
        var raw = FindClaimValue(principal, "Username") ?? principal.Identity?.Name;
        return string.IsNullOrWhiteSpace(raw) ? "unknown" : raw.Trim();
    }

    public static string GetDisplayName(ClaimsPrincipal principal)
    {
        var raw = FindClaimValue(principal, "DisplayName")
                  ?? principal.Identity?.Name
                  ?? FindClaimValue(principal, "Username");
        return string.IsNullOrWhiteSpace(raw) ? "unknown" : raw.Trim();
    }

    private static string? FindClaimValue(ClaimsPrincipal principal, string claimType) =>
        principal.Claims.FirstOrDefault(c => string.Equals(c.Type, claimType, StringComparison.OrdinalIgnoreCase))?.Value;
}
