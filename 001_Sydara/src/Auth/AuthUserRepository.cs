/*
 * Looks up an active user by case-insensitive username in the auth database, then tries to fill
 * employee and group details from the application database. The auth query and the profile lookups
 * use separate connections. Any failure in the profile step is swallowed, so the lookup still
 * returns the auth row. When the profile lookup by username misses, it retries with the employee
 * id, which is fetched from the auth database if the first row lacked one.
 */
using Dapper;
using Sydara.Initialize;
using Microsoft.Data.SqlClient;

namespace Sydara.Auth;

public sealed class AuthUserRepository : IAuthUserRepository
{
    private readonly AuthDatabase _authDb;
    private readonly AppDatabase _appDb;

    public AuthUserRepository(AuthDatabase authDb, AppDatabase appDb)
    {
        _authDb = authDb;
        _appDb = appDb;
    }

    public async Task<AuthUserRecord?> GetByUsernameAsync(
        string username,
        CancellationToken cancellationToken = default)
    {
        using var conn = _authDb.CreateConnection();
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The inner joins exclude users with no linked database row. When a user has several
        // links, ORDER BY d.Id with TOP 1 picks the lowest database id, so the single-row read
        // never sees duplicates.
        const string sql = """
            SELECT TOP 1 u.UserId, u.Username, u.DisplayName, u.Email, u.PasswordHash, u.PasswordSalt
            , ud.DatabaseId, d.DataSource, d.InitialCatalog, ud.EmpId
            FROM Users u
                INNER JOIN UserDatabases ud ON ud.UserId = u.UserId
                INNER JOIN Databases d ON ud.DatabaseId = d.Id 
            WHERE u.IsActive = 1 AND LOWER(u.Username) = LOWER(@Username)
            ORDER BY d.Id
            """;

        var user = await conn.QuerySingleOrDefaultAsync<AuthUserRecord>(
                new CommandDefinition(sql, new { Username = username }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // Unknown or inactive usernames return null without touching the application database.
        if (user is null)
            return null;

        await TryHydrateEmployeeProfileFromAppDatabaseAsync(user, cancellationToken).ConfigureAwait(false);
        return user;
    }

    private async Task TryHydrateEmployeeProfileFromAppDatabaseAsync(
        AuthUserRecord user,
        CancellationToken cancellationToken)
    {
        // The profile lookup is skipped when the linked database row has no server or catalog
        // name.
        if (string.IsNullOrWhiteSpace(user.DataSource) || string.IsNullOrWhiteSpace(user.InitialCatalog))
            return;

        try
        {
            await using var appConn = _appDb.CreateConnection("authHydrateEmployeeProfile");
            await appConn.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Matches sys_User.UserID against the given value case-insensitively. The same text
            // serves both the username try and the employee id retry.
            const string profileSql = """
                SELECT TOP 1
                    u.EmpID AS EmpId,
                    u.EmpID AS EmpFullName,
                    u.GroupID AS GroupId,
                    g.GroupName,
                    g.GroupType
                FROM dbo.sys_User u
                LEFT JOIN dbo.sys_GroupUser g ON g.GroupID = u.GroupID
                WHERE LOWER(u.UserID) = LOWER(@Username)
                """;

            var profile = await appConn.QuerySingleOrDefaultAsync<EmployeeProfileRow>(
                    new CommandDefinition(
                        profileSql,
                        new { Username = user.Username },
                        cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            if (profile is null)
            {
                var empId = user.EmpId;
                if (string.IsNullOrWhiteSpace(empId))
                    empId = await TryGetAuthEmpIdAsync(user.Username, cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(empId))
                {
                    profile = await appConn.QuerySingleOrDefaultAsync<EmployeeProfileRow>(
                            new CommandDefinition(
                                profileSql,
                                new { Username = empId },
                                cancellationToken: cancellationToken))
                        .ConfigureAwait(false);
                }
            }

            // When neither try matches, the auth row's fields, including its EmpId, stay
            // unchanged.
            if (profile is null)
                return;

            // A found profile overwrites EmpId, even with null.
            user.EmpId = profile.EmpId;
            user.EmpFullName = profile.EmpFullName;
            user.GroupId = profile.GroupId;
            user.GroupName = profile.GroupName;
            user.GroupType = profile.GroupType;
        }
        catch (Exception)
        {
            // Profile hydration is best-effort.
        }
    }

    /// <summary>
    /// Reads the first linked employee id, taken from the row with the lowest DatabaseId. Unlike
    /// the main query, it does not require a matching Databases row.
    /// </summary>
    private async Task<string?> TryGetAuthEmpIdAsync(string username, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(username))
            return null;

        await using var conn = _authDb.CreateConnection();
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        const string sql = """
            SELECT TOP 1 NULLIF(LTRIM(RTRIM(ud.EmpId)), '')
            FROM Users u
            INNER JOIN UserDatabases ud ON ud.UserId = u.UserId
            WHERE u.IsActive = 1 AND LOWER(u.Username) = LOWER(@Username)
            ORDER BY ud.DatabaseId
            """;

        return await conn.QuerySingleOrDefaultAsync<string?>(
                new CommandDefinition(sql, new { Username = username }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    private sealed class EmployeeProfileRow
    {
        public string? EmpId { get; set; }
        public string? EmpFullName { get; set; }
        public int? GroupId { get; set; }
        public string? GroupName { get; set; }
        public int? GroupType { get; set; }
    }
}
