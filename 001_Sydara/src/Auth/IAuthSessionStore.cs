/*
 * Keeps sign-in sessions, found by session id or by user key. CreateAsync returns the stored
 * record, which carries the new SessionId. The activity check, listing and revocation also accept
 * an optional database name, and cleanup takes a UTC cutoff.
 */
namespace Sydara.Auth;

public interface IAuthSessionStore
{
    Task<AuthSessionRecord> CreateAsync(AuthSessionCreateRequest request, CancellationToken cancellationToken = default);

    Task<bool> IsActiveAsync(string sessionId, string? databaseName = null, CancellationToken cancellationToken = default);

    Task TouchAsync(AuthSessionTouchRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AuthSessionRecord>> ListActiveByUserAsync(string userKey, string? databaseName = null, CancellationToken cancellationToken = default);

    Task RevokeAsync(string userKey, string sessionId, string? databaseName = null, CancellationToken cancellationToken = default);

    Task<int> CleanupExpiredAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default);
}
