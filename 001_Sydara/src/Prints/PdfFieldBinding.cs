/*
 * Declares the JSON-bound pieces a PDF template section refers to: a labelled field binding, a
 * table column and a signature slot. Each piece has defaults that stand when the JSON omits a key.
 */
using System.Text.Json.Serialization;

namespace Sydara.Prints;

public sealed class PdfFieldBinding
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("field")] public string Field { get; set; } = "";
    [JsonPropertyName("format")] public string? Format { get; set; }
    [JsonPropertyName("bold")] public bool? Bold { get; set; }
    [JsonPropertyName("italic")] public bool? Italic { get; set; }
    /// <summary>
    /// Null style and rendering flags mean "not set", which is kept apart from an explicit false.
    /// </summary>
    [JsonPropertyName("renderAsQr")] public bool? RenderAsQr { get; set; }
}

public sealed class PdfTableColumn
{
    [JsonPropertyName("header")] public string Header { get; set; } = "";
    [JsonPropertyName("field")] public string Field { get; set; } = "";
    /// <summary>"Relative" or "Absolute"</summary>
    [JsonPropertyName("widthType")] public string WidthType { get; set; } = "Relative";
    /// <summary>
    /// With no JSON values, a column is relative with weight 1.
    /// </summary>
    [JsonPropertyName("width")] public float Width { get; set; } = 1;
    [JsonPropertyName("align")] public string? Align { get; set; }
    [JsonPropertyName("format")] public string? Format { get; set; }
    [JsonPropertyName("bold")] public bool? Bold { get; set; }
    [JsonPropertyName("italic")] public bool? Italic { get; set; }
    [JsonPropertyName("renderAsBarcode")] public bool? RenderAsBarcode { get; set; }
    /// <summary>Ô nhận nếu là đường dẫn file ảnh (image/*) hoặc data URI base64.</summary>
    [JsonPropertyName("renderAsImage")] public bool? RenderAsImage { get; set; }
    [JsonPropertyName("imageMaxHeightPt")] public float? ImageMaxHeightPt { get; set; }
}

public sealed class PdfSignatureSlot
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    /// <summary>
    /// Unlike a table column's field, this one is optional and stays null when absent.
    /// </summary>
    [JsonPropertyName("field")] public string? Field { get; set; }
}
