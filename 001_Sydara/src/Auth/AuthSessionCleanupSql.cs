/*
 * Deletes session rows whose expiry, or revocation time, falls before a caller-given cutoff and
 * returns how many were removed. The table check, the delete and the count run as one SQL batch on
 * a fresh connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Auth;

public static class AuthSessionCleanupSql
{
    public static async Task<int> CleanupIfTableExistsAsync(
        string connectionString,
        DateTimeOffset cutoffUtc,
        CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A missing table yields 0 instead of a SQL error, so cleanup against a database without
        // the table does nothing.
        const string sql = """
            IF OBJECT_ID(N'dbo.sys_AuthSessions', N'U') IS NULL
            BEGIN
                SELECT CAST(0 AS INT);
                RETURN;
            END;

            DELETE FROM dbo.sys_AuthSessions
            WHERE ExpiresAtUtc < @CutoffUtc
               OR (RevokedAtUtc IS NOT NULL AND RevokedAtUtc < @CutoffUtc);

            SELECT CAST(@@ROWCOUNT AS INT);
            """;

        return await conn.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    sql,
                    new { CutoffUtc = cutoffUtc.UtcDateTime },
                    cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }
}
