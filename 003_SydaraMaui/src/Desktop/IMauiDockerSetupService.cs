namespace Sydara.Maui.Desktop;

/// <summary>
/// Docker on this machine, through the docker CLI: the engine, the SQL Server image and the SQL Server
/// container whose <c>/sydara-data</c> folder is a host folder.
/// </summary>
public interface IMauiDockerSetupService
{
    Task<DockerStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Installs Docker Desktop without prompts (winget, Windows only).</summary>
    Task<CommandResult> TryInstallDockerSilentlyAsync(CancellationToken cancellationToken = default);

    Task OpenDockerInstallPageAsync();

    Task<CommandResult> StartDockerDesktopAsync(CancellationToken cancellationToken = default);

    Task<CommandResult> PullSqlServerImageAsync(string image, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes sure the SQL Server container <paramref name="containerName"/> runs (started if it exists,
    /// created from the SQL Server image with <paramref name="hostDataDir"/> mounted as
    /// <c>/sydara-data</c> and port 1433 published on <paramref name="hostPort"/> if not), then waits
    /// until SQL Server accepts the sa login.
    /// </summary>
    Task<CommandResult> EnsureSqlDeveloperContainerAsync(string containerName, string saPassword, int hostPort, string hostDataDir,
        IProgress<string>? progress, CancellationToken cancellationToken = default);

    /// <summary>Gives the mounted <c>/sydara-data</c> to the container's mssql user (uid 10001).</summary>
    Task<CommandResult> FixMountPermissionsAsync(string containerName, CancellationToken cancellationToken = default);

    /// <summary>Runs <paramref name="shellCommand"/> with <c>sh -c</c> inside the container.</summary>
    Task<CommandResult> ExecInContainerAsync(string containerName, string shellCommand, CancellationToken cancellationToken = default);
}
