namespace Sydara.Schema;

/// <summary>
/// Parses a list fixed filter "Col:value;Col2:value" the same way <see cref="EntityRepository"/>
/// applies a schema's own <see cref="EntityListDefinition.FixedFilter"/>.
/// </summary>
public static class FixedFilterParser
{
    public static IReadOnlyDictionary<string, object>? Parse(string? spec) => EntityRepository.ParseFixedFilterSpec(spec);

    /// <summary>bool, then int, long, decimal (invariant culture); otherwise the text itself.</summary>
    public static object CoerceScalar(string raw) => EntityRepository.CoerceFixedFilterScalar(raw);
}
