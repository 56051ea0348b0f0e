namespace Sydara.Schema;

using System;
using System.Text.Json.Serialization;

/// <summary>A dynamic quick filter declared inline in an entity's JSON schema.</summary>
public sealed class EntityQuickFilterDefinition
{
  /// <summary>
  /// Property names are fixed lowercase so schema JSON binds regardless of serializer naming
  /// policy; Key, Type and Column must be present.
  /// </summary>
  [JsonPropertyName("key")]
  public required string Key { get; set; }

  [JsonPropertyName("type")]
  public required string Type { get; set; }

  [JsonPropertyName("column")]
  public required string Column { get; set; }

  [JsonPropertyName("label")]
  public string? Label { get; set; }
}
