/*
 * Describes one metric bound from JSON. It has a key and an optional label, a type that defaults
 * to rowSum, and optional sql, store, column, positive and negative column, and expression inputs.
 * It also carries named parameter bindings, plus format and width.
 */
using System.Text.Json.Serialization;

namespace Sydara.Schema;

public sealed class EntityToolbarMetricDefinition
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "rowSum";

    [JsonPropertyName("sql")]
    public string? Sql { get; set; }

    [JsonPropertyName("store")]
    public string? Store { get; set; }

    [JsonPropertyName("column")]
    public string? Column { get; set; }

    [JsonPropertyName("positiveColumn")]
    public string? PositiveColumn { get; set; }

    [JsonPropertyName("negativeColumn")]
    public string? NegativeColumn { get; set; }

    [JsonPropertyName("expression")]
    public string? Expression { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, EntityListParameterBinding> Parameters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default N0 is the .NET numeric format with group separators and no decimals.
    /// </summary>
    [JsonPropertyName("format")]
    public string? Format { get; set; } = "N0";

    [JsonPropertyName("width")]
    public string? Width { get; set; }
}
