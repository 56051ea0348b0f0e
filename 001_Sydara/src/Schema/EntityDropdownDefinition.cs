/*
 * Holds the JSON-bound settings of one dropdown or autocomplete: its SQL source, the result
 * columns used for value, label, description and badge, and its query parameters.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>Reusable dropdown/autocomplete contract resolved from entity schema JSON.</summary>
public sealed class EntityDropdownDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    /// <summary>
    /// Defaults to Text when the JSON gives no commandType.
    /// </summary>
    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = "Text";

    [JsonPropertyName("valueColumn")]
    public string ValueColumn { get; set; }

    [JsonPropertyName("labelColumn")]
    public string LabelColumn { get; set; }

    [JsonPropertyName("descriptionColumn")]
    public string DescriptionColumn { get; set; }

    /// <summary>
    /// Starts as an empty list, so an omitted displayColumns reads as empty rather than null.
    /// </summary>
    [JsonPropertyName("displayColumns")]
    public List<string> DisplayColumns { get; set; } = new();

    [JsonPropertyName("badgeColumn")]
    public string BadgeColumn { get; set; }

    /// <summary>
    /// Not read from JSON, so any badge formatter must be assigned in code after loading.
    /// </summary>
    [JsonIgnore]
    public Func<string, string> FormatBadge { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();

    [JsonPropertyName("parameterTypes")]
    public Dictionary<string, string> ParameterTypes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("options")]
    public Dictionary<string, string> Options { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
