/*
 * Stores login sessions in sys_AuthSessions and opens one connection per call on the database
 * named in that call. CreateAsync inserts a row with a fresh id. IsActiveAsync and
 * ListActiveByUserAsync treat a row as live only while RevokedAtUtc is null and ExpiresAtUtc is
 * later than the database server's UTC clock. TouchAsync moves last-seen and expiry forward on
 * unrevoked rows. RevokeAsync stamps the revocation time. Text values pass through Trim and
 * expiries through NormalizeExpiry before they reach SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Auth;
public sealed class WebApiAuthSessionStore : IAuthSessionStore
{
    /// <summary>
    /// Lower bound applied to every stored expiry by NormalizeExpiry.
    /// </summary>
    static readonly DateTimeOffset SqlMinDateTimeOffset = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private AppDatabase _appDb;

    public WebApiAuthSessionStore(AppDatabase appDb) => _appDb = appDb;

    public async Task<AuthSessionRecord> CreateAsync(AuthSessionCreateRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var now = DateTimeOffset.UtcNow;
        // SessionId is a new Guid written as 32 hex digits with no hyphens. Created and last-seen
        // share the same instant, and the session starts unrevoked.
        var session = new AuthSessionRecord
        {
            SessionId = Guid.NewGuid().ToString("N"),
            UserKey = request.UserKey,
            UserId = request.UserId,
            Username = request.Username,
            DisplayName = request.DisplayName,
            AuthType = request.AuthType,
            TokenId = Trim(request.TokenId, 256),
            DatabaseName = Trim(request.DatabaseName, 256),
            IpAddress = Trim(request.IpAddress, 128),
            UserAgent = Trim(request.UserAgent, 1024),
            CreatedAtUtc = now,
            LastSeenAtUtc = now,
            ExpiresAtUtc = NormalizeExpiry(request.ExpiresAtUtc),
            RevokedAtUtc = null
        };

        // The connection is picked with the session's already trimmed DatabaseName.
        await using var conn = _appDb.CreateConnection("authSessionStoreCreate", session.DatabaseName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Dapper binds each @name parameter to the session property of the same name.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO dbo.sys_AuthSessions
                (SessionId, UserKey, UserId, Username, DisplayName, AuthType, TokenId, DatabaseName, IpAddress, UserAgent, CreatedAtUtc, LastSeenAtUtc, ExpiresAtUtc, RevokedAtUtc)
            VALUES
                (@SessionId, @UserKey, @UserId, @Username, @DisplayName, @AuthType, @TokenId, @DatabaseName, @IpAddress, @UserAgent, @CreatedAtUtc, @LastSeenAtUtc, @ExpiresAtUtc, @RevokedAtUtc);
            """,
            session,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // The returned object is the one inserted, so callers see the trimmed and normalized
        // values.
        return session;
    }

    public async Task<bool> IsActiveAsync(
        string sessionId,
        string databaseName = null,
        CancellationToken cancellationToken = default)
    {
        // A blank id counts as inactive without querying.
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;

        await using var conn = _appDb.CreateConnection("authSessionStoreIsActive", databaseName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Expiry is checked against the database clock, not the application clock.
        var count = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT COUNT(1)
            FROM dbo.sys_AuthSessions
            WHERE SessionId = @SessionId
              AND RevokedAtUtc IS NULL
              AND ExpiresAtUtc > SYSUTCDATETIME();
            """,
            new { SessionId = sessionId }, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);

        return count > 0;
    }

    public async Task TouchAsync(AuthSessionTouchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null request throws, while a blank session id is silently ignored.
        if (string.IsNullOrWhiteSpace(request.SessionId))
            return;

        // Times are sent as UTC DateTime values. For example, an expiry at 10:00 at offset +07:00
        // is stored as 03:00.
        var param = new
        {
            request.SessionId,
            LastSeenAtUtc = request.LastSeenAtUtc.UtcDateTime,
            ExpiresAtUtc = NormalizeExpiry(request.ExpiresAtUtc).UtcDateTime,
            IpAddress = Trim(request.IpAddress, 128),
            UserAgent = Trim(request.UserAgent, 1024)
        };

        await using var conn = _appDb.CreateConnection("authSessionStoreTouch", request.DatabaseName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Trim turns blank text into null, so COALESCE keeps the stored IP and user agent when the
        // touch has none. Revoked rows are not extended.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE dbo.sys_AuthSessions
            SET LastSeenAtUtc = @LastSeenAtUtc,
                ExpiresAtUtc = @ExpiresAtUtc,
                IpAddress = COALESCE(@IpAddress, IpAddress),
                UserAgent = COALESCE(@UserAgent, UserAgent)
            WHERE SessionId = @SessionId
              AND RevokedAtUtc IS NULL;
            """,
            param,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AuthSessionRecord>> ListActiveByUserAsync(
        string userKey,
        string databaseName = null,
        CancellationToken cancellationToken = default)
    {
        await using var conn = _appDb.CreateConnection("authSessionStoreList", databaseName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The most recently seen session comes first.
        var rows = await conn.QueryAsync<AuthSessionRecord>(new CommandDefinition(
            """
            SELECT SessionId, UserKey, UserId, Username, DisplayName, AuthType, TokenId, DatabaseName, IpAddress, UserAgent, CreatedAtUtc, LastSeenAtUtc, ExpiresAtUtc, RevokedAtUtc
            FROM dbo.sys_AuthSessions
            WHERE UserKey = @UserKey
              AND RevokedAtUtc IS NULL
              AND ExpiresAtUtc > SYSUTCDATETIME()
            ORDER BY LastSeenAtUtc DESC;
            """,
            new { UserKey = userKey }, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);

        return rows.ToList();
    }

    public async Task RevokeAsync(
        string userKey,
        string sessionId,
        string databaseName = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        await using var conn = _appDb.CreateConnection("authSessionStoreRevoke", databaseName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both the user key and the session id must match, so another user's session is left
        // alone. A row already revoked keeps its first revocation time.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE dbo.sys_AuthSessions
            SET RevokedAtUtc = SYSUTCDATETIME()
            WHERE UserKey = @UserKey
              AND SessionId = @SessionId
              AND RevokedAtUtc IS NULL;
            """,
            new { UserKey = userKey, SessionId = sessionId }, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<int> CleanupExpiredAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default)
    {
        // The connection is never opened here. Only its connection string is handed to the cleanup
        // helper, and no database name is given.
        using var conn = _appDb.CreateConnection("authSessionStoreCleanup");
        return await AuthSessionCleanupSql.CleanupIfTableExistsAsync(conn.ConnectionString, cutoffUtc, cancellationToken).ConfigureAwait(false);
    }

    private static DateTimeOffset NormalizeExpiry(DateTimeOffset expiry)
    {
        // The comparison is by UTC instant. For example, a default DateTimeOffset in year 1
        // becomes midnight on 1 January 1900 UTC.
        if (expiry < SqlMinDateTimeOffset)
            return SqlMinDateTimeOffset;

        return expiry.ToUniversalTime();
    }

    /// <summary>
    /// Null or blank text gives null, and longer text is cut after trimming. For example, "  abcdef
    /// " with maxLength 4 gives "abcd".
    /// </summary>
    private static string Trim(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
