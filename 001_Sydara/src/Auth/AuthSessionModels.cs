/*
 * Plain data carriers for auth sessions. A create request holds what a new session row needs. A
 * touch request holds the sliding fields (last seen, expiry, client IP and agent) for an existing
 * session id. A record mirrors a stored row. None of them holds logic; the request builder fills
 * both request types from an HTTP context and a principal.
 */
namespace Sydara.Auth;

public sealed class AuthSessionCreateRequest
{
    public int? UserId { get; set; }
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AuthType { get; set; } = "";
    public string? TokenId { get; set; }
    public string? DatabaseName { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class AuthSessionTouchRequest
{
    public string SessionId { get; set; } = "";
    public string? DatabaseName { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}

public sealed class AuthSessionRecord
{
    public string SessionId { get; set; } = "";
    public string UserKey { get; set; } = "";
    public int? UserId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AuthType { get; set; } = "";
    public string? TokenId { get; set; }
    public string? DatabaseName { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Null means the session was not revoked; cleanup deletes rows revoked before its cutoff.
    /// </summary>
    public DateTimeOffset? RevokedAtUtc { get; set; }
}
