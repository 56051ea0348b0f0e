/*
 * Holds a field name and a string-to-string map. The map always compares keys ignoring case,
 * whatever dictionary JSON or code assigns to it.
 */
using System.Text.Json.Serialization;

namespace Sydara.Schema;

public sealed class MaCongToByFieldRule
{
    [JsonPropertyName("field")]
    public string Field { get; set; } = "";

    [JsonPropertyName("map")]
    public Dictionary<string, string> Map
    {
        get => _map;
        // A dictionary that already uses OrdinalIgnoreCase is kept as is; any other is copied. If
        // copied keys differ only by case, the last one enumerated wins. Null is stored as null.
        set => _map = value is null || value.Comparer == StringComparer.OrdinalIgnoreCase
            ? value!
            : IgnoreCase(value);
    }

    private Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> IgnoreCase(Dictionary<string, string> source)
    {
        var copy = new Dictionary<string, string>(source.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source)
            copy[pair.Key] = pair.Value;
        return copy;
    }
}
