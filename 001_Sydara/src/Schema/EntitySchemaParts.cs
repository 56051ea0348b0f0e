using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>
/// A read-only related table shown on the detail dialog: rows of <see cref="Schema"/> (or of
/// <see cref="Sql"/>) filtered by literal or "$Column" values and by master columns.
/// </summary>
public sealed class EntityRelatedTabDefinition
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "";

    [JsonPropertyName("sql")]
    public string? Sql { get; set; }

    [JsonPropertyName("columns")]
    public List<string> Columns { get; set; } = [];

    /// <summary>Related column → literal value, or "$Column" of the master.</summary>
    [JsonPropertyName("filters")]
    public Dictionary<string, string> Filters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Related column → master column.</summary>
    [JsonPropertyName("filterBy")]
    public Dictionary<string, string> FilterBy { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Posting to the ledgers (sys_GhiSo) after a save.</summary>
public sealed class EntityGhiSoDefinition
{
    [JsonPropertyName("allow")]
    public bool Allow { get; set; }

    [JsonPropertyName("maNVu")]
    public string MaNVu { get; set; } = "";

    [JsonPropertyName("loaiCT")]
    public string LoaiCt { get; set; } = "";
}
