/*
 * Renders an editor for one selected spreadsheet cell: a heading, the address and sheet, an
 * autocomplete that inserts field tokens, a textarea holding a local edit buffer, and an apply
 * button. The parent supplies the cell value together with a selection stamp. OnParametersSet
 * reloads the buffer and baseline only when that stamp changes, so re-renders that keep the same
 * stamp leave unsaved edits alone. Apply is enabled only while the buffer differs from the
 * baseline. After OnApply finishes, the baseline moves to the applied text, which disables the
 * button until the next edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.ExcelDesigner
{
    public class ExcelSelectedCellEditorPanel : ComponentBase
    {
        [Parameter] public string AddressLabel { get; set; }
        [Parameter] public bool HasSelection { get; set; }
        /// <summary>
        /// Compared against _lastStamp in OnParametersSet. Because _lastStamp starts null, even the
        /// default "" counts as a change on the first parameter set, so the initial
        /// CellValueFromGrid is always loaded.
        /// </summary>
        [Parameter] public string SelectionStamp { get; set; } = "";
        [Parameter] public bool Busy { get; set; }
        [Parameter] public EventCallback<string> OnApply { get; set; }
        /// <summary>
        /// Source list for SearchSuggestionsAsync. An empty or whitespace query returns the whole
        /// list, and the autocomplete shows at most 12 entries.
        /// </summary>
        [Parameter] public IReadOnlyList<string> FieldSuggestions { get; set; } = Array.Empty<string>();

        /// <summary>Sheet name of the selected cell.</summary>
        [Parameter] public string SheetName { get; set; } = "";

        /// <summary>Formula or value loaded from the grid for the selected address.</summary>
        [Parameter] public string CellValueFromGrid { get; set; } = "";

        [Inject] private IStringLocalizer<SharedResource> L { get; set; }

        /// <summary>
        /// _text is the live edit buffer and _baseline is the value last loaded from the grid or
        /// last applied. CanApply compares the two.
        /// </summary>
        private string _text = "";
        private string _baseline = "";
        private string _lastStamp;
        /// <summary>
        /// Current autocomplete value. It is reset to null after a field is inserted into _text.
        /// </summary>
        private string _suggestedField;

        /// <summary>
        /// Emitted as raw markup after the button. On focus the border grows from 1px to 2px while
        /// padding shrinks from 12/14px to 11/13px, so the text inside the textarea does not move.
        /// </summary>
        private const string CellEditorStyles =
            "<style>\r\n" +
            "    .xlsx-cell-editor-label { display: block; margin-bottom: 4px; font-size: 0.875rem; color: var(--mud-palette-text-secondary); }\r\n" +
            "    .xlsx-cell-editor-textarea {\r\n" +
            "        width: 100%;\r\n" +
            "        box-sizing: border-box;\r\n" +
            "        padding: 12px 14px;\r\n" +
            "        font-size: 1rem;\r\n" +
            "        font-family: inherit;\r\n" +
            "        line-height: 1.5;\r\n" +
            "        color: var(--mud-palette-text-primary);\r\n" +
            "        background: var(--mud-palette-surface);\r\n" +
            "        border: 1px solid var(--mud-palette-lines-inputs);\r\n" +
            "        border-radius: var(--mud-default-borderradius);\r\n" +
            "        resize: vertical;\r\n" +
            "        min-height: 88px;\r\n" +
            "    }\r\n" +
            "    .xlsx-cell-editor-textarea:focus {\r\n" +
            "        outline: none;\r\n" +
            "        border-color: var(--mud-palette-primary);\r\n" +
            "        border-width: 2px;\r\n" +
            "        padding: 11px 13px;\r\n" +
            "    }\r\n" +
            "    .xlsx-cell-editor-textarea:disabled {\r\n" +
            "        opacity: 0.65;\r\n" +
            "        cursor: default;\r\n" +
            "    }\r\n" +
            "</style>";

        private const string ApplyIcon =
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        /// New frames need new, unique numbers rather than renumbering existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(2, "Class", "mb-2");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                content.AddContent(4, L["XlsxDesigner_Preview_SelectedCell"].Value)));
            builder.CloseComponent();

            // With no address label, a secondary-colored "no selection" message is shown instead
            // of the address and sheet line.
            if (!string.IsNullOrEmpty(AddressLabel))
            {
                builder.OpenComponent<MudText>(5);
                builder.AddComponentParameter(6, "Typo", Typo.body2);
                builder.AddComponentParameter(7, "Class", "mb-2");
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(9, "strong");
                    content.AddContent(10, AddressLabel);
                    content.CloseElement();
                    content.AddContent(11, " (");
                    content.AddContent(12, L["XlsxDesigner_Preview_OnSheet", SheetName].Value);
                    content.AddContent(13, ")");
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudText>(14);
                builder.AddComponentParameter(15, "Typo", Typo.body2);
                builder.AddComponentParameter(16, "Color", Color.Secondary);
                builder.AddComponentParameter(17, "Class", "mb-2");
                builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(19, L["XlsxDesigner_Preview_NoSelection"].Value)));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudAutocomplete<string>>(20);
            builder.AddComponentParameter(21, "Value", _suggestedField);
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSuggestedFieldChangedAsync));
            builder.AddComponentParameter(23, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchSuggestionsAsync));
            builder.AddComponentParameter(24, "Label", "Insert field");
            builder.AddComponentParameter(25, "Placeholder", "[MaCt] / [detail.MaHang]");
            builder.AddComponentParameter(26, "Variant", Variant.Outlined);
            builder.AddComponentParameter(27, "Class", "mb-2");
            builder.AddComponentParameter(28, "Dense", true);
            builder.AddComponentParameter(29, "Clearable", true);
            builder.AddComponentParameter(30, "ResetValueOnEmptyText", true);
            builder.AddComponentParameter(31, "CoerceText", false);
            builder.AddComponentParameter(32, "MaxItems", (int?)12);
            // Disabled under the same condition as the textarea: no selection, or the parent
            // reports Busy.
            builder.AddComponentParameter(33, "Disabled", !HasSelection || Busy);
            builder.CloseComponent();
            builder.AddMarkupContent(34, "\r\n");

            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "mud-input-label mud-input-label-inputcontrol xlsx-cell-editor-label");
            builder.AddContent(37, L["XlsxDesigner_Preview_CellEditorLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n");

            builder.OpenElement(39, "textarea");
            builder.AddAttribute(40, "class", "mud-input-root mud-input-outlined xlsx-cell-editor-textarea");
            builder.AddAttribute(41, "rows", "2");
            builder.AddAttribute(42, "disabled", !HasSelection || Busy);
            // These attributes hand-build an oninput binding. The value is formatted from _text,
            // every keystroke writes back into _text, and SetUpdatesAttributeName tells the
            // renderer that the browser updates "value", so a re-render does not clobber what the
            // user is typing.
            builder.AddAttribute(43, "value", BindConverter.FormatValue(_text));
            builder.AddAttribute(44, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n");

            builder.OpenComponent<MudButton>(46);
            builder.AddComponentParameter(47, "Variant", Variant.Filled);
            builder.AddComponentParameter(48, "Color", Color.Primary);
            builder.AddComponentParameter(49, "StartIcon", ApplyIcon);
            builder.AddComponentParameter(50, "Class", "mt-2");
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyClickAsync));
            // Recomputed on every render from CanApply, so typing (which re-renders via the
            // binder) enables or disables the button immediately.
            builder.AddComponentParameter(52, "Disabled", !CanApply || Busy);
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                content.AddContent(54, L["XlsxDesigner_Preview_ApplyCell"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(55, "\r\n\r\n");
            builder.AddMarkupContent(56, CellEditorStyles);
        }

        /// <summary>
        /// Reloads only on a stamp change. For example, the parent re-renders with stamp "B2#1"
        /// while the user has typed "=A1*2". The buffer is kept. Switching to "C3#1" replaces both
        /// buffer and baseline with the new CellValueFromGrid, with null treated as "".
        /// </summary>
        protected override void OnParametersSet()
        {
            if (SelectionStamp != _lastStamp)
            {
                _lastStamp = SelectionStamp;
                _baseline = CellValueFromGrid ?? "";
                _text = _baseline;
            }
        }

        /// <summary>
        /// Ordinal comparison with null treated as "". A baseline of "=a1" against text "=A1"
        /// counts as a change and enables Apply.
        /// </summary>
        private bool CanApply => HasSelection && !string.Equals(_text ?? "", _baseline ?? "", StringComparison.Ordinal);

        /// <summary>
        /// Re-checks CanApply because the button state comes from the last render, and does nothing
        /// when no handler is attached. The baseline is updated only after OnApply completes, so if
        /// the callback throws, the baseline stays and Apply remains enabled.
        /// </summary>
        private async Task ApplyClickAsync()
        {
            if (!CanApply || !OnApply.HasDelegate)
                return;
            await OnApply.InvokeAsync(_text ?? "");
            _baseline = _text ?? "";
        }

        /// <summary>
        /// Cancellation is checked once before filtering, which is synchronous. An entry matches
        /// case-insensitively either as it stands or with surrounding brackets trimmed, so "mact"
        /// matches "[MaCt]".
        /// </summary>
        private Task<IEnumerable<string>> SearchSuggestionsAsync(string value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var q = (value ?? "").Trim();
            if (q.Length == 0)
                return Task.FromResult(FieldSuggestions.AsEnumerable());
            return Task.FromResult(FieldSuggestions.Where(s =>
                s.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Trim(new[] { '[', ']' }).Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A trimmed, non-empty choice replaces a blank buffer or is appended after one space. For
        /// example, "=SUM(" plus "[MaCt]" gives "=SUM( [MaCt]". Without a selection, the choice
        /// stays in the autocomplete and nothing is inserted.
        /// </summary>
        private Task OnSuggestedFieldChangedAsync(string selected)
        {
            _suggestedField = selected;
            var t = (selected ?? "").Trim();
            if (!string.IsNullOrEmpty(t) && HasSelection)
            {
                _text = string.IsNullOrWhiteSpace(_text)
                    ? t
                    : _text + " " + t;
                _suggestedField = null;
            }
            return Task.CompletedTask;
        }
    }
}
