/*
 * Holds the update settings MauiProgram binds from AppUpdate; SYDARA_AppUpdate__ environment
 * variables override them.
 */
namespace Sydara.Maui.Updates;

/// <summary>Settings section "AppUpdate".</summary>
public sealed class AppUpdateOptions
{
    public bool Enabled { get; set; }

    public bool CheckOnStartup { get; set; }

    public string? ManifestUrl { get; set; }

    public string? ExtractRoot { get; set; }
}
