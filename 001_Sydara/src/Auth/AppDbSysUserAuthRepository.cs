/*
 * Fetches one login record by user ID for authentication. Each call opens its own connection from
 * the shared database factory, runs one parameterized query and maps the aliased columns onto the
 * record by name.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Auth;

/// <summary>
/// Looks up users from <c>sys_User</c> joined to <c>sys_GroupUser</c> via LEFT JOIN.
///
/// Aliases map flat columns onto <see cref="AuthUserRecord"/>.
/// </summary>
public sealed class AppDbSysUserAuthRepository : IAuthUserRepository
{
    private readonly AppDatabase _appDb;

    public AppDbSysUserAuthRepository(AppDatabase appDb)
    {
        _appDb = appDb;
    }

    public async Task<AuthUserRecord?> GetByUsernameAsync(
        string username,
        CancellationToken cancellationToken = default)
    {
        await using var conn = _appDb.CreateConnection();
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The match ignores case on both sides, so "Admin" and "admin" find the same row. TOP 1
        // keeps the single-row read from seeing more than one match, and a user with no group row
        // still comes back, with null group fields.
        const string sql = """
            SELECT TOP 1
                u.GroupID AS UserId,
                u.UserID AS Username,
                u.UserName AS DisplayName,
                u.UserName AS Email,
                u.Password AS PasswordHash,
                u.Salt AS PasswordSalt,
                u.EmpID AS EmpId,
                u.MaCNBP,
                u.GroupID AS GroupId,
                g.GroupName,
                g.GroupType
            FROM dbo.sys_User u
            LEFT JOIN dbo.sys_GroupUser g ON g.GroupID = u.GroupID
            WHERE LOWER(u.UserID) = LOWER(@Username)
            """;

        // Returns null when no row matches.
        return await conn.QuerySingleOrDefaultAsync<AuthUserRecord>(
            new CommandDefinition(sql, new { Username = username }, cancellationToken: cancellationToken)
        ).ConfigureAwait(false);
    }
}
