/*
 * Holds one audit payload. Info, ItemFields, Items and Refs serialize under the one-letter JSON
 * names m, f, d and r. Action, CacheInfo and CacheItems are left out of JSON. HasChange looks only
 * at the serialized collections. GetPreviousItem reads the earlier copy of an item from
 * CacheItems.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sydara.Audit;
public sealed class AuditData
{
    [JsonPropertyName("m")]
    public Dictionary<string, object> Info { get; set; } = [];

    [JsonPropertyName("f")]
    public List<string> ItemFields { get; set; } = [];

    [JsonPropertyName("d")]
    public List<Dictionary<string, object>> Items { get; set; } = [];

    [JsonPropertyName("r")]
    public Dictionary<string, Dictionary<string, object>> Refs { get; set; } = [];

    [JsonIgnore]
    public string Action { get; set; } = "";

    [JsonIgnore]
    public Dictionary<string, object> CacheInfo { get; set; } = [];

    [JsonIgnore]
    public Dictionary<string, Dictionary<string, object>> CacheItems { get; set; } = [];

    public bool HasChange()
    {
        // ItemFields is not checked, so a payload with only field names and no items counts as
        // unchanged.
        return (Info is { Count: > 0 }) || (Items is { Count: > 0 }) || (Refs is { Count: > 0 });
    }

    public Dictionary<string, object> GetPreviousItem(string id)
    {
        if (CacheItems == null)
            return null;

        // An id that is not cached leaves prev null, so callers get null for both a missing cache
        // and a missing id.
        CacheItems.TryGetValue(id, out var prev);
        return prev;
    }
}
