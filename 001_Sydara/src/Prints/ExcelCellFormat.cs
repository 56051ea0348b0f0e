/*
 * Holds one cell's optional visual format as a JSON-serializable set of properties: bold, italic,
 * font size and name, background and foreground color strings, horizontal alignment and number
 * format. IsEmpty reports whether any property is set, and Clone copies every property into a new
 * instance.
 */
using System.Text.Json.Serialization;

namespace Sydara.Prints;

/// <summary>
/// Basic visual format persisted in <see cref="ExcelTemplateGridState"/>.
/// Full number-format strings and built-in formats map to <see cref="NumberFormat"/> via Excel codes when applied.
/// </summary>
public sealed class ExcelCellFormat
{
    [JsonPropertyName("bold")]
    public bool Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool Italic { get; set; }

    [JsonPropertyName("fontSize")]
    public float? FontSize { get; set; }

    [JsonPropertyName("fontName")]
    public string? FontName { get; set; }

    [JsonPropertyName("backgroundColor")]
    public string? BackgroundColor { get; set; }

    [JsonPropertyName("foregroundColor")]
    public string? ForegroundColor { get; set; }

    [JsonPropertyName("horizontalAlign")]
    public string? HorizontalAlign { get; set; }

    [JsonPropertyName("numberFormat")]
    public string? NumberFormat { get; set; }

    /// <summary>
    /// An empty FontName or HorizontalAlign counts as unset, but an empty color or NumberFormat
    /// string counts as set, because ApplyFormatToCell uses those empty strings to remove the fill,
    /// restore the theme text color or reset the format to General.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        !Bold && !Italic && !FontSize.HasValue && string.IsNullOrEmpty(FontName) &&
        BackgroundColor is null && ForegroundColor is null && string.IsNullOrEmpty(HorizontalAlign) &&
        NumberFormat is null;

    /// <summary>
    /// Every property is a value type or an immutable string, so changing the copy never changes
    /// the source.
    /// </summary>
    public ExcelCellFormat Clone() =>
        new()
        {
            Bold = Bold,
            Italic = Italic,
            FontSize = FontSize,
            FontName = FontName,
            BackgroundColor = BackgroundColor,
            ForegroundColor = ForegroundColor,
            HorizontalAlign = HorizontalAlign,
            NumberFormat = NumberFormat
        };
}
