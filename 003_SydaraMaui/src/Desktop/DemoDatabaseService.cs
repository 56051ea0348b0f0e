/*
 * Installs a sample SQL Server database for the desktop app. FetchCatalogAsync reads a line-based
 * list of entries from a configurable HTTP endpoint. InstallAsync takes one entry through these
 * steps: download to a temp .7z, extraction into a per-entry folder under the databases folder,
 * discovery of the .mdf, then one of two attach paths. The LocalDB path asks the LocalDB service
 * to prepare the instance and attach the file. The Docker path moves the .mdf into the folder
 * mounted in the container, starts the container, checks the file is visible and attaches it over
 * TCP as sa. Both paths then run schema migrations and save the connection string, and the temp
 * archive is deleted whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Desktop;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Sydara.Maui.Desktop;

/// <summary>
/// Represents one available demo database entry from the remote catalog.
/// Format of catalog line: <c>DisplayName=filename_without_extension|Category</c>
/// </summary>
/// <param name="DisplayName">Human-readable name (e.g. "Herbolario").</param>
/// <param name="FileName">File name without extension (e.g. "herbolario").</param>
/// <param name="Category">Business category from the pipe-separated field (e.g. "POS").</param>
public sealed record DemoDatabaseEntry(string DisplayName, string FileName, string Category);

/// <summary>
/// Fetches the catalog of available demo databases and installs one by downloading the
/// <c>.7z</c> archive, extracting it, then either attaching via SQL LocalDB or importing into a
/// Docker SQL Server container — the user chooses via <see cref="DemoInstallMode"/>.
/// </summary>
public sealed class DemoDatabaseSetupService : IDemoDatabaseSetupService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMauiSqlLocalDbService _sqlLocalDb;
    private readonly IMauiDockerSetupService _dockerSetup;
    private readonly DesktopSettingsService _desktopSettings;
    private readonly ILogger<DemoDatabaseSetupService> _log;
    /// <summary>
    /// Resolved once in the constructor. The catalog URL is read by FetchCatalogAsync, the base URL
    /// is prefixed to "{FileName}.7z", and the password goes both to container setup and to both
    /// Docker connection strings.
    /// </summary>
    private readonly string _catalogUrl;
    private readonly string _downloadBaseUrl;
    private readonly string _dockerSaPassword;

    /// <summary>Catalog of available demo databases (HTTP text file, one entry per line); setting DemoDatabase:CatalogUrl.</summary>
    private const string CatalogUrl = "https://download.demo-host.example/dbsources/pos/pos_db.json";

    /// <summary>Base URL for database archive downloads — actual file is {entry.FileName}.7z; setting DemoDatabase:DownloadBaseUrl.</summary>
    private const string DownloadBaseUrl = "https://download.demo-host.example/dbsources/pos/";

    /// <summary>LocalDB instance used when the user selects LocalDB mode.</summary>
    private const string LocalDbInstance = "MSSQLLocalDB";

    /// <summary>Docker container name — kept in sync with the connection string builder.</summary>
    private const string DockerContainerName = "sydara-sql";

    /// <summary>Default SA password for the demo container — satisfies SQL Server strong-password policy; setting DemoDatabase:DockerSaPassword.</summary>
    private const string DockerSaPassword = "CHANGE_ME_Str0ng!Passw0rd";

    /// <summary>Host port mapped to container port 1433.</summary>
    private const int DockerHostPort = 1433;

    public DemoDatabaseSetupService(
        IHttpClientFactory httpClientFactory,
        IMauiSqlLocalDbService sqlLocalDb,
        IMauiDockerSetupService dockerSetup,
        DesktopSettingsService desktopSettings,
        IConfiguration config,
        ILogger<DemoDatabaseSetupService> log)
    {
        _httpClientFactory = httpClientFactory;
        _sqlLocalDb        = sqlLocalDb;
        _dockerSetup       = dockerSetup;
        _desktopSettings   = desktopSettings;
        _log               = log;
        // The { Length: > 0 } pattern rejects both a missing (null) and an empty setting, so
        // either falls back to the constant.
        _catalogUrl        = config["DemoDatabase:CatalogUrl"] is { Length: > 0 } c ? c : CatalogUrl;
        _downloadBaseUrl   = config["DemoDatabase:DownloadBaseUrl"] is { Length: > 0 } d ? d : DownloadBaseUrl;
        _dockerSaPassword  = config["DemoDatabase:DockerSaPassword"] is { Length: > 0 } p ? p : DockerSaPassword;
    }

    /// <summary>
    /// Fetches the catalog from the remote endpoint. Each line has the format
    /// <c>DisplayName=filename_without_extension</c>, optionally followed by a
    /// pipe-separated category tag: <c>DisplayName=filename|Category</c>.
    /// Empty lines and lines starting with <c>#</c> are skipped.
    /// </summary>
    public async Task<IReadOnlyList<DemoDatabaseEntry>> FetchCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        using var http = _httpClientFactory.CreateClient();

        var raw = await http
            .GetStringAsync(_catalogUrl, cancellationToken)
            .ConfigureAwait(false);

        var results = new List<DemoDatabaseEntry>();

        // TrimEntries also strips a trailing '\r', so catalogs with CRLF line endings parse the
        // same as LF ones.
        foreach (var rawLine in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                continue;

            var equalIdx = line.IndexOf('=', StringComparison.Ordinal);
            // Skips lines with no '=' (index -1) and lines starting with '=' (empty display name).
            if (equalIdx <= 0)
                continue;

            var displayName = line[..equalIdx].Trim();
            var rest = line[(equalIdx + 1)..].Trim();

            // Example: "Herbolario=herbolario|POS" gives ("Herbolario", "herbolario", "POS"), and
            // "Shop=shop" gives an empty category. A pipe at index 0 is not treated as a
            // separator, so "A=|POS" yields the file name "|POS".
            var pipeIdx  = rest.IndexOf('|', StringComparison.Ordinal);
            var fileName = pipeIdx > 0 ? rest[..pipeIdx].Trim() : rest.Trim();
            var category = pipeIdx > 0 ? rest[(pipeIdx + 1)..].Trim() : string.Empty;

            // Entries with a blank display or file name are dropped. Duplicates are kept in
            // catalog order.
            if (!string.IsNullOrWhiteSpace(displayName) && !string.IsNullOrWhiteSpace(fileName))
                results.Add(new DemoDatabaseEntry(displayName, fileName, category));
        }

        // May be empty. HTTP or network failures are not caught here and propagate from
        // GetStringAsync.
        return results;
    }

    /// <summary>
    /// Downloads <c>{baseUrl}{fileName}.7z</c>, extracts the archive, and installs the database
    /// via the path selected by <paramref name="mode"/>. On success the connection string is
    /// persisted via <see cref="DesktopSettingsService.SaveMauiDatabaseSetup"/>.
    /// </summary>
    public async Task InstallAsync(
        DemoDatabaseEntry entry,
        DemoInstallMode mode,
        IProgress<string> progress,
        CancellationToken cancellationToken = default)
    {
        // FileName becomes part of the temp path, the extraction folder, the database name and the
        // container path. Rejecting separators, "." and ".." keeps all of these inside their
        // folders.
        if (!IsPlainFileName(entry.FileName))
            throw new InvalidOperationException(
                $"Invalid demo database file name '{entry.FileName}'.");

        var archiveName    = entry.FileName + ".7z";
        // The temp name depends only on the entry, so a leftover archive from an earlier run is
        // overwritten by File.Create in the download.
        var tempArchivePath = Path.Combine(Path.GetTempPath(), archiveName);
        var databasesRoot  = DesktopPaths.GetDatabasesFolder();
        // The extraction folder is not removed afterwards. In LocalDB mode the attached .mdf stays
        // inside it.
        var extractDir     = Path.Combine(databasesRoot, entry.FileName);   // subfolder for extracted content

        try
        {
            // Step 1 — Download
            progress.Report($"Downloading {archiveName}...");
            await DownloadWithProgressAsync(_downloadBaseUrl + archiveName, tempArchivePath, progress, cancellationToken)
                .ConfigureAwait(false);

            // Step 2 — Extract to sub-folder under data
            progress.Report("Extracting archive...");
            // A no-op if the folder exists; ExtractArchive's Overwrite setting replaces files from
            // a previous install.
            Directory.CreateDirectory(extractDir);
            // Runs the synchronous extraction off the caller's thread. The token only stops it
            // from starting, not once running.
            await Task.Run(() => ExtractArchive(tempArchivePath, extractDir), cancellationToken)
                .ConfigureAwait(false);

            // Step 3 — Locate the .mdf inside the extracted tree
            progress.Report("Locating database file...");
            var mdfPath = FindMdfFile(extractDir, preferredName: entry.FileName);
            if (mdfPath is null)
                throw new InvalidOperationException(
                    $"No .mdf file found in extracted archive for '{entry.FileName}'.");
            progress.Report($"Found: {Path.GetFileName(mdfPath)}");

            // Step 4 — Mode-specific attach & migrate
            if (mode == DemoInstallMode.LocalDb)
            {
                await InstallViaLocalDbAsync(entry, mdfPath, progress, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await InstallViaDockerAsync(entry, mdfPath, progress, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // A failed delete is logged and swallowed, so it neither masks an exception from the
            // try block nor turns a successful install into a failure.
            try
            {
                if (File.Exists(tempArchivePath))
                    File.Delete(tempArchivePath);
            }
            catch (Exception cleanupEx)
            {
                _log.LogDebug(cleanupEx, "Could not delete temp archive {Path}", tempArchivePath);
            }
        }
    }

    // ---- Install via SQL LocalDB -------------------------------------------

    private async Task InstallViaLocalDbAsync(
        DemoDatabaseEntry entry,
        string mdfPath,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        progress.Report("Ensuring SQL LocalDB instance 'MSSQLLocalDB' is available...");
        var instanceResult = await _sqlLocalDb.EnsureInstanceAsync(LocalDbInstance, cancellationToken).ConfigureAwait(false);
        if (!instanceResult.Success)
            throw new InvalidOperationException($"Could not prepare LocalDB instance 'MSSQLLocalDB': {instanceResult.CombinedOutput}");

        progress.Report($"Attaching database '{entry.FileName}'...");
        // The database is named after entry.FileName, which must match the InitialCatalog built by
        // BuildLocalDbConnectionString.
        var attachResult = await _sqlLocalDb.AttachMdfAsync(LocalDbInstance, mdfPath, entry.FileName, replaceExisting: false, cancellationToken)
            .ConfigureAwait(false);

        if (!attachResult.Success)
            throw new InvalidOperationException($"Attach MDF failed: {attachResult.CombinedOutput}");

        progress.Report("Database attached successfully.");

        var connectionString = BuildLocalDbConnectionString(entry.FileName);
        // RunMigrationsAsync does not rethrow, so a migration problem still leads to the profile
        // being saved.
        await RunMigrationsAsync(connectionString, entry.FileName, progress, cancellationToken).ConfigureAwait(false);

        progress.Report($"Saving database profile...");
        // SaveMauiDatabaseSetup is synchronous and is wrapped in Task.Run to keep the caller
        // responsive.
        await Task.Run(() => _desktopSettings.SaveMauiDatabaseSetup(entry.FileName, connectionString), cancellationToken)
            .ConfigureAwait(false);

        progress.Report($"Profile '{entry.FileName}' saved.");
        progress.Report("Done.");
    }

    // ---- Install via SQL docker image

    private async Task InstallViaDockerAsync(
        DemoDatabaseEntry entry,
        string mdfPath,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // This host folder is the one passed to the container setup as the bind mount.
        var databasesRoot = DesktopPaths.GetDatabasesFolder();

        // Ensure extracted MDF sits at the root of databases/ (flat structure shared with the
        // container's /sydara-data mount), even if the archive placed it deeper.
        var flatMdfPath = Path.Combine(databasesRoot, entry.FileName + ".mdf");
        // Example: an archive extracted to databases/herbolario/herbolario.mdf is moved to
        // databases/herbolario.mdf. Comparison ignores case.
        if (!string.Equals(mdfPath, flatMdfPath, StringComparison.OrdinalIgnoreCase))
        {
            progress.Report($"Moving MDF to data folder: {flatMdfPath}");
            // The two-argument File.Move throws if the destination exists, so any earlier .mdf
            // with the same name is deleted first.
            if (File.Exists(flatMdfPath))
                File.Delete(flatMdfPath);
            File.Move(mdfPath, flatMdfPath);
        }

        // databases/ is mounted as /sydara-data inside the container.
        var containerMdfPath = "/sydara-data/" + entry.FileName + ".mdf";

        // Step 1: ensure container is running
        var containerResult = await _dockerSetup.EnsureSqlDeveloperContainerAsync(
            DockerContainerName,
            _dockerSaPassword,
            DockerHostPort,
            databasesRoot,
            progress,
            cancellationToken).ConfigureAwait(false);

        // Only a container setup failure aborts here. The chown step below only reports its
        // failure.
        if (!containerResult.Success)
            throw new InvalidOperationException($"Docker SQL Server setup failed: {containerResult.CombinedOutput}");

        // Step 1b: Fix mount directory ownership for mssql
        progress.Report("Fixing /sydara-data ownership for mssql...");
        var chownResult = await _dockerSetup.FixMountPermissionsAsync(DockerContainerName, cancellationToken)
            .ConfigureAwait(false);
        if (!chownResult.Success)
            progress.Report($"chown warning (continuing): {chownResult.CombinedOutput.Trim()}");

        // Step 2: diagnostic — confirm file is visible from inside the container
        progress.Report($"Host MDF   : {flatMdfPath}");
        progress.Report($"Container  : {containerMdfPath}");
        // Wrapping the path in single quotes and replacing each ' with '\'' keeps it one shell
        // word. 2>&1 brings error text into CombinedOutput for the progress log.
        var ls = await _dockerSetup.ExecInContainerAsync(
            DockerContainerName, $"ls -lh '{containerMdfPath.Replace("'", "'\\''", StringComparison.Ordinal)}' 2>&1", cancellationToken)
            .ConfigureAwait(false);
        progress.Report($"File check : {ls.CombinedOutput.Trim()}");

        // When the file is not visible, the .mdf files at the top of the mount are listed to
        // progress before the install fails.
        if (!ls.Success)
        {
            // Deeper diagnostic: what does /sydara-data actually contain?
            var diag = await _dockerSetup.ExecInContainerAsync(
                DockerContainerName, "find /sydara-data -maxdepth 1 -name \"*.mdf\" 2>&1", cancellationToken)
                .ConfigureAwait(false);
            progress.Report($"MDF files in /sydara-data:\n{diag.CombinedOutput.Trim()}");
            throw new InvalidOperationException(
                $"MDF not visible in container at '{containerMdfPath}'. Check log for actual paths.");
        }

        // Step 3: attach the database inside the container
        progress.Report($"Attaching database '{entry.FileName}'...");
        // Skips the attach if a database of that name already exists in the container.
        await AttachDatabaseInDockerAsync(entry.FileName, containerMdfPath, cancellationToken).ConfigureAwait(false);
        progress.Report("Database attached successfully.");

        // Step 4: build connection string and run migrations
        var connectionString = BuildDockerConnectionString(entry.FileName);
        await RunMigrationsAsync(connectionString, entry.FileName, progress, cancellationToken).ConfigureAwait(false);

        // Step 5: persist profile
        progress.Report($"Saving database profile...");
        await Task.Run(() => _desktopSettings.SaveMauiDatabaseSetup(entry.FileName, connectionString), cancellationToken)
            .ConfigureAwait(false);

        progress.Report($"Profile '{entry.FileName}' saved.");
        progress.Report("Done.");
    }

    /// <summary>
    /// Attaches a database inside the Docker container by executing SQL commands over the
    /// mapped TCP port, unless a database with that name already exists.
    /// </summary>
    private async Task AttachDatabaseInDockerAsync(
        string databaseName,
        string containerMdfPath,
        CancellationToken cancellationToken)
    {
        // Connects to master because the target database may not exist yet.
        var conn = BuildDockerMasterConnectionString();

        await using var connection = new SqlConnection(conn);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Doubling ']' keeps the name inside its brackets, e.g. "a]b" becomes [a]]b].
        var escapedDb = databaseName.Trim().Replace("]", "]]", StringComparison.Ordinal);

        // DB_ID returns NULL when no database has that name. The name goes in as a parameter
        // rather than being spliced into the SQL.
        var exists = "SELECT DB_ID(@db)";
        await using var existsCmd = new SqlCommand(exists, connection);
        existsCmd.Parameters.AddWithValue("@db", databaseName.Trim());
        var dbId = await existsCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

        // Treats both a null result and DBNull as "not attached".
        if (dbId is null || dbId == DBNull.Value)
        {
            var escapedPath = containerMdfPath.Replace("'", "''", StringComparison.Ordinal);
            // FOR ATTACH_REBUILD_LOG attaches from the .mdf alone and creates a new log file,
            // since only the .mdf was moved into the mount.
            var attachSql = $"""
                CREATE DATABASE [{escapedDb}]
                ON (FILENAME = N'{escapedPath}')
                FOR ATTACH_REBUILD_LOG;
                """;
            // 120 seconds instead of the default command timeout, since the attach also rebuilds
            // the log.
            await using var attachCmd = new SqlCommand(attachSql, connection) { CommandTimeout = 120 };
            await attachCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunMigrationsAsync(
        string connectionString,
        string databaseLabel,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Any exception, including cancellation, is logged and reported as a warning rather than
        // rethrown.
        progress.Report($"Running schema migrations for '{databaseLabel}'...");
        try
        {
            // createDatabaseIfMissing is set; the boolean result only decides which progress
            // message is shown.
            var ok = await Sydara.Schema.MenuSchemaDbMigrator.MigrateAsync(
                connectionString,
                _log,
                cancellationToken,
                createDatabaseIfMissing: true).ConfigureAwait(false);

            if (ok)
                progress.Report("Schema migrations completed successfully.");
            else
                progress.Report("Schema migrations finished with warnings — check logs.");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Schema migration failed for '{Database}' during demo setup.", databaseLabel);
            progress.Report($"Schema migration warning: {ex.GetBaseException().Message}");
        }
    }

    // ---- Helpers -----------------------------------------------------------

    private static bool IsPlainFileName(string name)
    {
        // Example: "herbolario" passes, while "../x", "a\b" and ".." fail. The explicit separator
        // list rejects both '/' and '\' on every OS, because GetInvalidFileNameChars differs
        // between platforms.
        return !string.IsNullOrWhiteSpace(name)
               && name != "." && name != ".."
               && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && name.IndexOfAny(new[] { '/', '\\', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0;
    }

    private static string BuildLocalDbConnectionString(string databaseName)
    {
        // The instance name is written out here and must match LocalDbInstance. Windows
        // authentication is used, so no password is stored.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = @"(localdb)\MSSQLLocalDB",
            InitialCatalog = databaseName,
            IntegratedSecurity = true,
            TrustServerCertificate = true
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Differs from BuildDockerMasterConnectionString only in InitialCatalog. This is the string
    /// that gets saved to settings.
    /// </summary>
    private string BuildDockerConnectionString(string databaseName)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"localhost,{DockerHostPort}",
            InitialCatalog = databaseName,
            UserID = "sa",
            Password = _dockerSaPassword,
            TrustServerCertificate = true
        };
        return builder.ConnectionString;
    }

    private string BuildDockerMasterConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"localhost,{DockerHostPort}",
            InitialCatalog = "master",
            UserID = "sa",
            Password = _dockerSaPassword,
            TrustServerCertificate = true
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Searches recursively for a <c>.mdf</c> file. If multiple are found, prefers one whose
    /// name (without extension) equals <paramref name="preferredName"/>.
    /// </summary>
    private static string? FindMdfFile(string directory, string preferredName)
    {
        // Searches all subfolders. Without a name match the first file returned by the file system
        // is used, and null means no .mdf exists.
        var all = Directory.GetFiles(directory, "*.mdf", SearchOption.AllDirectories);
        return all.FirstOrDefault(f =>
                   string.Equals(Path.GetFileNameWithoutExtension(f), preferredName,
                       StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault();
    }

    private static void ExtractArchive(string archivePath, string destinationDirectory)
    {
        // ExtractFullPath = false drops the archive's folder structure, so every file lands
        // directly in destinationDirectory. Files with equal names in different archive folders
        // overwrite one another.
        ArchiveFactory.WriteToDirectory(archivePath, destinationDirectory, new ExtractionOptions
        {
            ExtractFullPath = false,
            Overwrite = true
        });
    }

    private async Task DownloadWithProgressAsync(
        string url,
        string destinationPath,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        using var http = _httpClientFactory.CreateClient();
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory
        // first.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A non-success status throws before the temp file is created.
        response.EnsureSuccessStatusCode();

        // Null when the server sends no Content-Length, in which case no percentage is reported.
        var totalBytes = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = File.Create(destinationPath);

        var buffer = new byte[81920];
        long downloadedBytes = 0;
        int lastReportedPercent = -1;
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            downloadedBytes += bytesRead;

            if (totalBytes > 0)
            {
                // Example: 300,000 of 1,000,000 bytes gives 30, which is reported once as "30%
                // (293.0 KB / 976.6 KB)". Values that are not multiples of 10 are skipped.
                var percent = (int)((downloadedBytes * 100L) / totalBytes.Value);
                if (percent != lastReportedPercent && percent % 10 == 0)
                {
                    lastReportedPercent = percent;
                    progress.Report($"Downloading... {percent}% ({FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes.Value)})");
                }
            }
        }
    }

    /// <summary>
    /// Binary units: 1,572,864 gives "1.5 MB", 2,048 gives "2.0 KB" and 500 gives "500 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1_048_576L => $"{bytes / 1_048_576.0:F1} MB",
            >= 1_024L     => $"{bytes / 1_024.0:F1} KB",
            _             => $"{bytes} B"
        };
    }
}
