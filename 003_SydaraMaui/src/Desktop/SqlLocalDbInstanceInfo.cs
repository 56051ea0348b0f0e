/*
 * Immutable record of an instance's name, running state, version and pipe name.
 */
namespace Sydara.Maui.Desktop;

public sealed record SqlLocalDbInstanceInfo(
    string Name,
    bool IsRunning,
    string Version,
    string PipeName
);
