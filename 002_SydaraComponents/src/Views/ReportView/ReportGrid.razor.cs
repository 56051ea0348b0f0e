/*
 * Renders a list of EntityRow values as an error alert, as a "no selection" message, or as two
 * views of the same rows: a read-only MudDataGrid on medium and larger screens and a stack of
 * label/value cards on small screens. ReloadColumnsAsync runs on every parameter set. It derives a
 * settings key from the schemas or Key and asks IGridColumnProvider for a column list and
 * per-column display metadata. Both views share those two fields: metadata supplies header
 * captions, minimum widths and format strings, and the resolved columns replace the Columns
 * parameter when there are any. Each cell's text, link and style come from the caller's callbacks
 * first, then from the column's link template and a built-in style rule. Clicking a grid row
 * navigates to the URL that ResolveRowHref returns.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sydara.Schema;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Views.ReportView;

public class ReportGrid : ComponentBase
{
    /// <summary>
    /// A settings key that begins with this prefix, in any letter case, has it removed before the
    /// column lookup. For example, "report-grid:orders" becomes "orders".
    /// </summary>
    private const string ReportGridKeyPrefix = "report-grid:";

    /// <summary>
    /// Starts empty, so every header, width and format lookup misses until ReloadColumnsAsync
    /// replaces it with the provider's metadata. The initial dictionary compares names
    /// case-insensitively.
    /// </summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty, so EffectiveColumns falls back to the Columns parameter until a load returns a
    /// non-empty list.
    /// </summary>
    private IReadOnlyList<EntityColumn> _resolvedColumns = Array.Empty<EntityColumn>();

    [Inject]
    private IGridColumnProvider GridProvider { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; }

    /// <summary>
    /// Serves as the last fallback for the settings key and as the prefix of the grid's render key.
    /// </summary>
    [Parameter]
    public string Key { get; set; } = "";

    [Parameter]
    public IReadOnlyList<EntityRow> Items { get; set; } = Array.Empty<EntityRow>();

    [Parameter]
    public IReadOnlyList<EntityColumn> Columns { get; set; } = Array.Empty<EntityColumn>();

    [Parameter]
    public EntitySchema Schema { get; set; }

    [Parameter]
    public EntitySchema ColumnSetupSchema { get; set; }

    [Parameter]
    public bool IsLoading { get; set; }

    [Parameter]
    public string ErrorMessage { get; set; }

    [Parameter]
    public string Height { get; set; } = "calc(100vh - 280px)";

    [Parameter]
    public SortMode SortMode { get; set; } = SortMode.Multiple;

    [Parameter]
    public string NoRecordsText { get; set; } = "No data";

    /// <summary>
    /// The "no selection" text appears only when this is true and HasSelection is false. Because
    /// HasSelection defaults to true, setting only this flag shows nothing different.
    /// </summary>
    [Parameter]
    public bool RequireSelection { get; set; }

    [Parameter]
    public bool HasSelection { get; set; } = true;

    [Parameter]
    public string NoSelectionText { get; set; } = "No data";

    /// <summary>
    /// Used only when the column has no Format in the resolved metadata. A Format takes precedence
    /// over this callback.
    /// </summary>
    [Parameter]
    public Func<EntityRow, EntityColumn, string> ResolveCellText { get; set; } = (row, col) => row.GetGridCellDisplay(col, null);

    /// <summary>
    /// A null result falls through to the column's Link template. An empty or whitespace result
    /// stops that fallback and renders the cell as a plain span.
    /// </summary>
    [Parameter]
    public Func<EntityRow, EntityColumn, string> ResolveCellHref { get; set; }

    [Parameter]
    public Func<EntityRow, EntityColumn, string> ResolveCellStyle { get; set; }

    /// <summary>
    /// When set, grid rows get the clickable CSS classes and a click navigates to the returned URL.
    /// The small-screen cards are not clickable.
    /// </summary>
    [Parameter]
    public Func<EntityRow, string> ResolveRowHref { get; set; }

    /// <summary>
    /// Prefers the provider's columns and otherwise uses the caller's list, so the grid always has
    /// columns to show when the caller supplied some.
    /// </summary>
    private IReadOnlyList<EntityColumn> EffectiveColumns => _resolvedColumns.Count > 0 ? _resolvedColumns : Columns;

    private bool RowClickEnabled => ResolveRowHref != null;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        // An error hides everything else, including the loading bar. A missing selection hides the
        // grid. Loading only adds a progress bar above a grid that is still rendered.
        if (!string.IsNullOrWhiteSpace(ErrorMessage)) {
            __builder.OpenComponent<MudBlazor.MudAlert>(0);
            __builder.AddComponentParameter(1, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(MudBlazor.Severity.Error));
            __builder.AddComponentParameter(2, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder.AddComponentParameter(3, "Class", "ma-2");
            __builder.AddAttribute(4, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(5, ErrorMessage);
            }
            ));
            __builder.CloseComponent();
        }
        else if (RequireSelection && !HasSelection) {
            __builder.OpenComponent<MudBlazor.MudText>(6);
            __builder.AddComponentParameter(7, "Class", "pa-6");
            __builder.AddComponentParameter(8, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
            __builder.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(10, NoSelectionText);
            }
            ));
            __builder.CloseComponent();
        }
        else {
            if (IsLoading) {
                __builder.OpenComponent<MudBlazor.MudProgressLinear>(11);
                __builder.AddComponentParameter(12, "Indeterminate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder.AddComponentParameter(13, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                __builder.AddComponentParameter(14, "Class", "mb-2");
                __builder.CloseComponent();
            }
            // MudHidden hides its content at the given breakpoint. SmAndDown therefore leaves the
            // grid visible on medium and larger screens, and the MdAndUp block below shows the
            // cards only on small screens.
            __builder.OpenComponent<MudBlazor.MudHidden>(15);
            __builder.AddComponentParameter(16, "Breakpoint", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Breakpoint>(MudBlazor.Breakpoint.SmAndDown));
            __builder.AddAttribute(17, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<MudBlazor.MudDataGrid<Sydara.Schema.EntityRow>>(18);
                __builder2.AddComponentParameter(19, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Sydara.Schema.EntityRow>>(Items));
                __builder2.AddComponentParameter(20, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(21, "Hover", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(22, "Bordered", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(23, "ReadOnly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(24, "FixedHeader", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(25, "Height", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Height));
                __builder2.AddComponentParameter(26, "SortMode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.SortMode>(SortMode));
                // Every row click reaches OnRowClickAsync. That method does nothing unless
                // ResolveRowHref is set and returns a non-blank URL.
                __builder2.AddComponentParameter(27, "RowClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MudBlazor.DataGridRowClickEventArgs<Sydara.Schema.EntityRow>>>(EventCallback.Factory.Create<MudBlazor.DataGridRowClickEventArgs<Sydara.Schema.EntityRow>>(this, OnRowClickAsync)));
                __builder2.AddComponentParameter(28, "RowClassFunc", (global::System.Func<Sydara.Schema.EntityRow, System.Int32, System.String>)RowClassFunc);
                __builder2.AddComponentParameter(29, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(RowClickEnabled ? "report-grid-row-clickable" : null));
                __builder2.AddAttribute(30, "Columns", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    foreach (var column_1 in EffectiveColumns) {
                        // The cell template lambda captures this column. The grid calls the lambda
                        // later, once per row, so each template must keep its own column.
                        var column = column_1;
                        __builder3.OpenComponent<MudBlazor.TemplateColumn<Sydara.Schema.EntityRow>>(31);
                        __builder3.AddComponentParameter(32, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(GetHeaderText(column)));
                        __builder3.AddComponentParameter(33, "HeaderClass", "entity-th-compact");
                        __builder3.AddComponentParameter(34, "CellClass", "entity-td-compact");
                        __builder3.AddComponentParameter(35, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(ColumnMinWidthStyle(column)));
                        __builder3.AddAttribute(36, "CellTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<MudBlazor.CellContext<Sydara.Schema.EntityRow>>)((cell) => (__builder4) => {
                            var row = cell.Item;
                            var text = GetCellText(row, column);
                            // The caller's callback wins. The column's link template is used only
                            // when the callback is absent or returns null. For example, a callback
                            // that returns "" yields "", and the cell becomes a span.
                            var href = ResolveCellHref?.Invoke(row, column) ?? TryResolveLinkFromTemplate(row, column);
                            // The same precedence applies to styles: the caller's style first,
                            // then the built-in rule for the PSNo and PSCo columns.
                            var hrefStyle = ResolveCellStyle?.Invoke(row, column) ?? GetDefaultCellStyle(row, column);

                            if (!string.IsNullOrWhiteSpace(href)) {
                                __builder4.OpenComponent<MudBlazor.MudLink>(37);
                                __builder4.AddComponentParameter(38, "Href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(href));
                                __builder4.AddComponentParameter(39, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(hrefStyle));
                                __builder4.AddAttribute(40, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                    __builder5.AddContent(41, text);
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                            else {
                                __builder4.OpenElement(42, "span");
                                __builder4.AddAttribute(43, "style", hrefStyle);
                                __builder4.AddContent(44, text);
                                __builder4.CloseElement();
                            }
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.AddAttribute(45, "NoRecordsContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudText>(46);
                    __builder3.AddComponentParameter(47, "Class", "pa-4");
                    __builder3.AddComponentParameter(48, "Align", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Align>(MudBlazor.Align.Center));
                    __builder3.AddComponentParameter(49, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
                    __builder3.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(51, NoRecordsText);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                 // Changing the key makes Blazor discard and rebuild the grid. Because the key
                 // joins Key with the column names, a new column set gives a fresh grid. For
                 // example, Key "sales" with columns A and B gives "sales_A,B".
                 __builder2.SetKey(Key + "_" + string.Join(",", EffectiveColumns.Select(c => c.Name)));

                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.OpenComponent<MudBlazor.MudHidden>(52);
            __builder.AddComponentParameter(53, "Breakpoint", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Breakpoint>(MudBlazor.Breakpoint.MdAndUp));
            __builder.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                 // Mirrors the grid's NoRecordsContent, because the card stack has no built-in
                 // empty state of its own.
                 if (Items.Count == 0) {

                    __builder2.OpenComponent<MudBlazor.MudText>(55);
                    __builder2.AddComponentParameter(56, "Class", "pa-4");
                    __builder2.AddComponentParameter(57, "Align", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Align>(MudBlazor.Align.Center));
                    __builder2.AddComponentParameter(58, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
                    __builder2.AddAttribute(59, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(60, NoRecordsText);
                    }
                    ));
                    __builder2.CloseComponent();
                }
                else {

                    __builder2.OpenComponent<MudBlazor.MudStack>(61);
                    __builder2.AddComponentParameter(62, "Spacing", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(2));
                    __builder2.AddAttribute(63, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        foreach (var row in Items) {
                            __builder3.OpenComponent<MudBlazor.MudPaper>(64);
                            __builder3.AddComponentParameter(65, "Outlined", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                            __builder3.AddComponentParameter(66, "Class", "pa-3 entity-mobile-card");
                            __builder3.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<MudBlazor.MudStack>(68);
                                __builder4.AddComponentParameter(69, "Spacing", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(1));
                                __builder4.AddAttribute(70, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                    // Each card lists every effective column as a label and value
                                    // pair. It uses the same header, text, link and style
                                    // resolution as the grid cells.
                                    foreach (var column in EffectiveColumns) {
                                        var text = GetCellText(row, column);
                                        var href = ResolveCellHref?.Invoke(row, column) ?? TryResolveLinkFromTemplate(row, column);
                                        var hrefStyle = ResolveCellStyle?.Invoke(row, column) ?? GetDefaultCellStyle(row, column);

                                        __builder5.OpenElement(71, "div");
                                        __builder5.AddAttribute(72, "class", "entity-mobile-card__row");
                                        __builder5.OpenElement(73, "div");
                                        __builder5.AddAttribute(74, "class", "entity-mobile-card__label");
                                        __builder5.AddContent(75, GetHeaderText(column));
                                        __builder5.CloseElement();
                                        // Adds only literal whitespace between the label and value
                                        // elements.
                                        __builder5.AddMarkupContent(76, "\r\n                                    ");
                                        __builder5.OpenElement(77, "div");
                                        __builder5.AddAttribute(78, "class", "entity-mobile-card__value");
                                             if (!string.IsNullOrWhiteSpace(href)) {

                                            __builder5.OpenComponent<MudBlazor.MudLink>(79);
                                            __builder5.AddComponentParameter(80, "Href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(href));
                                            __builder5.AddComponentParameter(81, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(hrefStyle));
                                            __builder5.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                                __builder6.AddContent(83, text);
                                            }
                                            ));
                                            __builder5.CloseComponent();
                                        }
                                        else {

                                            __builder5.OpenElement(84, "span");
                                            __builder5.AddAttribute(85, "style", hrefStyle);
                                            __builder5.AddContent(86, text);
                                            __builder5.CloseElement();
                                        }

                                        // The first call closes the value div and the second
                                        // closes the row div that was opened for this column.
                                        __builder5.CloseElement();
                                        __builder5.CloseElement();
                                    }

                                }
                                ));
                                __builder4.CloseComponent();
                            }
                            ));
                            __builder3.CloseComponent();
                        }

                    }
                    ));
                    __builder2.CloseComponent();

                }

            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs after every parameter update, so each re-render of the parent component triggers a new
    /// provider call.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await ReloadColumnsAsync();
    }

    public async Task ReloadColumnsAsync()
    {
        // The ?? operator skips only null values. An empty LangKey therefore stops the chain and
        // leads to the blank-key branch below, even when EntityKey is set.
        var settingsKey = ColumnSetupSchema?.LangKey
            ?? Schema?.LangKey
            ?? ColumnSetupSchema?.EntityKey
            ?? Schema?.EntityKey
            ?? Key;

        if (settingsKey != null && settingsKey.StartsWith(ReportGridKeyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            settingsKey = settingsKey.Substring(ReportGridKeyPrefix.Length);
        }

        // With no usable key, the component skips the provider and shows the caller's columns
        // without metadata.
        if (string.IsNullOrWhiteSpace(settingsKey))
        {
            _resolvedColumns = Columns;
            _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        // Passes Schema and the caller's Columns along with the derived key. The final argument is
        // the default cancellation token.
        var resolution = await GridProvider.LoadEntityColumnsAsync(Schema, settingsKey, Columns, null, default);
        _resolvedColumnMeta = resolution.Metadata;
        // If the provider returns an empty column list, the caller's Columns are kept while its
        // metadata still applies.
        _resolvedColumns = resolution.Columns.Count > 0 ? resolution.Columns : Columns;
        // Requests a new render once the awaited load finishes, so that headers, widths and
        // columns reflect the new resolution.
        StateHasChanged();
    }

    /// <summary>
    /// Returns the metadata caption when it is present and not blank, and otherwise the raw column
    /// name.
    /// </summary>
    private string GetHeaderText(EntityColumn c)
    {
        if (_resolvedColumnMeta.TryGetValue(c.Name, out var meta) && !string.IsNullOrWhiteSpace(meta.HeaderCaption))
        {
            return meta.HeaderCaption;
        }

        return c.Name;
    }

    /// <summary>
    /// Returns no style when the column has no metadata or no positive ColSize. For example, a
    /// ColSize of 120 gives "min-width:120px".
    /// </summary>
    private string ColumnMinWidthStyle(EntityColumn c)
    {
        if (_resolvedColumnMeta.TryGetValue(c.Name, out var meta) && meta.ColSize is > 0)
        {
            return $"min-width:{meta.ColSize}px";
        }

        return null;
    }

    /// <summary>
    /// A metadata Format string is applied with the current culture. Without one, the
    /// ResolveCellText parameter supplies the text.
    /// </summary>
    private string GetCellText(EntityRow row, EntityColumn column)
    {
        if (_resolvedColumnMeta.TryGetValue(column.Name, out var meta) && !string.IsNullOrWhiteSpace(meta.Format))
        {
            return row.FormatDisplay(column, meta.Format, CultureInfo.CurrentCulture);
        }

        return ResolveCellText(row, column);
    }

    /// <summary>
    /// Gives every row the same class whenever row navigation is enabled, and an empty class
    /// otherwise.
    /// </summary>
    private string RowClassFunc(EntityRow row, int rowIndex)
    {
        return RowClickEnabled ? "report-grid-row-clickable__row" : "";
    }

    /// <summary>
    /// Ignores clicks when no row URL resolver is set or when it returns a blank URL.
    /// </summary>
    private Task OnRowClickAsync(DataGridRowClickEventArgs<EntityRow> args)
    {
        if (ResolveRowHref == null)
        {
            return Task.CompletedTask;
        }

        var href = ResolveRowHref(args.Item);
        if (string.IsNullOrWhiteSpace(href))
        {
            return Task.CompletedTask;
        }

        // Navigates within the app without forcing a full page load, and adds a new history entry
        // instead of replacing the current one.
        Nav.NavigateTo(href, false, false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a URL from the column's Link template. Each {Name} placeholder, made of letters,
    /// digits and underscores, is replaced with the URI-escaped value of that field in the row.
    /// </summary>
    private static string TryResolveLinkFromTemplate(EntityRow row, EntityColumn column)
    {
        if (string.IsNullOrWhiteSpace(column.Link))
        {
            return null;
        }

        var template = column.Link.Trim();
        if (template.Length == 0)
        {
            return null;
        }

        // Field lookups pass an empty default. For example, "/orders/{Id}?c={Code}" with Id 42 and
        // Code "A B" gives "/orders/42?c=A%20B". Braces around any other characters are left as
        // they are.
        var link = Regex.Replace(template, "\\{([A-Za-z0-9_]+)\\}", match =>
        {
            var fieldName = match.Groups[1].Value;
            return Uri.EscapeDataString(row.GetValue(fieldName, ""));
        });

        // A template that resolves to nothing but whitespace gives null, so the cell falls back to
        // plain text.
        return string.IsNullOrWhiteSpace(link) ? null : link;
    }

    /// <summary>
    /// Matches the column names PSNo and PSCo without regard to case. Each gets a fixed colored
    /// bold style only when its value parses to a number above zero. Zero, negative or unparseable
    /// values get no style.
    /// </summary>
    private static string GetDefaultCellStyle(EntityRow row, EntityColumn column)
    {
        if (string.Equals(column.Name, "PSNo", StringComparison.OrdinalIgnoreCase)
            && TryGetDecimal(row, column.Name, out var psNo)
            && psNo > 0m)
        {
            return "color:#2e7d32; font-weight:600;";
        }

        if (string.Equals(column.Name, "PSCo", StringComparison.OrdinalIgnoreCase)
            && TryGetDecimal(row, column.Name, out var psCo)
            && psCo > 0m)
        {
            return "color:#ed6c02; font-weight:600;";
        }

        return null;
    }

    /// <summary>
    /// Sets value to default first because the out parameter must be assigned on the early-return
    /// path.
    /// </summary>
    private static bool TryGetDecimal(EntityRow row, string key, out decimal value)
    {
        value = default;
        var raw = row.GetValue(key, "");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Tries the current culture first and retries with the invariant culture only if that
        // fails. NumberStyles.Any also accepts signs, group separators, currency symbols and
        // exponents.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }
}
