/*
 * Loads the databases a user may open from the auth database through Dapper. It joins the
 * user-to-database links with the database table and maps each row to AccessibleDatabaseInfo.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;

namespace Sydara.Auth;
public sealed class AccessibleDatabaseInfo
{
    public long Id { get; set; }

    public string DataSource { get; set; } = "";

    public string InitialCatalog { get; set; } = "";

    public string ProfileName { get; set; }

    /// <summary>
    /// GetForUserAsync does not select ProfileName, so rows from it stay null there and show only
    /// InitialCatalog.
    /// </summary>
    public string DisplayName => ProfileName == null ? InitialCatalog : $"{DataSource}/{InitialCatalog}";
}

public sealed class AccessibleDatabaseProvider : IAccessibleDatabaseProvider
{
    private AuthDatabase _authDb;

    public AccessibleDatabaseProvider(AuthDatabase authDb) => _authDb = authDb;

    public async Task<IReadOnlyList<AccessibleDatabaseInfo>> GetForUserAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative id returns an empty list before any connection is made.
        if (userId <= 0)
            return [];

        using var conn = _authDb.CreateConnection();
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A link whose Active is NULL counts as active. Rows come back by ascending database Id,
        // buffered, then copied into the returned list.
        return [.. await conn.QueryAsync<AccessibleDatabaseInfo>(new CommandDefinition(
            """
            SELECT
                d.Id,
                d.DataSource,
                d.InitialCatalog
            FROM dbo.UserDatabases ud
            INNER JOIN dbo.Databases d ON d.Id = ud.DatabaseId
            WHERE ud.UserId = @UserId
              AND ISNULL(ud.Active, 1) = 1
            ORDER BY d.Id
            """,
            new { UserId = userId },
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken))];
    }
}
