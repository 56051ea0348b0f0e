/*
 * Where a downloaded package, its extraction folder and its restart executable are expected to be.
 */
namespace Sydara.Maui.Updates;

public sealed record PreparedAppUpdate(
    string Version,
    string ZipPath,
    string StagingDirectory,
    string RestartExecutablePath);
