namespace Sydara.Maui.Desktop;

/// <summary>
/// The demo databases a new user can start with: the catalog, and installing one entry as the active
/// database profile.
/// </summary>
public interface IDemoDatabaseSetupService
{
    Task<IReadOnlyList<DemoDatabaseEntry>> FetchCatalogAsync(CancellationToken cancellationToken = default);

    Task InstallAsync(DemoDatabaseEntry entry, DemoInstallMode mode, IProgress<string> progress, CancellationToken cancellationToken = default);
}
