using System.Globalization;
using System.Linq;
using System.Text.Json;
using MudBlazor;

namespace Sydara.Components.Crm.SurveyRequest;

/// <summary>File đính kèm khảo sát (file survey).</summary>
public sealed class SurveyAnswerFileItemDto
{
    public string name { get; set; }

    public string type { get; set; }

    public string content { get; set; }
}

public readonly record struct DropdownCell(string Label, Color ChipColor);

public static class SurveyRequestAnswerDisplay
{
    /// <summary>Định dạng ngày khảo sát: ngày/tháng/năm giờ:phút (hiển thị cột/bảng).</summary>
    internal const string DateTimeShortFormat = "dd/MM/yy HH:mm";

    private static readonly Color[] ChoiceChipPalette =
    {
        Color.Primary,
        Color.Secondary,
        Color.Tertiary,
        Color.Info,
        Color.Success,
        Color.Warning,
        Color.Error,
        Color.Dark
    };

    private static Color GetChoiceChipColor(string valueKey)
    {
        // Colour depends only on the value, case-insensitively, so the same answer gets the same
        // chip within a process; string hashes are randomised per process, so colours may differ
        // between runs.
        var h = (uint)valueKey.GetHashCode(StringComparison.OrdinalIgnoreCase);
        // Casting to uint keeps negative hashes from producing a negative index.
        return ChoiceChipPalette[h % (uint)ChoiceChipPalette.Length];
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Hiển thị văn bản cho một ô câu trả lời; file survey trả về chuỗi rỗng.
    /// </summary>
    public static string FormatAnswerCell(SurveyRequestFieldColumn col, SurveyRequestListRow row)
    {
        if (!row.AnswersByFieldId.TryGetValue(col.Id, out var raw))
            return "";

        if (string.IsNullOrEmpty(raw))
            return "";

        // File answers are rendered elsewhere, so their cell text is blank.
        if (TryGetSurveyFileItems(col, raw, out _))
            return "";

        // Date columns are tried first so a date is never shown as a raw choice key.
        if (string.Equals(col.InputType, "date", StringComparison.OrdinalIgnoreCase)
            && TryFormatSurveyDateAnswer(raw, out var shortDate))
            return shortDate;

        if (col.ChoiceTextByValue != null && col.ChoiceTextByValue.TryGetValue(raw.Trim(), out var mapped))
            return mapped;

        // Non-date columns still get date formatting when the whole value parses as a date that
        // states its year.
        if (HasExplicitYear(raw) && TryFormatSurveyDateAnswer(raw, out var anyDate))
            return anyDate;

        return raw;
    }

    /// <summary>Ô dropdown: nhãn theo phương án (hoặc chính value), màu chip theo hash của value.</summary>
    public static bool TryGetDropdownCell(SurveyRequestFieldColumn col, SurveyRequestListRow row, out DropdownCell cell)
    {
        cell = default;
        if (!col.IsDropdown)
            return false;
        if (!row.AnswersByFieldId.TryGetValue(col.Id, out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;

        // Lookup and colour use the trimmed value, so " A" and "A" share a label and colour.
        var v = raw.Trim();
        string label;
        if (col.ChoiceTextByValue != null && col.ChoiceTextByValue.TryGetValue(v, out var mapped)
            && !string.IsNullOrEmpty(mapped))
            label = mapped;
        else
            label = v;

        cell = new DropdownCell(label, GetChoiceChipColor(v));
        return true;
    }

    /// <summary>Bỏ các lớp <c>"..."</c> bọc ngoài (dữ liệu không chuẩn hóa).</summary>
    private static string NormalizeAnswerForDateParse(string raw)
    {
        var t = raw.Trim();
        // Strips any number of matching quote layers, e.g. "\"\"2024-01-02\"\"" becomes the bare
        // date.
        while (t.Length >= 2 && t.StartsWith('"') && t.EndsWith('"'))
            t = t[1..^1].Trim();

        return t.Trim('"').Trim();
    }

    private static bool HasExplicitYear(string raw)
    {
        var t = NormalizeAnswerForDateParse(raw);
        return (DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
                || DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out d))
               && t.Contains(d.Year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    private static bool TryFormatSurveyDateAnswer(string raw, out string formatted)
    {
        formatted = "";
        var t = NormalizeAnswerForDateParse(raw);
        if (string.IsNullOrWhiteSpace(t))
            return false;
        // Invariant parse first handles ISO text; the current-culture fallback accepts locally
        // typed dates.
        if (DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtInv)
            || DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out dtInv))
        {
            formatted = dtInv.ToString(DateTimeShortFormat, CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    public static bool TryGetSurveyFileItems(SurveyRequestFieldColumn col, string raw, out List<SurveyAnswerFileItemDto> items)
    {
        items = new List<SurveyAnswerFileItemDto>();
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var trimmed = raw.TrimStart();
        var isFileColumn = string.Equals(col.FieldType, "file", StringComparison.OrdinalIgnoreCase);
        // Outside file columns, a JSON array mentioning "content" is still treated as files.
        var looksLikeFileArray = trimmed.StartsWith('[') && trimmed.Contains("\"content\"", StringComparison.Ordinal);
        if (!isFileColumn && !looksLikeFileArray)
            return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<List<SurveyAnswerFileItemDto>>(raw, JsonOpts);
            if (parsed == null || parsed.Count == 0)
                return false;
            // Entries without content are dropped; true only if at least one usable file remains.
            items = parsed.Where(x => !string.IsNullOrWhiteSpace(x.content)).ToList();
            return items.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryGetSurveyFileItems(SurveyRequestFieldColumn col, SurveyRequestListRow row,
        out List<SurveyAnswerFileItemDto> items)
    {
        items = new List<SurveyAnswerFileItemDto>();
        if (!row.AnswersByFieldId.TryGetValue(col.Id, out var raw))
            return false;
        return TryGetSurveyFileItems(col, raw, out items);
    }

    /// <summary>
    /// Đường dẫn tải file survey: giú nguyên URL tuyệt đối http(s) (vd. R2 CDN) — không gắn lại prefix và không chuẩn hóa lại mọi <c>/upload/</c> bên trong URL.  
    /// Đường dẫn tương đối được gắn base CRM legacy; <c>upload/undefined</c> trả về null.
    /// </summary>
    public static string ResolveSurveyFileUrl(string content) => ResolveSurveyCrmUploadUrl(content);

    /// <summary>URL xem/tải upload phản hồi khảo sát: absolute http(s) được giữ nguyên.</summary>
    public static string ResolveSurveyCrmUploadUrl(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        var t = content.Trim();
        // Links ending in "undefined" come from uploads that never stored a path, so no URL is
        // produced.
        if (t.Contains("upload/undefined", StringComparison.OrdinalIgnoreCase)
            || t.EndsWith("/undefined", StringComparison.OrdinalIgnoreCase))
            return null;

        if (Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            return t;

        const string uploadBase = "https://app.survey-crm.example/upload/";
        var rel = t.Replace('\\', '/').TrimStart('/');
        // Repeated leading "upload/" segments are removed so the base is not doubled, e.g.
        // "/upload/upload/a.png" becomes base + "a.png".
        while (rel.StartsWith("upload/", StringComparison.OrdinalIgnoreCase))
            rel = rel[7..].TrimStart('/');

        if (rel.Length == 0)
            return null;
        return uploadBase + rel;
    }

    /// <summary>
    /// Ảnh dùng được trong &lt;img&gt;: không nhận heic/heif trong type.
    /// </summary>
    public static bool IsWebDisplayImage(SurveyAnswerFileItemDto f)
    {
        var t = f.type ?? "";
        // HEIC/HEIF is rejected before the image/ check because it would otherwise pass as an
        // image.
        if (t.Contains("heic", StringComparison.OrdinalIgnoreCase) || t.Contains("heif", StringComparison.OrdinalIgnoreCase))
            return false;
        if (t.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return true;
        return HasRasterImageExtension(f.name) || HasRasterImageExtension(f.content);
    }

    /// <summary>
    /// Đuôi file ảnh hiển thị được trên web (JPEG, PNG, GIF, WebP, BMP, SVG).
    /// </summary>
    private static bool HasRasterImageExtension(string pathOrName)
    {
        var ext = GetFileExtension(pathOrName);
        if (ext.Length == 0)
            return false;
        return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".svg", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetFileExtension(string pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
            return "";
        // Fragment and query are cut off first so "a.png?v=2" yields ".png".
        var j = pathOrName.Trim().Split('#', 2, StringSplitOptions.None)[0].Split('?', 2, StringSplitOptions.None)[0]
            .Trim()
            .Replace('\\', '/');
        return Path.GetExtension(j);
    }
}
