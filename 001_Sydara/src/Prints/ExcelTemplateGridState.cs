/*
 * Holds a snapshot of a worksheet grid (sheet name, an origin that defaults to row 1 and column 1,
 * rows of cell text and rows of cell formats) and converts it to and from indented camelCase JSON.
 * Null properties are left out on write. Reading gives null instead of throwing when the input is
 * blank or malformed.
 */
namespace Sydara.Prints;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Excel template grid state serialized as JSON.</summary>
public sealed class ExcelTemplateGridState
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("sheetName")]
    public string SheetName { get; set; }

    [JsonPropertyName("originRow")]
    public int OriginRow { get; set; } = 1;

    [JsonPropertyName("originCol")]
    public int OriginCol { get; set; } = 1;

    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; set; }

    [JsonPropertyName("formats")]
    public List<List<ExcelCellFormat>> Formats { get; set; }

    public static string Serialize(ExcelTemplateGridState state) =>
        JsonSerializer.Serialize(state, JsonOpts);

    /// <summary>
    /// Returns null for null, empty or whitespace input and for any exception raised while parsing,
    /// so callers treat null as "no usable state". A stored SchemaVersion is read back as-is and is
    /// not compared with CurrentSchemaVersion.
    /// </summary>
    public static ExcelTemplateGridState? TryDeserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ExcelTemplateGridState>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The explicit JsonPropertyName attributes take precedence over the camelCase policy, and
    /// case-insensitive matching lets keys that differ only in letter case still bind on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
