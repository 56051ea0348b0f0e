/*
 * Wraps the shared DropdownEditor as a status picker. Its options come from dbo.sys_List rows of
 * ListType 'cboTrangThaiPBCV', and it paints a small colour badge from each row's MaMau value.
 * OnParametersSet points the column's dropdown source at that query. OnParametersSetAsync looks up
 * the colour for the bound Value only when the trimmed value changes. OnSelectedOptionChangedAsync
 * takes the colour straight from the picked option and records its key, so the next parameter pass
 * skips the lookup. Both paths pass the raw text through NormalizeColor, and the badge and root
 * class all key off the resulting _selectedColor.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared.Editors
{
  public class TrangThaiCongViecDropdownEditor : DropdownEditorWrapperBase
  {
    /// <summary>
    /// Trimmed Value that the colour fields were last worked out for. Comparing against it is what
    /// keeps OnParametersSetAsync from querying the database on every render.
    /// </summary>
    private string _resolvedValue;
    /// <summary>
    /// Colour as accepted by NormalizeColor, or null. It drives both the badge and the
    /// has-selected-color class.
    /// </summary>
    private string _selectedColor;
    /// <summary>
    /// MaMau text as stored, shown unchanged as the badge tooltip, while only its normalised form
    /// goes into the style.
    /// </summary>
    private string _selectedRawMaMau;

    [Inject] private AppDatabase AppDb { get; set; }

    /// <summary>
    /// The extra class switches on the left padding in the style block below, so the input text
    /// moves right only when the badge is actually drawn.
    /// </summary>
    private string RootClass => string.IsNullOrWhiteSpace(_selectedColor)
      ? "trangthai-editor"
      : "trangthai-editor has-selected-color";

    private string RootStyle => "width:100%;";

    /// <summary>
    /// Draws a row stack holding the inner DropdownEditor and, when a colour is known, a badge. The
    /// style block after it positions the badge absolutely over the input's left edge, with
    /// pointer-events off so clicks still reach the input.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<MudStack>(0);
      builder.AddComponentParameter(1, "Row", true);
      builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
      builder.AddComponentParameter(3, "Spacing", 1);
      builder.AddComponentParameter(4, "Class", RootClass);
      builder.AddComponentParameter(5, "Style", RootStyle);
      builder.AddAttribute(6, nameof(MudStack.ChildContent), (RenderFragment)(inner =>
      {
        inner.OpenComponent<DropdownEditor>(7);
        inner.AddComponentParameter(8, "Column", Column);
        inner.AddComponentParameter(9, "Label", Label ?? string.Empty);
        inner.AddComponentParameter(10, "Value", Value);
        inner.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChangedCallback));
        inner.AddComponentParameter(12, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedOptionChangedAsync));
        // A caller-supplied ItemTemplate wins; otherwise each option gets the swatch-plus-text
        // template below.
        inner.AddComponentParameter(13, "ItemTemplate", ItemTemplate ?? StatusItemTemplate);
        inner.AddComponentParameter(14, "Clearable", Clearable);
        inner.AddComponentParameter(15, "Disabled", Disabled);
        inner.AddComponentParameter(16, "Class", Class);
        inner.AddComponentParameter(17, "Variant", Variant);
        inner.AddComponentParameter(18, "OnAddNewClicked", EventCallback.Factory.Create(this, OnAddNewClicked));
        inner.AddComponentParameter(19, "OnEditClicked", EventCallback.Factory.Create<string>(this, OnEditClicked));
        inner.CloseComponent();

        // The badge is skipped for null, empty or rejected colours. For example, a MaMau of
        // 'rgb(1,2,3)' fails NormalizeColor and leaves no badge.
        if (!string.IsNullOrWhiteSpace(_selectedColor))
        {
          inner.OpenElement(20, "span");
          inner.AddAttribute(21, "class", "trangthai-selected-color-badge");
          inner.AddAttribute(22, "style", "background:" + _selectedColor + ";");
          inner.AddAttribute(23, "title", _selectedRawMaMau);
          inner.CloseElement();
        }
      }));
      builder.CloseComponent();
      builder.AddMarkupContent(24, "\r\n\r\n");
      builder.AddMarkupContent(25,
        "<style>\r\n" +
        "    .trangthai-editor {\r\n" +
        "        position: relative;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    .trangthai-editor.has-selected-color input.mud-input-slot {\r\n" +
        "        padding-left: 2.0rem !important;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    .trangthai-selected-color-badge {\r\n" +
        "        position: absolute;\r\n" +
        "        left: 0.625rem;\r\n" +
        "        top: 50%;\r\n" +
        "        transform: translateY(-50%);\r\n" +
        "        width: 0.9rem;\r\n" +
        "        height: 0.6rem;\r\n" +
        "        border-radius: 2px;\r\n" +
        "        border: 1px solid rgba(0, 0, 0, 0.18);\r\n" +
        "        z-index: 1;\r\n" +
        "        pointer-events: none;\r\n" +
        "    }\r\n" +
        "</style>");
    }

    /// <summary>
    /// Option row template: a 14×10px swatch coloured from the option's own MaMau field, drawn only
    /// when that value normalises, followed by the option's Display text on one ellipsised line.
    /// </summary>
    private RenderFragment<DropdownEditorOption> StatusItemTemplate => option => builder =>
    {
      builder.OpenComponent<MudStack>(0);
      builder.AddComponentParameter(1, "Row", true);
      builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
      builder.AddComponentParameter(3, "Justify", Justify.FlexStart);
      builder.AddComponentParameter(4, "Spacing", 2);
      builder.AddComponentParameter(5, "Class", "flex-grow-1");
      builder.AddComponentParameter(6, "Style", "width:100%; min-width:0;");
      builder.AddAttribute(7, nameof(MudStack.ChildContent), (RenderFragment)(inner =>
      {
        if (!string.IsNullOrWhiteSpace(GetColorCss(option)))
        {
          var colorCss = GetColorCss(option);
          inner.OpenElement(0, "span");
          inner.AddAttribute(1, "style", $"display:inline-block; width:14px; height:10px; border-radius:2px; border:1px solid rgba(0,0,0,.18); background:{colorCss}; flex:0 0 auto;");
          inner.AddAttribute(2, "title", option.GetField("MaMau"));
          inner.CloseElement();
        }

        inner.OpenComponent<MudText>(3);
        inner.AddComponentParameter(4, "Typo", Typo.body2);
        inner.AddComponentParameter(5, "Class", "text-ellipsis");
        inner.AddAttribute(6, nameof(MudText.ChildContent), (RenderFragment)(text =>
        {
          text.AddContent(0, option.Display);
        }));
        inner.CloseComponent();
      }));
      builder.CloseComponent();
    };

    /// <summary>
    /// Each read creates a fresh callback that forwards the inner editor's value changes to this
    /// component's ValueChanged without altering them.
    /// </summary>
    private EventCallback<string> ValueChangedCallback => EventCallback.Factory.Create<string>(this, OnValueChangedAsync);

    protected override void OnParametersSet()
    {
      // Falls back to a column named TrangThai when none is given, so the source assignment below
      // always has a target.
      Column ??= new Schema.EntityColumn { Name = "TrangThai" };
      Column.Dropdown ??= new Schema.EntityDropdownDefinition();
      // Reassigned on every parameter pass, replacing any source the caller set. The query must
      // keep returning a MaMau column, since MaMau is read by name from each option.
      Column.Dropdown.Source = @"SELECT
    Code = CAST(ListCode AS nvarchar(255)),
    Label = CAST(ListName AS nvarchar(255)),
    MaMau = CAST(MaMau AS nvarchar(255))
FROM dbo.sys_List
WHERE ListType = 'cboTrangThaiPBCV'";
    }

    protected override async Task OnParametersSetAsync()
    {
      // Null and whitespace are folded to a trimmed string, so ' ST1 ' and 'ST1' count as the same
      // value and cause no second lookup.
      var normalizedValue = (Value ?? string.Empty).Trim();
      if (!string.Equals(_resolvedValue, normalizedValue, StringComparison.Ordinal))
      {
        _resolvedValue = normalizedValue;
        // An empty value clears both colour fields without touching the database.
        if (string.IsNullOrWhiteSpace(normalizedValue))
        {
          _selectedColor = null;
          _selectedRawMaMau = null;
          return;
        }

        // The raw text is kept even when NormalizeColor rejects it; in that case _selectedColor is
        // null and no badge is drawn.
        var color = await ResolveColorByCodeAsync(normalizedValue);
        _selectedRawMaMau = color;
        _selectedColor = NormalizeColor(color);
      }
    }

    private async Task OnValueChangedAsync(string value)
    {
      await ValueChanged.InvokeAsync(value);
    }

    private async Task OnSelectedOptionChangedAsync(DropdownEditorOption option)
    {
      // Recording the picked key before notifying the parent means that when the parent passes the
      // same value back, OnParametersSetAsync sees no change and skips the query. For example, key
      // 'A1 ' is stored as 'A1'. A null option clears both colour fields.
      _resolvedValue = (option?.Key ?? string.Empty).Trim();
      _selectedRawMaMau = option?.GetField("MaMau");
      _selectedColor = NormalizeColor(_selectedRawMaMau);
      await SelectedOptionChanged.InvokeAsync(option);
    }

    /// <summary>
    /// Looks up one MaMau for the code, trimming whitespace on both sides of the comparison. Any
    /// exception, such as a failed connection, yields null, which simply hides the badge.
    /// </summary>
    private async Task<string> ResolveColorByCodeAsync(string code)
    {
      try
      {
        await using var conn = AppDb.CreateConnection("resolveTrangThaiColorPBCV");
        await conn.OpenAsync();

        // Without an ORDER BY, TOP 1 takes whichever row the server returns first if a code
        // repeats within the list type.
        return await conn.ExecuteScalarAsync<string>(@"
                SELECT TOP 1 CAST(MaMau AS nvarchar(255))
                FROM dbo.sys_List
                WHERE ListType = 'cboTrangThaiPBCV'
                  AND LTRIM(RTRIM(CAST(ListCode AS nvarchar(255)))) = LTRIM(RTRIM(@code))", new { code });
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Accepts only '#' followed by 3, 6 or 8 hex digits (e.g. '#0a0', '#00aa00', '#00aa00ff') or a
    /// run of letters such as 'red'. Anything else, like 'rgb(0,0,0)', 'light blue' or '#12',
    /// returns null. The result is concatenated into a style attribute, so this shape check limits
    /// what reaches the CSS.
    /// </summary>
    private static string NormalizeColor(string raw)
    {
      if (string.IsNullOrWhiteSpace(raw))
        return null;

      raw = raw.Trim();

      if (Regex.IsMatch(raw, @"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
        return raw;

      if (Regex.IsMatch(raw, @"^[a-zA-Z]+$"))
        return raw;

      return null;
    }

    /// <summary>
    /// Reads the option's MaMau field and normalises it; the item template calls this twice per
    /// option.
    /// </summary>
    private static string GetColorCss(DropdownEditorOption option)
    {
      var raw = option.GetField("MaMau");
      return NormalizeColor(raw);
    }
  }
}
