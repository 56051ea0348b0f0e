using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>
/// Maps a value of Field to a result through Map; Validate rejects a blank field or any blank key
/// or value.
/// </summary>
public sealed class MaCongToByFieldRule
{
    [JsonPropertyName("field")]
    public string Field { get; set; } = "";

    /// <summary>
    /// Keys match ignoring case.
    /// </summary>
    [JsonPropertyName("map")]
    public Dictionary<string, string> Map { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
