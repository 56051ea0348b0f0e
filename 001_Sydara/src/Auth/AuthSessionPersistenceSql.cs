/*
 * Inserts one new auth session row and returns its generated id. The id is made in process before
 * the insert. Creation and last-seen times come from the database clock, while expiry comes from
 * the caller, so the stored timestamps and the expiry may come from different clocks.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Auth;

public static class AuthSessionPersistenceSql
{
    public static async Task<string> CreateSessionAsync(
        string connectionString,
        string userKey,
        int? userId,
        string username,
        string displayName,
        string authType,
        string? tokenId,
        string? databaseName,
        string? ipAddress,
        string? userAgent,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default)
    {
        // Format "N" gives 32 hex digits with no hyphens. The id is returned only after the insert
        // succeeds, so a failed insert surfaces as an exception rather than as an unsaved id.
        var sessionId = Guid.NewGuid().ToString("N");

        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        const string sql = """
            INSERT INTO dbo.sys_AuthSessions
                (SessionId, UserKey, UserId, Username, DisplayName, AuthType, TokenId, DatabaseName, IpAddress, UserAgent, CreatedAtUtc, LastSeenAtUtc, ExpiresAtUtc, RevokedAtUtc)
            VALUES
                (@SessionId, @UserKey, @UserId, @Username, @DisplayName, @AuthType, @TokenId, @DatabaseName, @IpAddress, @UserAgent, SYSUTCDATETIME(), SYSUTCDATETIME(), @ExpiresAtUtc, NULL);
            """;

        await conn.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        SessionId = sessionId,
                        UserKey = userKey,
                        UserId = userId,
                        Username = username,
                        DisplayName = displayName,
                        AuthType = authType,
                        TokenId = tokenId,
                        DatabaseName = databaseName,
                        IpAddress = ipAddress,
                        UserAgent = userAgent,
                        ExpiresAtUtc = expiresAtUtc.UtcDateTime
                    },
                    cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return sessionId;
    }
}
