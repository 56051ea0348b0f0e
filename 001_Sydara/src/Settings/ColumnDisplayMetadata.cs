/*
 * Immutable per-column display settings; every property is optional except IsVisible, which
 * defaults to true.
 */
namespace Sydara.Settings;

public sealed record ColumnDisplayMetadata
{
    public string? HeaderCaption { get; init; }
    public string? Format { get; init; }
    public int? DisplayIndex { get; init; }
    public int? ColSize { get; init; }
    public int? Mask { get; init; }
    public bool IsVisible { get; init; } = true;
}
