/*
 * Declares the JSON-bound model of a PDF document template and a hook for loading image files by
 * stored path. PdfTemplate carries page size, orientation, margins and default font size, plus an
 * ordered list of sections. Each PdfTemplateSection is one flat class whose mostly nullable
 * properties cover every kind of section, and its Type string tells the kinds apart. Property
 * initializers supply the defaults that remain when a JSON document omits a key. The Excel export
 * receives an IPdfImagePathResolver, and NullPdfImagePathResolver is an implementation that finds
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Sydara.Prints;

/// <summary>Truy cập file ảnh trong phạm vi web root (PdfPrint).</summary>
public interface IPdfImagePathResolver
{
    /// <summary>
    /// Takes a stored path that may be null and returns the file's bytes or null; the Excel export
    /// hands the resolver to CellImageBytes.TryResolve and writes the column's raw text into the
    /// cell when no non-empty bytes come back.
    /// </summary>
    byte[]? TryLoad(string? storedPath);
}

/// <summary>Không hỗ trợ đường dẫn ảnh (giữ placeholder nếu có).</summary>
public sealed class NullPdfImagePathResolver : IPdfImagePathResolver
{
    /// <summary>
    /// Returns null for every input, null included, so it can fill a resolver parameter without
    /// reading any file.
    /// </summary>
    public byte[]? TryLoad(string? storedPath) => null;
}

/// <summary>
/// Template chứng từ PDF (tiêu đề, đoạn, bảng master–detail, ký tên).
/// </summary>
public sealed class PdfTemplate
{
    /// <summary>
    /// JsonIgnore keeps both properties out of serialized JSON and leaves them unset after
    /// deserializing, so they must be assigned separately.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public long DbId { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string? FileReport { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("title")] public string? Title { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null when the JSON has no entityKey.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("entityKey")] public string EntityKey { get; set; } = "";
    /// <summary>
    /// Paper size and orientation are free strings; nothing here checks them against a fixed set of
    /// values.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("paperSize")] public string PaperSize { get; set; } = "A4";
    [System.Text.Json.Serialization.JsonPropertyName("orientation")] public string Orientation { get; set; } = "Portrait";
    [System.Text.Json.Serialization.JsonPropertyName("pageWidthMm")] public float? PageWidthMm { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("pageHeightMm")] public float? PageHeightMm { get; set; }
    /// <summary>
    /// Created up front so that a template with no margins key still gets 18 on every side.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("margins")] public PdfMargins Margins { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("defaultFontSize")] public float DefaultFontSize { get; set; } = 10;
    /// <summary>
    /// Sections keep the order they have in the JSON array; an absent key leaves an empty list
    /// rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sections")] public List<PdfTemplateSection> Sections { get; set; } = [];
}

public sealed class PdfMargins
{
    [System.Text.Json.Serialization.JsonPropertyName("top")] public float Top { get; set; } = 18;
    [System.Text.Json.Serialization.JsonPropertyName("right")] public float Right { get; set; } = 18;
    [System.Text.Json.Serialization.JsonPropertyName("bottom")] public float Bottom { get; set; } = 18;
    [System.Text.Json.Serialization.JsonPropertyName("left")] public float Left { get; set; } = 18;
}

public sealed class PdfTemplateSection
{
    /// <summary>
    /// A new section gets the first 8 hex characters of a fresh GUID in N format (32 digits, no
    /// hyphens); an id read from JSON replaces it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    [System.Text.Json.Serialization.JsonPropertyName("type")] public string Type { get; set; } = "";
    /// <summary>
    /// Sections without an enabled key count as enabled.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("text")] public string? Text { get; set; }
    /// <summary>
    /// Nullable style values keep "not set" apart from an explicit false or zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("fontSize")] public float? FontSize { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("bold")] public bool? Bold { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("italic")] public bool? Italic { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("align")] public string? Align { get; set; }
    /// <summary><c>[company.ten_cau_hinh]</c> — từ SQL hoặc Blazor template (CompanyValues trong JSON).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("companyFields")] public List<string>? CompanyFields { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("headerRightFields")] public List<PdfFieldBinding>? HeaderRightFields { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("showLogo")] public bool? ShowLogo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("logoPosition")] public string? LogoPosition { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("logoWidth")] public float? LogoWidth { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("logoHeight")] public float? LogoHeight { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("logoBase64")] public string? LogoBase64 { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("useCompanyLogo")] public bool? UseCompanyLogo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("layout")] public string? Layout { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("leftFields")] public List<PdfFieldBinding>? LeftFields { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rightFields")] public List<PdfFieldBinding>? RightFields { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("columns")] public List<PdfTableColumn>? Columns { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("showRowNumber")] public bool? ShowRowNumber { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rowNumberHeader")] public string? RowNumberHeader { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rowNumberWidth")] public float? RowNumberWidth { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("labelColumns")] public int? LabelColumns { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("labelWidthMm")] public float? LabelWidthMm { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("labelHeightMm")] public float? LabelHeightMm { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("barcodeHeightMm")] public float? BarcodeHeightMm { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("labelUseQr")] public bool? LabelUseQr { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("fields")] public List<PdfFieldBinding>? Fields { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("labels")] public List<string>? Labels { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("signatureSlots")] public List<PdfSignatureSlot>? SignatureSlots { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("dateTimeFormat")] public string? DateTimeFormat { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("thickness")] public float? Thickness { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("color")] public string? Color { get; set; }
}
