/*
 * Turns the current HTTP request and signed-in principal into session create and touch requests.
 * Client IP comes from the connection. The user agent comes from an explicit override, then the
 * User-Agent header, then the principal's authentication type. User fields and the database name
 * come from principal lookups. The touch overloads all funnel into the one taking plain values,
 * which stamps the last-seen time with the current UTC clock unless told otherwise.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Sydara.Auth;

public static class AuthSessionRequestBuilder
{
    public const int DefaultExpiryDays = 7;

    /// <summary>
    /// Expiry is counted from now: with the default 7, a call at noon UTC gives noon UTC seven days
    /// later. Zero or negative days give a time at or before now.
    /// </summary>
    public static DateTimeOffset ResolveExpiresAtUtc(int lifetimeDays = DefaultExpiryDays)
        => DateTimeOffset.UtcNow.AddDays(lifetimeDays);

    public static AuthSessionCreateRequest BuildCreateRequest(
        HttpContext httpContext,
        ClaimsPrincipal principal,
        DateTimeOffset expiresAtUtc,
        string? tokenId = null,
        string? userAgentOverride = null,
        string? databaseNameOverride = null)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        ArgumentNullException.ThrowIfNull(principal);

        var ipAddress = ResolveIpAddress(httpContext);
        var userAgent = ResolveAgent(principal, httpContext, userAgentOverride);

        return new AuthSessionCreateRequest
        {
            UserKey = SydaraAuthSessionPrincipal.GetUserKey(principal),
            UserId = SydaraAuthSessionPrincipal.GetUserId(principal),
            Username = SydaraAuthSessionPrincipal.GetUsername(principal),
            DisplayName = SydaraAuthSessionPrincipal.GetDisplayName(principal),
            AuthType = principal.Identity?.AuthenticationType ?? "Cookies",
            TokenId = tokenId,
            DatabaseName = databaseNameOverride ?? SydaraAuthSessionPrincipal.GetDatabaseName(principal),
            IpAddress = ipAddress,
            UserAgent = userAgent,
            ExpiresAtUtc = expiresAtUtc
        };
    }

    /// <summary>
    /// Requires a principal, so the database name always comes from its lookup. The parameter order
    /// differs from the optional-principal overload below.
    /// </summary>
    public static AuthSessionTouchRequest BuildTouchRequest(
        string sessionId,
        HttpContext httpContext,
        ClaimsPrincipal principal,
        DateTimeOffset expiresAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(httpContext);
        ArgumentNullException.ThrowIfNull(principal);

        return BuildTouchRequest(
            sessionId,
            expiresAtUtc,
            ResolveIpAddress(httpContext),
            ResolveAgent(principal, httpContext),
            SydaraAuthSessionPrincipal.GetDatabaseName(principal));
    }

    public static AuthSessionTouchRequest BuildTouchRequest(
        HttpContext httpContext,
        string sessionId,
        DateTimeOffset expiresAtUtc,
        ClaimsPrincipal? principal = null,
        string? userAgentOverride = null)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        return BuildTouchRequest(
            sessionId,
            expiresAtUtc,
            ResolveIpAddress(httpContext),
            ResolveAgent(principal, httpContext, userAgentOverride),
            principal is null
                ? null
                : SydaraAuthSessionPrincipal.GetDatabaseName(principal));
    }

    public static AuthSessionTouchRequest BuildTouchRequest(
        string sessionId,
        DateTimeOffset expiresAtUtc,
        string? ipAddressOverride = null,
        string? userAgentOverride = null,
        string? databaseNameOverride = null,
        DateTimeOffset? lastSeenAtUtcOverride = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        return new AuthSessionTouchRequest
        {
            SessionId = sessionId,
            DatabaseName = databaseNameOverride,
            LastSeenAtUtc = lastSeenAtUtcOverride ?? DateTimeOffset.UtcNow,
            ExpiresAtUtc = expiresAtUtc,
            IpAddress = ipAddressOverride,
            UserAgent = userAgentOverride
        };
    }

    public static string? ResolveIpAddress(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        return httpContext.Connection.RemoteIpAddress?.ToString();
    }

    public static string? ResolveAgent(
        ClaimsPrincipal? principal,
        HttpContext httpContext,
        string? userAgentOverride = null)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        if (!string.IsNullOrWhiteSpace(userAgentOverride))
            return userAgentOverride;

        // A missing header reads as an empty string and several values are joined by commas, so
        // the whitespace check also covers the absent case.
        var headerAgent = httpContext.Request.Headers["User-Agent"].ToString();
        if (!string.IsNullOrWhiteSpace(headerAgent))
            return headerAgent;

        // Last resort; yields null when there is no principal or identity, so UserAgent may end up
        // null.
        return principal?.Identity?.AuthenticationType;
    }
}
