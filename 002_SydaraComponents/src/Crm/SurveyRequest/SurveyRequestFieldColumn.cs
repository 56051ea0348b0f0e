/*
 * Turns one field-definition row into a column description for the survey answer table. It reads
 * the field's JSON setting for choices, then decides whether the column is a choice field and
 * picks a display title. FromRow is the only constructor path. It trims every string it copies,
 * and it leaves both choice collections null when no usable choice exists.
 */
namespace Sydara.Components.Crm.SurveyRequest;

using System.Collections.Generic;
using System.Text.Json;

public sealed class SurveyRequestFieldColumn
{
    /// <summary>
    /// Case-insensitive matching lets "Choices", "Value" or "Text" in the stored JSON bind to the
    /// lowercase DTO properties below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public required long Id { get; init; }
    public required string Field { get; init; }
    public required string Title { get; init; }
    /// <summary>Kiểu trường trên form (text, textarea, dropdown, …).</summary>
    public string FieldType { get; init; }
    public string InputType { get; init; }
    /// <summary>Trường chọn từ phương án (field_type hoặc setting).</summary>
    public bool IsDropdown { get; init; }
    /// <summary>Giá trị lưu → nhãn hiển thị (từ <c>setting.choices</c>).</summary>
    public IReadOnlyDictionary<string, string> ChoiceTextByValue { get; init; }
    /// <summary>Theo thứ tự khai báo trong form (không xáo trộn).</summary>
    public IReadOnlyList<(string Value, string Text)> ChoiceOptionsOrdered { get; init; }

    /// <summary>
    /// Setting parse failures are swallowed, so a bad setting only loses the choice map and never
    /// the column itself.
    /// </summary>
    public static SurveyRequestFieldColumn FromRow(DefSqlRow r)
    {
        IReadOnlyDictionary<string, string> choiceMap = null;
        IReadOnlyList<(string, string)> choiceOrdered = null;
        var setting = r.Setting?.Trim();
        if (!string.IsNullOrEmpty(setting))
        {
            try
            {
                var st = JsonSerializer.Deserialize<SurveyFieldSettingDto>(setting, JsonOpts);
                // A missing or empty choices array skips the map building, so choiceMap and
                // choiceOrdered stay null.
                if (st?.choices is { Count: > 0 })
                {
                    // Keys compare ignoring case, so "A" and "a" share one entry and the later
                    // label wins, while the ordered list still keeps both. For example,
                    // [{value:"A",text:"Yes"},{value:"a",text:"No"}] gives a map of {"A":"No"} and
                    // a list of [("A","Yes"),("a","No")].
                    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var ordered = new List<(string, string)>();
                    foreach (var c in st.choices)
                    {
                        var v = c.value?.Trim();
                        // A choice with a blank value is dropped from both collections, even if it
                        // has text.
                        if (string.IsNullOrEmpty(v))
                            continue;
                        var t = c.text?.Trim();
                        // A choice without text is labelled by its own value.
                        var label = string.IsNullOrEmpty(t) ? v : t;
                        dict[v] = label;
                        ordered.Add((v, label));
                    }

                    // Both collections are assigned only together and only when they are
                    // non-empty, so callers can null-check instead of counting.
                    if (dict.Count > 0)
                    {
                        choiceMap = dict;
                        choiceOrdered = ordered;
                    }
                }
            }
            catch
            {
                /* bỏ qua setting sai định dạng JSON */
            }
        }

        var ft = r.FieldType?.Trim();
        var it = r.InputType?.Trim();
        // Any of the listed type names, or a non-empty choice map, makes the column a dropdown.
        // For example, a field type of "checkbox" with two valid choices is still treated as a
        // dropdown.
        var isDropdown = string.Equals(ft, "dropdown", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(ft, "radio", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(ft, "select", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(ft, "radiogroup", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(it, "select", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(it, "radio", StringComparison.OrdinalIgnoreCase)
                         || (choiceMap != null && choiceMap.Count > 0);
        // The title falls back from Title to Field to "#" plus Id. A whitespace-only Field trims
        // to "", which is not null, so the "#Id" form is used only when Field is null.
        var title = !string.IsNullOrWhiteSpace(r.Title) ? r.Title.Trim() : (r.Field?.Trim() ?? $"#{r.Id}");
        return new SurveyRequestFieldColumn
        {
            Id = r.Id,
            Field = r.Field?.Trim() ?? "",
            Title = title,
            FieldType = ft,
            InputType = it,
            IsDropdown = isDropdown,
            ChoiceTextByValue = choiceMap,
            ChoiceOptionsOrdered = choiceOrdered
        };
    }

    /// <summary>
    /// Chỉ xử lý <c>value</c> / <c>text</c> trong <c>choices</c>.
    /// </summary>
    private sealed class SurveyFieldSettingDto
    {
        public List<SurveyFieldChoiceDto> choices { get; set; }
    }

    /// <summary>Một phương án khảo sát (chỉ value + text).</summary>
    private sealed class SurveyFieldChoiceDto
    {
        public string value { get; set; }
        public string text { get; set; }
    }
}
