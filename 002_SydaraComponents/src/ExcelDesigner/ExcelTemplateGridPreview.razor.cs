/*
 * Renders a spreadsheet-like preview of a string matrix. It shows column letters starting at
 * OriginCol, row numbers starting at OriginRow, and one cell per EditRows entry, styled from the
 * parallel FormatRows. A single click only reports the cell to the parent through OnCellSelected.
 * A double click also opens an inline input whose draft lives in component fields. Enter or blur
 * commits the edit, raising OnCellTextCommitted only if the text changed, and Escape discards it.
 * ShouldRender limits re-rendering to three cases: while editing, once after an edit closes, and
 * when the parent changes RenderKey. The parent therefore has to bump RenderKey to show new data
 * or a new selection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Prints;
using Sydara.Resources;

namespace Sydara.Components.ExcelDesigner;

public class ExcelTemplateGridPreview : ComponentBase
{
    // Estado de edição inline (nível do componente para sobreviver a re-renders).
    private int? _inlineR;
    private int? _inlineC;
    /// <summary>
    /// Cell text when editing began, possibly null. The draft is compared against it to decide
    /// whether a commit is raised.
    /// </summary>
    private string _inlineOriginal;
    private string _inlineDraft = "";
    /// <summary>
    /// Set on double click and consumed in OnAfterRenderAsync, because the input only exists in the
    /// DOM after that render.
    /// </summary>
    private bool _pendingInlineFocus;
    /// <summary>
    /// Set by Enter and Escape so the blur that follows, fired when the input is removed, neither
    /// commits a second time nor commits discarded text.
    /// </summary>
    private bool _suppressBlurCommit;
    /// <summary>
    /// Forces exactly one render after the edit closes. At that point _inlineR is null, and
    /// ShouldRender would otherwise refuse unless RenderKey had changed.
    /// </summary>
    private bool _renderAfterInlineClose;
    private ElementReference _inlineInputRef;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; }

    /// <summary>Matriz de células editada no Design (renderizada).</summary>
    [Parameter] public List<List<string>> EditRows { get; set; } = new();

    /// <summary>Matriz de formatação paralela a <see cref="EditRows"/>.</summary>
    [Parameter] public List<List<ExcelCellFormat>>? FormatRows { get; set; }

    /// <summary>
    /// Sheet coordinates used only for the labels. Indexes passed to the callbacks stay 0-based
    /// positions in EditRows.
    /// </summary>
    [Parameter] public int OriginRow { get; set; } = 1;
    [Parameter] public int OriginCol { get; set; } = 1;
    [Parameter] public int? SelectedR { get; set; }
    [Parameter] public int? SelectedC { get; set; }
    /// <summary>
    /// The parent changes this value to request a re-render. Equal values keep the preview frozen
    /// even if other parameters change.
    /// </summary>
    [Parameter] public int RenderKey { get; set; }

    /// <summary>Disparado ao clicar (ou dar duplo clique) numa célula.</summary>
    [Parameter] public EventCallback<(int R, int C)> OnCellSelected { get; set; }

    /// <summary>Commit da edição inline, disparado só quando o texto mudou.</summary>
    [Parameter] public EventCallback<(int R, int C, string Text)> OnCellTextCommitted { get; set; }

    /// <summary>
    /// Sentinel that is unlikely to equal a real RenderKey. It is overwritten after every render
    /// with the key that was shown.
    /// </summary>
    private int _lastRenderedKey = int.MinValue;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "xlsx-preview-canvas");
        builder.AddAttribute(2, "role", "application");
        builder.AddAttribute(3, "aria-label", L["XlsxDesigner_Preview_CanvasAria"].Value);

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Outlined", true);
        builder.AddComponentParameter(6, "Class", "pa-0 mt-2");
        builder.AddComponentParameter(7, "Style", "overflow:auto;max-height:70vh;background:var(--mud-palette-background-grey);");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderTable);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "xlsx-preview-table");

        builder.OpenElement(11, "thead");
        builder.OpenElement(12, "tr");
        builder.AddMarkupContent(13, "<th class=\"xlsx-preview-corner\"></th>");
        // The header's column count comes from the first row only, so cells beyond that width in
        // longer rows get no letter above them.
        var rows = EditRows;
        if (rows != null && rows.Count > 0)
        {
            for (var col = 0; col < EditRows[0].Count; col++)
            {
                var letter = ExcelTemplateGridHelper.ColumnLetter(OriginCol + col);
                builder.OpenElement(14, "th");
                builder.AddAttribute(15, "class", "xlsx-preview-colhead");
                builder.AddContent(16, letter);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "tbody");
        for (var row = 0; row < EditRows.Count; row++)
        {
            var rowIndex = row;
            builder.OpenElement(19, "tr");

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "class", "xlsx-preview-rownum");
            builder.AddContent(22, OriginRow + rowIndex);
            builder.CloseElement();

            // Each row iterates its own Count, so ragged rows render as many cells as they hold.
            for (var col = 0; col < EditRows[rowIndex].Count; col++)
                RenderCell(builder, rowIndex, col);

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCell(RenderTreeBuilder builder, int rowIndex, int colIndex)
    {
        builder.OpenElement(23, "td");
        builder.AddAttribute(24, "class", GetCellClass(rowIndex, colIndex));
        builder.AddAttribute(25, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellClick(rowIndex, colIndex)));
        // Stops the click from bubbling to outer elements, which might otherwise treat it as a
        // click on the canvas.
        builder.AddEventStopPropagationAttribute(26, "onclick", true);
        builder.AddAttribute(27, "ondblclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellDoubleClickAsync(rowIndex, colIndex)));
        // Prevents the browser's default double-click action, such as selecting the cell text.
        builder.AddEventPreventDefaultAttribute(28, "ondblclick", true);
        builder.AddAttribute(29, "title", L["XlsxDesigner_Preview_ClickToSelect"].Value);

        if (IsInlineEditing(rowIndex, colIndex))
        {
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "class", "xlsx-inline-input");
            builder.AddAttribute(32, "style", GetCellPreviewStyle(rowIndex, colIndex));
            builder.AddAttribute(33, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnInlineBlurAsync));
            builder.AddAttribute(34, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnInlineKeyDownAsync));
            // The value attribute, the oninput binder and SetUpdatesAttributeName together form a
            // manual bind on the input event. The draft is updated on every keystroke, so
            // re-renders during editing do not wipe typed text.
            builder.AddAttribute(35, "value", BindConverter.FormatValue(_inlineDraft));
            builder.AddAttribute(36, "oninput",
                EventCallback.Factory.CreateBinder(this, new System.Action<string>(value => _inlineDraft = value), _inlineDraft));
            builder.SetUpdatesAttributeName("value");
            // Captured so OnAfterRenderAsync can focus the new input.
            builder.AddElementReferenceCapture(37, reference => _inlineInputRef = reference);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "xlsx-preview-cell-inner");
            builder.AddAttribute(40, "style", GetCellPreviewStyle(rowIndex, colIndex));
            builder.AddContent(41, FormatPreview(EditRows[rowIndex][colIndex]));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Re-renderiza enquanto há edição inline aberta, logo após fechá-la ou quando o RenderKey do pai muda.
    protected override bool ShouldRender()
        => _inlineR.HasValue || _renderAfterInlineClose || RenderKey != _lastRenderedKey;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is attempted once per double click, and the flag is cleared before the await so a
        // later render does not retry it.
        if (_pendingInlineFocus)
        {
            _pendingInlineFocus = false;
            try
            {
                // Context is null when no reference was ever captured, for example if the input
                // was not rendered.
                if (_inlineInputRef.Context != null)
                    await _inlineInputRef.FocusAsync();
            }
            catch
            {
                // Input já desmontado.
            }
        }

        // Recording the key here means later parameter updates with the same RenderKey are skipped
        // by ShouldRender.
        _lastRenderedKey = RenderKey;
        _renderAfterInlineClose = false;
        await base.OnAfterRenderAsync(firstRender);
    }

    private bool IsInlineEditing(int row, int col) => _inlineR == row && _inlineC == col;

    private Task OnCellClick(int row, int col) => OnCellSelected.InvokeAsync((row, col));

    /// <summary>
    /// Selection is reported before the edit opens; a null cell becomes an empty draft.
    /// </summary>
    private async Task OnCellDoubleClickAsync(int row, int col)
    {
        await OnCellSelected.InvokeAsync((row, col));

        _inlineR = row;
        _inlineC = col;
        _inlineOriginal = EditRows[row][col];
        _inlineDraft = _inlineOriginal ?? "";
        _pendingInlineFocus = true;
        _suppressBlurCommit = false;

        // ShouldRender passes now because _inlineR is set, so the input replaces the cell text.
        await InvokeAsync(StateHasChanged);
    }

    private async Task OnInlineBlurAsync()
    {
        if (_suppressBlurCommit)
        {
            _suppressBlurCommit = false;
            return;
        }

        await CommitInlineAsync();
    }

    private async Task OnInlineKeyDownAsync(KeyboardEventArgs e)
    {
        // The suppress flag is set before committing, because the commit removes the input and
        // that removal raises a blur.
        if (e.Key == "Enter")
        {
            _suppressBlurCommit = true;
            await CommitInlineAsync();
        }
        else if (e.Key == "Escape")
        {
            _suppressBlurCommit = true;
            ClearInline();
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task CommitInlineAsync()
    {
        // Returns without doing anything if no edit is open, for example after an Enter commit has
        // already cleared the state.
        if (_inlineR == null || _inlineC == null) return;

        var r = _inlineR.Value;
        var c = _inlineC.Value;

        // String vazia é tratada como null.
        var committed = string.IsNullOrEmpty(_inlineDraft) ? null : _inlineDraft;
        // Ordinal comparison, so a change in letter case alone counts as changed. For example,
        // original null and draft "" give committed null, so nothing is raised. Original "a" and
        // draft "" also give committed null, but this time the event fires with null text.
        var changed = !string.Equals(committed, _inlineOriginal, System.StringComparison.Ordinal);

        // State is cleared before the callback, so whatever re-render follows shows the plain
        // cell.
        ClearInline();

        if (changed)
            await OnCellTextCommitted.InvokeAsync((r, c, committed));
        else
            await InvokeAsync(StateHasChanged);
    }

    private void ClearInline()
    {
        _inlineR = null;
        _inlineC = null;
        _inlineDraft = "";
        _inlineOriginal = null;
        _renderAfterInlineClose = true;
    }

    private string GetCellClass(int rowIndex, int colIndex)
    {
        var cellClass = "xlsx-preview-cell";
        // A null SelectedR or SelectedC never equals an index, so no cell is highlighted.
        if (SelectedR == rowIndex && SelectedC == colIndex)
            cellClass += " xlsx-preview-cell-selected";
        return cellClass;
    }

    /// <summary>Estilo inline da célula a partir de <see cref="FormatRows"/>.</summary>
    private string GetCellPreviewStyle(int rowIndex, int colIndex)
    {
        if (FormatRows == null || rowIndex < 0 || rowIndex >= FormatRows.Count)
            return "";

        var row = FormatRows[rowIndex];
        if (colIndex < 0 || colIndex >= row.Count) return "";
        var fmt = row[colIndex];
        if (fmt == null) return "";

        var parts = new List<string>();

        if (fmt.Bold) parts.Add("font-weight:700");
        if (fmt.Italic) parts.Add("font-style:italic");
        // Null or non-positive sizes are skipped. The invariant culture keeps 10.5 as "10.5pt"
        // rather than "10,5pt" under a comma-decimal culture.
        if (fmt.FontSize is > 0)
            parts.Add("font-size:" + fmt.FontSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt");
        if (!string.IsNullOrWhiteSpace(fmt.FontName))
            parts.Add("font-family:" + fmt.FontName.Trim());
        if (!string.IsNullOrWhiteSpace(fmt.BackgroundColor))
            parts.Add("background-color:" + fmt.BackgroundColor.Trim());
        if (!string.IsNullOrWhiteSpace(fmt.ForegroundColor))
            parts.Add("color:" + fmt.ForegroundColor.Trim());
        if (!string.IsNullOrWhiteSpace(fmt.HorizontalAlign))
        {
            var a = fmt.HorizontalAlign.Trim().ToLowerInvariant();
            // Any other value, including "justify", falls back to left alignment.
            parts.Add(a switch
            {
                "center" => "text-align:center",
                "right" => "text-align:right",
                _ => "text-align:left",
            });
        }

        // For example, bold and italic alone give "font-weight:700;font-style:italic;".
        return parts.Count > 0 ? string.Join(";", parts) + ";" : "";
    }

    private static string FormatPreview(string text)
    {
        // A non-breaking space means empty cells still render a text node.
        if (string.IsNullOrEmpty(text)) return "\u00A0";

        var singleLine = text.Replace('\r', ' ').Replace('\n', ' ');
        // Carriage returns and line feeds each become a space, so "a\r\nb" shows as "a  b". Text
        // longer than 120 characters keeps its first 120 and gets an ellipsis.
        return singleLine.Length > 120 ? singleLine[..120] + "…" : singleLine;
    }
}
