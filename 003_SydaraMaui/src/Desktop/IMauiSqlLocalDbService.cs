namespace Sydara.Maui.Desktop;

/// <summary>
/// SQL Server Express LocalDB on this machine: its instances (through SqlLocalDB.exe) and the databases
/// attached to them. LocalDB exists on Windows only; elsewhere every call answers that it is unavailable.
/// </summary>
public interface IMauiSqlLocalDbService
{
    Task<IEnumerable<SqlLocalDbInstanceInfo>> ListInstancesAsync(CancellationToken cancellationToken = default);

    Task<CommandResult> StartInstanceAsync(string instanceName, CancellationToken cancellationToken = default);

    Task<CommandResult> StopInstanceAsync(string instanceName, CancellationToken cancellationToken = default);

    /// <summary>Creates the instance when it does not exist, then starts it.</summary>
    Task<CommandResult> EnsureInstanceAsync(string instanceName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attaches <paramref name="mdfPath"/> as <paramref name="databaseName"/>. A database already attached
    /// under that name is detached first when <paramref name="replaceExisting"/>, else left as it is.
    /// </summary>
    Task<CommandResult> AttachMdfAsync(string instanceName, string mdfPath, string databaseName, bool replaceExisting, CancellationToken cancellationToken = default);

    /// <summary>User databases of the instance; empty when it cannot be reached.</summary>
    Task<IEnumerable<string>> ListDatabasesAsync(string instanceName, CancellationToken cancellationToken = default);
}
