/*
 * Drives the docker command-line client to report whether Docker works, to install or start it,
 * and to run a SQL Server container. Every docker call goes through RunAsync, so a missing binary
 * comes back as a failed CommandResult rather than an exception. EnsureSqlDeveloperContainerAsync
 * chains inspect, then run or start, then a login loop that retries until SQL Server answers or
 * two minutes pass. FixMountPermissionsAsync and ExecInContainerAsync then act on that container.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Maui.Desktop;

/// <summary>
/// <see cref="IMauiDockerSetupService"/> over the docker CLI found on PATH.
/// </summary>
public sealed class MauiDockerSetupService : IMauiDockerSetupService
{
    private const string Docker = "docker";
    private const string SqlServerImage = "mcr.microsoft.com/mssql/server:2019-latest";
    private const string ContainerDataDir = "/sydara-data";
    private const string DockerInstallPage = "https://www.docker.com/products/docker-desktop/";
    private static readonly TimeSpan SqlStartTimeout = TimeSpan.FromMinutes(2);

    private readonly ILogger<MauiDockerSetupService> _log;

    public MauiDockerSetupService(ILogger<MauiDockerSetupService> log) => _log = log;

    public async Task<DockerStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // --version needs only the client, so its failure means the CLI is missing or cannot
        // start, and the engine is not asked.
        var client = await RunAsync(["--version"], cancellationToken).ConfigureAwait(false);
        if (!client.Success)
            return new DockerStatus(false, false, "", client.CombinedOutput);

        // "info" needs the engine: it fails with "Cannot connect to the Docker daemon" when none runs.
        var engine = await RunAsync(["info", "--format", "{{.ServerVersion}}"], cancellationToken).ConfigureAwait(false);
        // On success VersionText joins the client's version line and the engine's server version;
        // otherwise the engine's error output becomes ErrorMessage.
        return engine.Success
            ? new DockerStatus(true, true, $"{client.StdOut.Trim()}, engine {engine.StdOut.Trim()}", "")
            : new DockerStatus(true, false, client.StdOut.Trim(), engine.CombinedOutput);
    }

    /// <summary>
    /// The exact package id, --silent and both agreement flags keep winget from prompting. On other
    /// systems nothing runs and a failure is returned.
    /// </summary>
    public Task<CommandResult> TryInstallDockerSilentlyAsync(CancellationToken cancellationToken = default) =>
        OperatingSystem.IsWindows()
            ? CommandResult.RunAsync("winget", ["install", "-e", "--id", "Docker.DockerDesktop", "--silent",
                "--accept-package-agreements", "--accept-source-agreements"], cancellationToken)
            : Task.FromResult(CommandResult.Fail("Silent install is available on Windows only."));

    public Task OpenDockerInstallPageAsync() =>
        Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(DockerInstallPage));

    public Task<CommandResult> StartDockerDesktopAsync(CancellationToken cancellationToken = default) =>
        RunAsync(["desktop", "start"], cancellationToken);

    public Task<CommandResult> PullSqlServerImageAsync(string image, CancellationToken cancellationToken = default) =>
        RunAsync(["pull", image], cancellationToken);

    public async Task<CommandResult> EnsureSqlDeveloperContainerAsync(string containerName, string saPassword, int hostPort, string hostDataDir,
        IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        progress?.Report($"Checking container '{containerName}'...");
        // inspect fails when no such container exists and prints "true" or "false" when one does,
        // and these three outcomes choose run, start or nothing.
        var state = await RunAsync(["inspect", "--format", "{{.State.Running}}", containerName], cancellationToken).ConfigureAwait(false);
        CommandResult step;
        if (!state.Success)
        {
            progress?.Report($"Creating container '{containerName}' from {SqlServerImage} on port {hostPort}...");
            // Port, mount, password and EULA acceptance are set only here. start takes none of
            // them, so an existing container keeps the settings it was created with.
            step = await RunAsync(["run", "-d", "--name", containerName,
                "-e", "ACCEPT_EULA=Y", "-e", $"MSSQL_SA_PASSWORD={saPassword}",
                "-p", $"{hostPort}:1433", "-v", $"{hostDataDir}:{ContainerDataDir}", SqlServerImage], cancellationToken).ConfigureAwait(false);
        }
        else if (!string.Equals(state.StdOut.Trim(), "true", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report($"Starting container '{containerName}'...");
            step = await RunAsync(["start", containerName], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // When the container is already running, the inspect result stands in as the step, so
            // the final Ok carries "true" instead of the output of run or start.
            step = state;
        }
        if (!step.Success)
            return step;

        progress?.Report("Waiting for SQL Server to accept connections...");
        var cs = new SqlConnectionStringBuilder
        {
            DataSource = $"localhost,{hostPort}",
            InitialCatalog = "master",
            UserID = "sa",
            Password = saPassword,
            TrustServerCertificate = true,
            ConnectTimeout = 5,
            Pooling = false,
        }.ConnectionString;
        // Failed attempts repeat 2 seconds apart until the deadline. Because the deadline is
        // checked only when an attempt fails, the last try can start just before it and still run
        // its full 5-second connect timeout.
        var deadline = DateTime.UtcNow + SqlStartTimeout;
        while (true)
        {
            try
            {
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                progress?.Report($"SQL Server is ready on localhost,{hostPort}.");
                return CommandResult.Ok(step.StdOut);
            }
            catch (SqlException ex) when (DateTime.UtcNow < deadline)
            {
                // While SQL Server boots, failed logins are expected before the deadline, so they
                // are only logged at debug level.
                _log.LogDebug(ex, "SQL Server in {Container} not ready yet", containerName);
            }
            catch (SqlException ex)
            {
                return CommandResult.Fail($"SQL Server in container '{containerName}' did not accept connections: {ex.Message}");
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs as user 0 (root) so that chown is allowed, handing the mount to uid 10001 and group 0
    /// so SQL Server can write the files the host puts there.
    /// </summary>
    public Task<CommandResult> FixMountPermissionsAsync(string containerName, CancellationToken cancellationToken = default) =>
        RunAsync(["exec", "-u", "0", containerName, "sh", "-c", $"chown -R 10001:0 {ContainerDataDir}"], cancellationToken);

    /// <summary>
    /// The whole command is a single argument to sh -c, so its shell syntax is interpreted inside
    /// the container, not on the host.
    /// </summary>
    public Task<CommandResult> ExecInContainerAsync(string containerName, string shellCommand, CancellationToken cancellationToken = default) =>
        RunAsync(["exec", containerName, "sh", "-c", shellCommand], cancellationToken);

    private static Task<CommandResult> RunAsync(string[] arguments, CancellationToken cancellationToken) =>
        CommandResult.RunAsync(Docker, arguments, cancellationToken);
}
