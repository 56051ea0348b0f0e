/*
 * Holds a summary block bound from JSON: an optional location string and a list of metric
 * definitions.
 */
using System.Text.Json.Serialization;

namespace Sydara.Schema;

public sealed class EntitySchemaSummary
{
    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("fields")]
    public List<EntityToolbarMetricDefinition> Fields { get; set; } = [];
}
