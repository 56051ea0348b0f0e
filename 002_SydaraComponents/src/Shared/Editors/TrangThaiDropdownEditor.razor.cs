/*
 * Wraps the shared DropdownEditor as a status picker over dbo.sys_List rows of ListType
 * 'cboTrangThaiCT', showing each row's MaMau as a colour swatch in the list and as a badge beside
 * the chosen value. OnParametersSet fixes the column's dropdown source to that query.
 * OnParametersSetAsync resolves the bound value's colour through DropdownRepository, only when the
 * trimmed value differs from the one last resolved. OnSelectedOptionChangedAsync reads the colour
 * straight from the chosen option and records its key, so the parent's echoed Value does not
 * trigger a second lookup. Every colour passes through NormalizeColor before it is rendered or
 * used to toggle the has-selected-color class.
 */
using System;
using System.Threading.Tasks;
using Sydara.Initialize;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared.Editors
{
    public class TrangThaiDropdownEditor : DropdownEditorWrapperBase
    {
        /// <summary>
        /// Last trimmed value whose colour was resolved; it lets OnParametersSetAsync skip the
        /// repository call when Value has not changed.
        /// </summary>
        private string _resolvedValue;
        /// <summary>
        /// Normalised colour or null. Together with the RootClass it decides whether the badge and
        /// the extra input padding appear.
        /// </summary>
        private string _selectedColor;
        /// <summary>
        /// Unnormalised MaMau text, used only as the badge's title attribute.
        /// </summary>
        private string _selectedRawMaMau;

        [Inject] private AppDatabase AppDb { get; set; }

        /// <summary>
        /// Adding has-selected-color activates the 2rem left padding rule in the style block,
        /// clearing room for the badge positioned at 0.625rem.
        /// </summary>
        private string RootClass => string.IsNullOrWhiteSpace(_selectedColor)
          ? "trangthai-editor"
          : "trangthai-editor has-selected-color";

        private string RootStyle => $"width:100%;";

        /// <summary>
        /// The outer MudStack gets RootClass, whose position:relative rule anchors the absolutely
        /// positioned badge to the editor. The badge has pointer-events:none, so it never blocks
        /// clicks on the input underneath. The style block is emitted with every instance rather
        /// than loaded once.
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
                // Uses the caller's ItemTemplate if one is set, otherwise the swatch template
                // defined below.
                inner.AddComponentParameter(13, "ItemTemplate", ItemTemplate ?? StatusItemTemplate);
                inner.AddComponentParameter(14, "Clearable", Clearable);
                inner.AddComponentParameter(15, "Disabled", Disabled);
                inner.AddComponentParameter(16, "Class", Class);
                inner.AddComponentParameter(17, "Variant", Variant);
                inner.AddComponentParameter(18, "OnAddNewClicked", EventCallback.Factory.Create(this, OnAddNewClicked));
                inner.AddComponentParameter(19, "OnEditClicked", EventCallback.Factory.Create<string>(this, OnEditClicked));
                inner.CloseComponent();

                // The badge is drawn only for a value NormalizeColor accepted. A MaMau such as
                // '#12' or 'rgb(0,0,0)' produces no badge and no extra padding.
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
        /// Renders one option as an optional 14×10px swatch followed by its Display text. The
        /// swatch appears only when the option's MaMau field normalises to a colour, and its
        /// tooltip shows the raw field.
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
        /// Builds a new callback on each access; it simply relays the inner editor's value to
        /// ValueChanged.
        /// </summary>
        private EventCallback<string> ValueChangedCallback => EventCallback.Factory.Create<string>(this, OnValueChangedAsync);

        protected override void OnParametersSet()
        {
            // Column is used directly here, so it must be supplied before the first parameter
            // pass. A missing dropdown definition is created on demand.
            Column.Dropdown ??= new Schema.EntityDropdownDefinition();
            // Overwrites the dropdown source on every parameter pass. The query must keep
            // returning a MaMau column, because MaMau is read by that name from each option.
            Column.Dropdown.Source = @"SELECT
    Code = CAST(ListCode AS nvarchar(255)),
    Label = CAST(ListName AS nvarchar(255)),
    MaMau = CAST(MaMau AS nvarchar(255))
FROM dbo.sys_List
WHERE ListType = 'cboTrangThaiCT'";
        }

        protected override async Task OnParametersSetAsync()
        {
            // Null becomes empty and surrounding spaces are dropped, so ' CT1' and 'CT1' compare
            // equal under the ordinal check and trigger only one lookup.
            var normalizedValue = (Value ?? "").Trim();
            if (!string.Equals(_resolvedValue, normalizedValue, StringComparison.Ordinal))
            {
                _resolvedValue = normalizedValue;
                // Clearing the value resets both colour fields and returns without calling the
                // repository.
                if (string.IsNullOrWhiteSpace(normalizedValue))
                {
                    _selectedColor = null;
                    _selectedRawMaMau = null;
                    return;
                }

                // The raw result is stored even when it fails normalisation; _selectedColor then
                // stays null and nothing is drawn.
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
            // Storing the trimmed key first makes the parent's next pass with the same value a
            // no-op in OnParametersSetAsync; e.g. key 'CT2 ' is saved as 'CT2'. A null option
            // clears the colour.
            _resolvedValue = (option?.Key ?? string.Empty).Trim();
            _selectedRawMaMau = option?.GetField("MaMau");
            _selectedColor = NormalizeColor(_selectedRawMaMau);
            await SelectedOptionChanged.InvokeAsync(option);
        }

        /// <summary>
        /// Delegates the lookup to DropdownRepository. Any exception it throws is swallowed and
        /// turned into null, which hides the badge instead of failing the render.
        /// </summary>
        private async Task<string> ResolveColorByCodeAsync(string code)
        {
            try
            {
                return await DropdownRepository.ResolveTrangThaiColorByCodeAsync(AppDb, code);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the trimmed input only when it is '#' plus 3, 6 or 8 hex digits (e.g. '#f00',
        /// '#ff0000', '#ff000080') or letters only (e.g. 'teal'). Any other text, including blank
        /// input, yields null. The result is concatenated into inline style, so this check bounds
        /// what goes there.
        /// </summary>
        private static string NormalizeColor(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            raw = raw.Trim();

            if (System.Text.RegularExpressions.Regex.IsMatch(raw, @"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
                return raw;

            if (System.Text.RegularExpressions.Regex.IsMatch(raw, @"^[a-zA-Z]+$"))
                return raw;

            return null;
        }

        /// <summary>
        /// Pulls the MaMau field from an option and returns its normalised colour, or null when it
        /// is absent or rejected.
        /// </summary>
        private static string GetColorCss(DropdownEditorOption option)
        {
            var raw = option.GetField("MaMau");
            return NormalizeColor(raw);
        }
    }
}
