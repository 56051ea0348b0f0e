using System.Text.Json.Nodes;

namespace Sydara.Desktop;

/// <summary>
/// Reads and writes the desktop settings JSON file while preserving top-level sections other than <c>desktop</c>
/// (for example <c>email</c>). <c>mail</c> remains supported as a legacy read fallback during rollout.
/// Callers control when I/O happens; this type only transforms JSON.
/// </summary>
public interface IDesktopSettingsDocumentStore
{
    /// <summary>
    /// Returns the whole settings document so that sections other than desktop survive a later
    /// save.
    /// </summary>
    JsonObject LoadRoot();
    /// <summary>
    /// Writes the full root back, so pass the root from LoadRoot rather than only the desktop
    /// section.
    /// </summary>
    void SaveRoot(JsonObject root);
    string DescribeStorageLocation();
}
