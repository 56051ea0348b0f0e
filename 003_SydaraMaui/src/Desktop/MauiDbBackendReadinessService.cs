/*
 * Gets the database server named by the stored connection string running before the app connects.
 * Detect parses that string and sorts its server into LocalDB, local Docker or neither.
 * EnsureReadyAsync reuses the parsed builder either to start the LocalDB instance or, when a quick
 * connection probe fails, to check Docker and bring up the SQL Server container. In the neither
 * case it does nothing. Failures surface as InvalidOperationException carrying the tool's combined
 * output.
 */
using Microsoft.Data.SqlClient;
using Sydara.Desktop;

namespace Sydara.Maui.Desktop;

/// <summary>
/// <see cref="IDbBackendReadinessService"/> for the active database profile: a <c>(localdb)\X</c> server is
/// a LocalDB instance to start, a <c>localhost,port</c> server the Docker SQL Server container to start;
/// anything else (or no profile) has nothing to start here.
/// </summary>
public sealed class MauiDbBackendReadinessService : IDbBackendReadinessService
{
    /// <summary>The container the demo install and the Docker tab of /desktop/setup create.</summary>
    private const string DockerContainerName = "sydara-sql";

    private readonly DesktopSettingsService _desktopSettings;
    private readonly IMauiSqlLocalDbService _sqlLocalDb;
    private readonly IMauiDockerSetupService _dockerSetup;

    public MauiDbBackendReadinessService(DesktopSettingsService desktopSettings, IMauiSqlLocalDbService sqlLocalDb, IMauiDockerSetupService dockerSetup)
    {
        _desktopSettings = desktopSettings;
        _sqlLocalDb = sqlLocalDb;
        _dockerSetup = dockerSetup;
    }

    /// <summary>
    /// The string is parsed again on every call, and the parsed builder is dropped here.
    /// </summary>
    public DbBackendMode DetectMode() => Detect(out _);

    public async Task EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var mode = Detect(out var builder);
        if (mode == DbBackendMode.LocalDb)
        {
            // Takes the part after the first backslash, so "(localdb)\Demo" gives "Demo". A bare
            // "(localdb)" has no second part and falls back to "MSSQLLocalDB".
            var instance = builder!.DataSource.Split('\\', 2) is [_, var name] ? name : "MSSQLLocalDB";
            progress?.Report($"Starting SQL LocalDB instance '{instance}'...");
            var started = await _sqlLocalDb.EnsureInstanceAsync(instance, cancellationToken).ConfigureAwait(false);
            if (!started.Success)
                throw new InvalidOperationException($"Could not start LocalDB instance '{instance}': {started.CombinedOutput}");
            progress?.Report("SQL LocalDB is ready.");
        }
        else if (mode == DbBackendMode.Docker)
        {
            // A server that already answers needs nothing more.
            progress?.Report($"Connecting to {builder!.DataSource}...");
            // The probe keeps the profile's server and credentials but targets master, so it tests
            // the server rather than whether the profile's database exists. It waits at most 5
            // seconds and does not use pooling.
            var probe = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "master", ConnectTimeout = 5, Pooling = false };
            try
            {
                await using var conn = new SqlConnection(probe.ConnectionString);
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                progress?.Report("Database server is ready.");
                return;
            }
            catch (SqlException ex)
            {
                // Only SqlException counts as not reachable; any other error leaves the method.
                progress?.Report($"Not reachable ({ex.Message}); starting the Docker container '{DockerContainerName}'...");
            }

            var status = await _dockerSetup.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            if (!status.IsInstalled)
                throw new InvalidOperationException($"Docker is not installed. {status.ErrorMessage}");
            if (!status.IsRunning)
                throw new InvalidOperationException($"Docker is installed but not running. Start Docker Desktop and retry. {status.ErrorMessage}");

            // The port follows the comma, so "localhost,14330" gives 14330, while "localhost" or
            // an unparsable "localhost,x" gives 1433.
            var port = builder.DataSource.Split(',', 2) is [_, var p] && int.TryParse(p, out var n) ? n : 1433;
            // The profile's password becomes the sa password of a newly created container, and the
            // app's databases folder becomes its mounted data folder.
            var result = await _dockerSetup.EnsureSqlDeveloperContainerAsync(DockerContainerName, builder.Password, port,
                DesktopPaths.GetDatabasesFolder(), progress, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
                throw new InvalidOperationException(result.CombinedOutput);
        }
    }

    private DbBackendMode Detect(out SqlConnectionStringBuilder? builder)
    {
        builder = null;
        var cs = _desktopSettings.GetFallbackAppConnectionString();
        if (string.IsNullOrWhiteSpace(cs))
            return DbBackendMode.None;
        // An unparsable string is treated like having no profile, which leaves builder null.
        try
        {
            builder = new SqlConnectionStringBuilder(cs);
        }
        catch (ArgumentException)
        {
            return DbBackendMode.None;
        }

        var host = builder.DataSource.Trim();
        if (host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            return DbBackendMode.LocalDb;
        host = host.Split(',', 2)[0].Replace("tcp:", "", StringComparison.OrdinalIgnoreCase);
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1"
            ? DbBackendMode.Docker
            : DbBackendMode.None;
    }
}
