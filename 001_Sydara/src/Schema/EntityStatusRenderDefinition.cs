using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>
/// Optional per-column status display contract from schema JSON.
/// <list type="table">
///   <listheader><term>Type</term><description>What to render; omitted or unknown defaults to plain text.</description></listheader>
///   <item><term>box</term><description>Rounded pill around the resolved label (Brand.json label when present).</description></item>
///   <item><term>icon</term><description>Emoji glyph from Brand.json ListType or raw value; plain text if unmapped.</description></item>
///   <item><term>color</term><description>Same badge chrome as <c>box</c>; theme default background (<c>Inherit</c>). Per-row colors via <see cref="ColorColumn"/>.</description></item>
/// </list>
/// <c>type: none</c> renders as plain text. 
/// Unset or invalid <c>type</c> values fall back to plain text.
/// <see cref="ListType"/> selects a brand dictionary (<c>genericBooleans</c> per-column overrides, short strings such as <c>error-active</c>, etc.);
/// otherwise the row value is used as the key. <c>box</c> / <c>icon</c> / <c>color</c> use that same id for labels and icon ids. For <c>active</c>/
/// <c>inactive</c>, if no dictionary is set, the label is derived from truthy/falsy value.
/// </summary>
public sealed class EntityStatusRenderDefinition
{
    /// <summary>
    /// Unset, "none" or unknown values render as plain text.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// When set, this picks the brand dictionary; otherwise the row value itself is used as the
    /// key.
    /// </summary>
    [JsonPropertyName("listType")]
    public string ListType { get; set; }

    [JsonPropertyName("labelColumn")]
    public string LabelColumn { get; set; }

    /// <summary>
    /// Names a row column for per-row colors with the "color" type.
    /// </summary>
    [JsonPropertyName("colorColumn")]
    public string ColorColumn { get; set; }
}
