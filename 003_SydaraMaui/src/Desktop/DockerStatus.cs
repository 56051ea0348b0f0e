namespace Sydara.Maui.Desktop;

/// <summary>
/// Whether the docker CLI is installed and its engine answers, with the versions it reports or the reason
/// it does not.
/// </summary>
public sealed record DockerStatus(bool IsInstalled, bool IsRunning, string VersionText, string ErrorMessage);
