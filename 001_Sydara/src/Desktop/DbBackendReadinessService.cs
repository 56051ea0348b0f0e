/*
 * Detects a DbBackendMode synchronously and awaits backend readiness, optionally reporting string
 * progress messages.
 */
namespace Sydara.Desktop;

public interface IDbBackendReadinessService
{
    DbBackendMode DetectMode();
    Task EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken = default);
}

public enum DbBackendMode
{
    Unknown,
    LocalDb,
    Docker,
    None,
}
