/*
 * Holds the update manifest JSON that the coordinator downloads and deserializes, with each
 * property bound to a fixed camelCase key.
 */
using System.Text.Json.Serialization;

namespace Sydara.Maui.Updates;

public sealed class AppUpdateManifest
{
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("minimumVersion")]
    public string? MinimumVersion { get; set; }

    [JsonPropertyName("build")]
    public int? Build { get; set; }

    [JsonPropertyName("releaseNotesUrl")]
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>
    /// Defaults to an empty map, so a manifest without an assets key gives null platform assets
    /// instead of a null reference.
    /// </summary>
    [JsonPropertyName("assets")]
    public AppUpdateAssetMap Assets { get; set; } = new();
}

public sealed class AppUpdateAssetMap
{
    [JsonPropertyName("windows")]
    public AppUpdateAsset? Windows { get; set; }

    /// <summary>
    /// Read only in Mac Catalyst builds; Windows and plain builds take the Windows asset.
    /// </summary>
    [JsonPropertyName("maccatalyst")]
    public AppUpdateAsset? MacCatalyst { get; set; }
}

public sealed class AppUpdateAsset
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}
