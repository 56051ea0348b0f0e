/*
 * Stores and loads a per-client menu favorites JSON string in the MenuFavorites column of
 * dbo.sys_Client, using Dapper over connections from AppDatabase. Both public methods ignore a
 * blank client ID, make sure the column exists, and then query with the trimmed ID. Once the
 * column check succeeds it is skipped for the rest of the process; a static semaphore and flag
 * shared by every instance guard it. Database errors in load and save are logged with a shortened
 * ID and rethrown.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Client;

public sealed class ClientMenuRepository : IClientMenuStore
{
    /// <summary>
    /// Single-slot lock that lets only one caller at a time run the column check. It is static so
    /// it covers every repository instance.
    /// </summary>
    private static readonly SemaphoreSlim ColumnEnsureLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked check at the start of EnsureMenuFavoritesColumnAsync sees a value
    /// set by another thread.
    /// </summary>
    private static volatile bool _menuFavoritesColumnEnsured;

    private readonly AppDatabase _appDb;
    private readonly ILogger<ClientMenuRepository> _logger;

    public ClientMenuRepository(AppDatabase appDb, ILogger<ClientMenuRepository> logger)
    {
        _appDb = appDb;
        _logger = logger;
    }

    public async Task<string?> LoadJsonAsync(string clientId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            // A blank ID returns null without touching the database, which is the same result as a
            // client that has no row.
            return null;
        }

        await EnsureMenuFavoritesColumnAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await using var conn = _appDb.CreateConnection("sysClient:menuFavoritesLoad");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            const string sql = """
                               SELECT MenuFavorites
                               FROM dbo.sys_Client
                               WHERE ClientID = @ClientId
                               """;

            // Returns null when no row matches the ID or when the stored value is NULL.
            return await conn
                .QueryFirstOrDefaultAsync<string?>(
                    new CommandDefinition(sql, new { ClientId = clientId.Trim() }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "Failed to load menu favorites for client {ClientId}.", ShortId(clientId));
            throw;
        }
    }

    public async Task SaveJsonAsync(string clientId, string json, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return;
        }

        await EnsureMenuFavoritesColumnAsync(cancellationToken).ConfigureAwait(false);

        var id = clientId.Trim();

        try
        {
            await using var conn = _appDb.CreateConnection("sysClient:menuFavoritesSave");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            const string updateSql = """
                                   UPDATE dbo.sys_Client
                                   SET MenuFavorites = @Json
                                   WHERE ClientID = @ClientId
                                   """;

            var affected = await conn
                .ExecuteAsync(new CommandDefinition(updateSql, new { ClientId = id, Json = json }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            // No existing row was updated, so one is inserted with PublicKey set to an empty
            // string.
            if (affected <= 0)
            {
                const string insertSql = """
                                        INSERT INTO dbo.sys_Client (ClientID, PublicKey, MenuFavorites)
                                        VALUES (@ClientId, @PublicKey, @Json)
                                        """;

                await conn
                    .ExecuteAsync(new CommandDefinition(insertSql,
                        new { ClientId = id, PublicKey = "", Json = json },
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "Failed to save menu favorites for client {ClientId}.", ShortId(clientId));
            throw;
        }
    }

    private async Task EnsureMenuFavoritesColumnAsync(CancellationToken cancellationToken)
    {
        if (_menuFavoritesColumnEnsured)
        {
            return;
        }

        await ColumnEnsureLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, because another caller may have completed the
            // check while this one waited.
            if (_menuFavoritesColumnEnsured)
            {
                return;
            }

            await using var conn = _appDb.CreateConnection("sysClient:ensureMenuFavoritesColumn");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            const string sql = """
                               IF COL_LENGTH('dbo.sys_Client', 'MenuFavorites') IS NULL
                                   ALTER TABLE dbo.sys_Client ADD MenuFavorites NVARCHAR(MAX) NULL;
                               """;

            await conn.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);

            _menuFavoritesColumnEnsured = true;
        }
        catch (SqlException ex) when (ex.Number is 1911 or 2705)
        {
            // These two SQL Server error numbers are treated as the column already being in place,
            // so the flag is set and the error is swallowed. Any other SqlException propagates and
            // leaves the flag false, so the check runs again on the next call.
            _menuFavoritesColumnEnsured = true;
        }
        finally
        {
            // Released in finally so a cancellation or failure does not leave later callers
            // waiting forever.
            ColumnEnsureLock.Release();
        }
    }

    /// <summary>
    /// Shortens IDs for log messages. An ID of 12 characters or fewer is returned whole. A
    /// 20-character ID becomes its first 8 characters followed by an ellipsis.
    /// </summary>
    private static string ShortId(string value)
    {
        if (value.Length <= 12)
        {
            return value;
        }

        return value[..8] + "…";
    }
}
