/*
 * Result of an update check; PreparedUpdate is set only when a matching package is already
 * downloaded.
 */
namespace Sydara.Maui.Updates;

public sealed record AppUpdateStatus(
    bool IsUpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string? ReleaseNotesUrl,
    string? Message,
    PreparedAppUpdate? PreparedUpdate = null);
