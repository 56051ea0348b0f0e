/*
 * MauiProgram registers AppUpdateCoordinator as a singleton for this contract; the prepared update
 * from PrepareUpdateAsync, when not null, is what LaunchPreparedUpdateAsync takes.
 */
namespace Sydara.Maui.Updates;

public interface IAppUpdateCoordinator
{
    Task<AppUpdateStatus> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task<PreparedAppUpdate?> PrepareUpdateAsync(string version, CancellationToken cancellationToken = default);

    Task<bool> LaunchPreparedUpdateAsync(PreparedAppUpdate prepared, CancellationToken cancellationToken = default);

    PreparedAppUpdate? GetLocalPreparedUpdate();
}
