/*
 * Manages LocalDB instances by running SqlLocalDB.exe, and manages their databases with SqlClient
 * against each instance's master database. Every public method checks for Windows first and
 * elsewhere returns an empty list or the shared Unavailable failure without starting anything.
 * Tool calls run through CommandResult.RunAsync. SQL work connects with Windows authentication
 * through MasterConnectionString and turns SqlException into a failed result or a logged warning.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Maui.Desktop;

/// <summary>
/// <see cref="IMauiSqlLocalDbService"/> over SqlLocalDB.exe for the instances and SqlClient on the
/// instance's master database for attaching and listing databases. Windows only.
/// </summary>
public sealed class MauiSqlLocalDbService : IMauiSqlLocalDbService
{
    private const string Tool = "SqlLocalDB.exe";
    /// <summary>
    /// One failure result shared by every non-Windows call.
    /// </summary>
    private static readonly CommandResult Unavailable = CommandResult.Fail("SQL Server LocalDB is available on Windows only.");

    private readonly ILogger<MauiSqlLocalDbService> _log;

    public MauiSqlLocalDbService(ILogger<MauiSqlLocalDbService> log) => _log = log;

    public async Task<IEnumerable<SqlLocalDbInstanceInfo>> ListInstancesAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return [];

        // "info" lists one instance name per line; "info <name>" prints "Label: value" lines.
        var list = await CommandResult.RunAsync(Tool, ["info"], cancellationToken).ConfigureAwait(false);
        // Unlike the SQL methods, a failed listing throws instead of returning an empty result.
        if (!list.Success)
            throw new InvalidOperationException(list.CombinedOutput);

        var instances = new List<SqlLocalDbInstanceInfo>();
        // TrimEntries also strips the carriage return of CRLF output, so "MSSQLLocalDB\r\n" yields
        // "MSSQLLocalDB".
        foreach (var name in list.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The exit code of the per-instance call is not checked. Failed output just yields no
            // fields, so the instance shows as not running, with an empty version and pipe name.
            var info = await CommandResult.RunAsync(Tool, ["info", name], cancellationToken).ConfigureAwait(false);
            // Split(':', 2) cuts at the first colon only, so values that contain colons stay
            // whole. Lines without a colon are dropped, and a repeated label keeps its first
            // value, all compared case-insensitively.
            var fields = info.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split(':', 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            instances.Add(new SqlLocalDbInstanceInfo(
                name,
                string.Equals(fields.GetValueOrDefault("State"), "Running", StringComparison.OrdinalIgnoreCase),
                fields.GetValueOrDefault("Version") ?? "",
                fields.GetValueOrDefault("Instance pipe name") ?? ""));
        }
        return instances;
    }

    public Task<CommandResult> StartInstanceAsync(string instanceName, CancellationToken cancellationToken = default) =>
        OperatingSystem.IsWindows() ? CommandResult.RunAsync(Tool, ["start", instanceName], cancellationToken) : Task.FromResult(Unavailable);

    public Task<CommandResult> StopInstanceAsync(string instanceName, CancellationToken cancellationToken = default) =>
        OperatingSystem.IsWindows() ? CommandResult.RunAsync(Tool, ["stop", instanceName], cancellationToken) : Task.FromResult(Unavailable);

    public async Task<CommandResult> EnsureInstanceAsync(string instanceName, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return Unavailable;

        // Any start failure, not only a missing instance, falls through to create, whose result is
        // returned as it is.
        var start = await CommandResult.RunAsync(Tool, ["start", instanceName], cancellationToken).ConfigureAwait(false);
        if (start.Success)
            return start;
        // "create -s" creates the instance and starts it.
        return await CommandResult.RunAsync(Tool, ["create", instanceName, "-s"], cancellationToken).ConfigureAwait(false);
    }

    public async Task<CommandResult> AttachMdfAsync(string instanceName, string mdfPath, string databaseName, bool replaceExisting, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return Unavailable;

        try
        {
            await using var conn = new SqlConnection(MasterConnectionString(instanceName));
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            var name = databaseName.Trim();
            // DB_ID yields NULL, read back as DBNull, when no database has that name; the null
            // check also covers an empty result.
            await using (var exists = new SqlCommand("SELECT DB_ID(@db)", conn))
            {
                exists.Parameters.AddWithValue("@db", name);
                var id = await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                if (id is not null && id != DBNull.Value)
                {
                    if (!replaceExisting)
                        return CommandResult.Ok($"Database '{name}' is already attached to '{instanceName}'.");

                    // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other
                    // sessions so they do not block sp_detach_db. A "]" is doubled inside the
                    // brackets, so "a]b" becomes [a]]b].
                    await using var detach = new SqlCommand(
                        $"ALTER DATABASE [{name.Replace("]", "]]", StringComparison.Ordinal)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db @db;", conn);
                    detach.Parameters.AddWithValue("@db", name);
                    await detach.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // DDL takes no parameters: the name is bracket-quoted and the path a N'...' literal.
            var sql = $"CREATE DATABASE [{name.Replace("]", "]]", StringComparison.Ordinal)}] ON (FILENAME = N'{mdfPath.Replace("'", "''", StringComparison.Ordinal)}') FOR ATTACH_REBUILD_LOG;";
            // 120 seconds instead of SqlCommand's default of 30 gives the log rebuild time to
            // finish.
            await using var attach = new SqlCommand(sql, conn) { CommandTimeout = 120 };
            await attach.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return CommandResult.Ok($"Attached '{mdfPath}' as '{name}' on '{instanceName}'.");
        }
        catch (SqlException ex)
        {
            // Only SQL errors become a failed result; cancellation and other exceptions still
            // propagate.
            return CommandResult.Fail(ex.Message);
        }
    }

    public async Task<IEnumerable<string>> ListDatabasesAsync(string instanceName, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return [];

        var names = new List<string>();
        try
        {
            await using var conn = new SqlConnection(MasterConnectionString(instanceName));
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            // database_id > 4 skips the system databases master, tempdb, model and msdb.
            await using var cmd = new SqlCommand("SELECT [name] FROM sys.databases WHERE database_id > 4 ORDER BY [name]", conn);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                names.Add(reader.GetString(0));
        }
        catch (SqlException ex)
        {
            // Names read before the error stay in the returned list; an instance that cannot be
            // reached gives an empty list.
            _log.LogWarning(ex, "Could not list the databases of LocalDB instance {Instance}", instanceName);
        }
        return names;
    }

    /// <summary>
    /// Windows authentication against master of "(localdb)\name", so connecting needs none of the
    /// user's databases.
    /// </summary>
    private static string MasterConnectionString(string instanceName) => new SqlConnectionStringBuilder
    {
        DataSource = $@"(localdb)\{instanceName}",
        InitialCatalog = "master",
        IntegratedSecurity = true,
        TrustServerCertificate = true,
    }.ConnectionString;
}
