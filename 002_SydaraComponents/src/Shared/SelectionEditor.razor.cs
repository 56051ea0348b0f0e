/*
 * Renders a single-choice picker for an entity column: a vertical list of buttons on medium and
 * larger screens, and a searchable autocomplete on small screens. Options come from AllOptions
 * when it is supplied; otherwise SelectionEditorRepository runs the column's dropdown SQL twice on
 * one connection, first schema-only to learn the column names and then to read rows keyed by a
 * "Code" column. Both paths keep the first option per key, ignoring case, and sort by display
 * text. A choice is reported through SelectedOptionChanged first and then ValueChanged, and Value
 * is matched to option keys without regard to case.
 */
using System.Collections;
using Sydara.Initialize;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using MudBlazor;

namespace Sydara.Components.Shared;

public class SelectionEditor : ComponentBase
{
    [Parameter, EditorRequired] public EntityColumn Column { get; set; } = null!;
    [Parameter] public Microsoft.AspNetCore.Components.EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public EventCallback<DropdownEditorOption?> SelectedOptionChanged { get; set; }
    [Parameter] public IReadOnlyList<DropdownEditorOption>? AllOptions { get; set; }
    [Parameter] public bool Clearable { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    /// <summary>
    /// Holds the selected option's key; the selected option is found by comparing this to each
    /// option key, ignoring case.
    /// </summary>
    [Parameter] public string? Value { get; set; } = "";

    [Parameter] public string Class { get; set; } = "";

    [Inject] private AppDatabase AppDb { get; set; } = null!;

    private IReadOnlyList<DropdownEditorOption> _options = Array.Empty<DropdownEditorOption>();

    /// <summary>
    /// Runs on every parameter set, so without AllOptions each parent re-render queries the
    /// database again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _options = await LoadOptionsAsync(Column, CancellationToken.None);
    }

    private async Task<IReadOnlyList<DropdownEditorOption>> LoadOptionsAsync(EntityColumn column, CancellationToken cancellationToken)
    {
        if (AllOptions != null)
        {
            // Keeps the first option per key, ignoring case, then sorts by Display, so supplied
            // lists behave like loaded ones.
            return AllOptions
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return await SelectionEditorRepository.LoadOptionsAsync(AppDb, column, cancellationToken);
    }

    /// <summary>
    /// When Clearable is set, clicking the option already selected clears it. For example, Value
    /// "a1" and a click on key "A1" send null and then "".
    /// </summary>
    private async Task OnOptionClickedAsync(DropdownEditorOption option)
    {
        // Buttons are rendered disabled as well; this guard also covers calls from the
        // autocomplete path.
        if (Disabled)
            return;

        DropdownEditorOption? next = option;

        if (Clearable && string.Equals(Value, option.Key, StringComparison.OrdinalIgnoreCase))
            next = null;

        await SelectedOptionChanged.InvokeAsync(next);
        await ValueChanged.InvokeAsync(next?.Key ?? string.Empty);
    }

    /// <summary>
    /// Null when Value matches no option, including when Value is empty, so the autocomplete then
    /// shows no selection.
    /// </summary>
    private DropdownEditorOption? SelectedOption
        => _options.FirstOrDefault(x => string.Equals(x.Key, Value, StringComparison.OrdinalIgnoreCase));

    private static string DisplayOption(DropdownEditorOption? option)
        => option?.Display ?? "";

    /// <summary>
    /// Filters the options already loaded instead of querying again. A blank keyword returns every
    /// option, and the autocomplete's MaxItems limits how many are shown.
    /// </summary>
    private Task<IEnumerable<DropdownEditorOption>> SearchOptionsAsync(string? keyword, CancellationToken cancellationToken)
    {
        var ct = cancellationToken;
        ct.ThrowIfCancellationRequested();

        IEnumerable<DropdownEditorOption> result = _options;

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The trimmed keyword matches anywhere in Display or Key. For example, " ab " matches
            // Key "XAB1".
            var k = keyword.Trim();
            result = _options.Where(x =>
                (!string.IsNullOrWhiteSpace(x.Display) && x.Display.Contains(k, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(x.Key) && x.Key.Contains(k, StringComparison.OrdinalIgnoreCase)));
        }

        return Task.FromResult(result);
    }
    /// <summary>
    /// A null value from the autocomplete's clear action skips the Disabled and Clearable checks
    /// and clears directly. Any other value goes through the same toggle logic as a button click.
    /// </summary>
    private async Task OnMobileSelectionChangedAsync(DropdownEditorOption? option)
    {
        if (option is null)
        {
            await SelectedOptionChanged.InvokeAsync(null);
            await ValueChanged.InvokeAsync(string.Empty);
            return;
        }

        await OnOptionClickedAsync(option);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "Class", Class);
        builder.AddComponentParameter(3, "Style", "width:100%;");
        // All visible content is rendered inside a full-width stack so that the label and both
        // layouts share one container.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderEditorContent);
        builder.CloseComponent();
    }

    private void RenderEditorContent(RenderTreeBuilder builder)
    {
        // The label heading is omitted when Label is blank.
        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.button);
            builder.AddComponentParameter(2, "Color", Color.Secondary);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(0, Label)));
            builder.CloseComponent();
        }

        // MudHidden hides its content at the given breakpoint. This one shows the buttons only on
        // medium and larger screens, and the next shows the autocomplete only on small screens.
        builder.OpenComponent<MudHidden>(4);
        builder.AddComponentParameter(5, "Breakpoint", Breakpoint.SmAndDown);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderOptionButtons);
        builder.CloseComponent();

        builder.OpenComponent<MudHidden>(7);
        builder.AddComponentParameter(8, "Breakpoint", Breakpoint.MdAndUp);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderMobileSearch);
        builder.CloseComponent();
    }

    private void RenderOptionButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(stackBuilder =>
        {
            // Each loop pass reuses sequence numbers 0–8, which Blazor accepts for repeated
            // siblings. The foreach variable is fresh on each pass, so each click callback keeps
            // its own option.
            foreach (var option in _options)
            {
                var isSelected = string.Equals(option.Key, Value, StringComparison.OrdinalIgnoreCase);
                var cssClass = isSelected
                    ? "selection-option-button selection-option-button--selected"
                    : "selection-option-button";

                stackBuilder.OpenComponent<MudButton>(0);
                stackBuilder.AddComponentParameter(1, "Variant", isSelected ? Variant.Filled : Variant.Outlined);
                stackBuilder.AddComponentParameter(2, "Color", isSelected ? Color.Primary : Color.Default);
                stackBuilder.AddComponentParameter(3, "Size", Size.Small);
                stackBuilder.AddComponentParameter(4, "Class", cssClass);
                stackBuilder.AddComponentParameter(5, "Style", "width:100%; justify-content:flex-start;");
                stackBuilder.AddComponentParameter(6, "Disabled", Disabled);
                stackBuilder.AddComponentParameter(7, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOptionClickedAsync(option)));
                stackBuilder.AddComponentParameter(8, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, option.Display)));
                stackBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderMobileSearch(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAutocomplete<DropdownEditorOption>>(0);
        builder.AddComponentParameter(1, "Value", SelectedOption);
        builder.AddComponentParameter(2, "ValueChanged",
            EventCallback.Factory.Create<DropdownEditorOption?>(this, OnMobileSelectionChangedAsync));
        builder.AddComponentParameter(3, "SearchFunc",
            (Func<string, CancellationToken, Task<IEnumerable<DropdownEditorOption>>>)SearchOptionsAsync);
        builder.AddComponentParameter(4, "ToStringFunc", (Func<DropdownEditorOption?, string?>)DisplayOption);
        builder.AddComponentParameter(5, "Placeholder", "Search...");
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "Margin", Margin.Dense);
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Clearable", Clearable);
        builder.AddComponentParameter(10, "Disabled", Disabled);
        // CoerceText false keeps the user's typed text. ResetValueOnEmptyText follows Clearable,
        // so emptying the text clears the value only when clearing is allowed.
        builder.AddComponentParameter(11, "CoerceText", false);
        builder.AddComponentParameter(12, "ResetValueOnEmptyText", Clearable);
        builder.AddComponentParameter(13, "MaxItems", (int?)8);
        builder.AddComponentParameter(14, "Class", "w-100");
        builder.CloseComponent();
    }
}

internal static class SelectionEditorRepository
{
    public static async Task<IReadOnlyList<DropdownEditorOption>> LoadOptionsAsync(
        AppDatabase appDb,
        EntityColumn column,
        CancellationToken cancellationToken)
    {
        // A missing or zero-length source yields no options before any connection opens. A
        // whitespace-only source passes this check and fails in NormalizeSingleSelect.
        if (column.Dropdown?.Source is not { Length: > 0 } source)
            return Array.Empty<DropdownEditorOption>();

        var normalizedSql = NormalizeSingleSelect(source);

        await using var conn = appDb.CreateConnection("selectionEditorLoadOptions");
        await conn.OpenAsync(cancellationToken);

        // Column names are read before rows are fetched so that the Code and Label columns can be
        // looked up by name.
        var availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, column.Dropdown, cancellationToken);
        var valueCol = ResolveValueColumn(availableColumns);
        var labelCol = ResolveLabelColumn(availableColumns, valueCol);

        // A source with no "Code" column yields no options even though the query has run.
        if (string.IsNullOrWhiteSpace(valueCol))
            return Array.Empty<DropdownEditorOption>();

        await using var cmd = new SqlCommand(normalizedSql, conn);
        // Each SqlCommand needs its own copy of the parameters, so they are added again here after
        // the schema query.
        AddDropdownParameters(cmd, column.Dropdown);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var result = new List<DropdownEditorOption>();

        while (await reader.ReadAsync(cancellationToken))
        {
            // A NULL code reads as DBNull, whose text is empty, so that row is skipped like a
            // blank code. The key is used as read, without trimming.
            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
                continue;

            result.Add(CreateOption(reader, availableColumns, valueCol, labelCol, key));
        }

        // In reader order, the first row wins for each key, ignoring case. For example, rows ("a",
        // "Alpha") and ("A", "Other") keep only "Alpha".
        return result
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static DropdownEditorOption CreateOption(
        SqlDataReader reader,
        IReadOnlyList<string> availableColumns,
        string valueCol,
        string? labelCol,
        string key)
    {
        // The display comes from the Label column, or from Code when there is no Label. It is
        // trimmed and falls back to the key when blank.
        var display = string.IsNullOrWhiteSpace(labelCol)
            ? reader[valueCol]?.ToString()?.Trim()
            : reader[labelCol]?.ToString()?.Trim();

        display = string.IsNullOrWhiteSpace(display) ? key : display;

        // Every source column's trimmed text is copied into Fields, keyed without regard to case,
        // so callers can read extra columns of the chosen row.
        var raw = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var colName in availableColumns)
            raw[colName] = reader[colName]?.ToString()?.Trim();

        return new DropdownEditorOption(
            Key: key,
            Display: display,
            Fields: raw);
    }

    private static string? ResolveValueColumn(IReadOnlyList<string> availableColumns)
        => availableColumns.FirstOrDefault(c => string.Equals(c, "Code", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This falls back to the value column, so labelCol is null only when valueCol is null, and
    /// that case has already returned.
    /// </summary>
    private static string? ResolveLabelColumn(IReadOnlyList<string> availableColumns, string? valueCol)
    {
        var explicitLabel = availableColumns.FirstOrDefault(c => string.Equals(c, "Label", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(explicitLabel))
            return explicitLabel;

        return valueCol;
    }

    private static string NormalizeSingleSelect(string sql)
    {
        // Whitespace is trimmed before the trailing semicolons, so "SELECT x; ;" is not fully
        // stripped but "SELECT x;; " becomes "SELECT x". Input made only of semicolons throws.
        var normalizedSql = sql.Trim().TrimEnd(';');
        if (normalizedSql.Length == 0)
            throw new InvalidOperationException("dropdown.source cannot be empty.");

        return normalizedSql;
    }

    private static void AddDropdownParameters(SqlCommand cmd, EntityDropdownDefinition dropdown)
    {
        if (dropdown.Parameters is null || dropdown.Parameters.Count == 0)
            return;

        foreach (var kv in dropdown.Parameters)
        {
            // Parameter names get an "@" prefix if they lack one, and null values are sent as
            // DBNull.
            var paramName = kv.Key.StartsWith("@", StringComparison.Ordinal) ? kv.Key : "@" + kv.Key;
            cmd.Parameters.AddWithValue(paramName, kv.Value ?? (object)DBNull.Value);
        }
    }

    private static async Task<IReadOnlyList<string>> ReadSourceColumnsAsync(
        SqlConnection conn,
        string normalizedSql,
        EntityDropdownDefinition dropdown,
        CancellationToken cancellationToken)
    {
        await using var schemaCmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(schemaCmd, dropdown);

        // SchemaOnly returns column metadata without reading rows, so this query costs only one
        // extra round trip.
        await using var schemaReader = await schemaCmd.ExecuteReaderAsync(
            System.Data.CommandBehavior.SchemaOnly,
            cancellationToken);

        var availableColumns = Enumerable.Range(0, schemaReader.FieldCount)
            .Select(schemaReader.GetName)
            .ToList();

        // The schema reader is closed before returning so that the data command can open its own
        // reader on the same connection.
        await schemaReader.CloseAsync();
        return availableColumns;
    }
}
