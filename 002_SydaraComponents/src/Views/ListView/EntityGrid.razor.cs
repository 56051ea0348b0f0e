/*
 * Renders a MudDataGrid of EntityRow items by building its render tree in code: a sortable header
 * for each resolved column, a primary first column that raises OnEdit, plain or chip-styled cells,
 * and an optional per-row actions menu next to a column-visibility dialog. On each parameter set
 * it resolves the column list (schema columns or VisibleColumns, then the injected grid column
 * provider). It shows a loading panel while that is pending, then loads and caches by column name
 * the status lists of columns set up as status columns. Inline editing tracks one cell through a
 * row key and a column name. A double click or touch starts it, and text and number changes write
 * straight into the row. A blur or a bool change commits, either through OnInlineCellCommitted or
 * through the repository. Sort state is kept locally so header icons change at once; the parent is
 * told of header clicks and can push its own SortColumn back in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Settings;
using MudBlazor;
using Sydara.Schema;
using System.Globalization;
using System.Linq;

namespace Sydara.Components.Views.ListView;

/// <summary>
/// Bảng MudDataGrid dùng chung — sort header, sửa ô inline, menu Actions.
/// </summary>
public class EntityGrid : ComponentBase
{
    /// <summary>
    /// Inline SVG markup handed to the Icon parameters of MudIcon, MudMenu and MudMenuItem;
    /// SortIconName picks one of the three sort icons for each header on every render.
    /// </summary>
    private const string SortNeutralIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 5.83L15.17 9l1.41-1.41L12 3 7.41 7.59 8.83 9 12 5.83zm0 12.34L8.83 15l-1.41 1.41L12 21l4.59-4.59L15.17 15 12 18.17z\"/>";
    private const string SortAscIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>";
    private const string SortDescIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>";
    private const string MoreVertIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary>
    /// The single cell being edited: the row key comes from GetRowKey and the column name is
    /// compared case-insensitively in IsEditing. Both are null when no cell is in edit mode, and
    /// BeginCellEdit and EndCellEdit always set or clear them together.
    /// </summary>
    private string? _editingRowKey;
    private string? _editingColumnName;

    /// <summary>
    /// Master switch read first by CanInlineEdit; when false no cell ever enters edit mode,
    /// whatever the column flags say.
    /// </summary>
    [Parameter]
    public bool EnableInlineEdit { get; set; } = true;

    /// <summary>Báo ô inline đã commit. Có handler thì không tự gọi UpdateAsync.</summary>
    [Parameter]
    public EventCallback<EntityGridInlineCellCommittedEventArgs> OnInlineCellCommitted { get; set; }

    /// <summary>
    /// Used only by CommitInlineEditAsync, and only when no OnInlineCellCommitted handler is
    /// attached.
    /// </summary>
    [Inject]
    private IEntityRepository Repository { get; set; } = default!;

    /// <summary>
    /// A cell is editable only if every condition holds: inline edit enabled, a schema present, the
    /// column editable and updatable, and not a primary key or reference. Columns that resolve to a
    /// status list or use the dropdown editor are also excluded, because they render as chips or
    /// need a picker that this grid does not provide.
    /// </summary>
    public bool CanInlineEdit(EntityColumn column)
        => EnableInlineEdit
            && Schema is not null
            && column.Editable
            && column.Update
            && !column.Primary
            && !column.Reference
            && !TryGetStatusConfig(column, out _, out _, out _)
            && !IsDropdownEditor(column);

    /// <summary>
    /// Whitespace around the editor name is ignored and case does not matter, so " Dropdown "
    /// counts.
    /// </summary>
    internal static bool IsDropdownEditor(EntityColumn column)
        => column.Editor.Trim().Equals("dropdown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True either when EntityRow classifies the column as numeric or when its editor is named
    /// "number" in any case.
    /// </summary>
    internal static bool IsNumberEditor(EntityColumn column)
        => EntityRow.IsNumericEditorColumn(column) || column.Editor.Trim().Equals("number", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The guard repeats CanInlineEdit so a caller cannot put a non-editable column into edit mode.
    /// A new call replaces any cell already being edited without committing it.
    /// </summary>
    private void BeginCellEdit(EntityRow row, EntityColumn column)
    {
        if (!CanInlineEdit(column)) return;
        _editingRowKey = GetRowKey(row);
        _editingColumnName = column.Name;
    }

    private void EndCellEdit()
    {
        _editingRowKey = null;
        _editingColumnName = null;
    }

    /// <summary>
    /// A double click always moves edit mode to this cell, even if another cell is currently
    /// editing.
    /// </summary>
    public void OnDisplayCellDoubleClick(EntityRow row, EntityColumn column) => BeginCellEdit(row, column);

    /// <summary>
    /// The touch event data is not used; only the row and column matter.
    /// </summary>
    public void OnDisplayCellTouch(TouchEventArgs _, EntityRow row, EntityColumn column)
    {
        if (!CanInlineEdit(column)) return;
        // Unlike a double click, a touch starts editing only when no cell is editing yet, so a
        // stray touch cannot steal focus from an open editor.
        if (_editingRowKey is null)
            BeginCellEdit(row, column);
    }

    /// <summary>
    /// For example, an editable column yields "entity-grid-cell-display
    /// entity-grid-cell-display--editable" and any other column just "entity-grid-cell-display".
    /// </summary>
    public string CellDisplayClass(EntityColumn column)
        => "entity-grid-cell-display" + (CanInlineEdit(column) ? " entity-grid-cell-display--editable" : "");

    /// <summary>
    /// Builds the identity used for both edit tracking and SelectedKey matching.
    /// </summary>
    public string GetRowKey(EntityRow row)
    {
        if (Schema is not null)
        {
            // The primary key value wins when a schema exists and the key is not blank.
            var pk = row.GetPrimaryKeyValue(Schema);
            if (!string.IsNullOrWhiteSpace(pk)) return pk;
        }
        // Without a schema or key, the row object's hash code is written as invariant text, so the
        // key follows that particular row instance rather than its data.
        return row.GetHashCode().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both parts must match: row keys ordinally, column names ignoring case.
    /// </summary>
    public bool IsEditing(EntityRow row, EntityColumn column)
        => string.Equals(_editingRowKey, GetRowKey(row), StringComparison.Ordinal)
           && string.Equals(_editingColumnName, column.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Persists one edited cell. It uses the real primary key rather than GetRowKey, so rows that
    /// only have a hash-code key are silently not saved.
    /// </summary>
    private async Task CommitInlineEditAsync(EntityRow row, EntityColumn column)
    {
        if (Schema is null) return;
        var key = row.GetPrimaryKeyValue(Schema);
        // No schema or a blank key ends the commit with nothing written anywhere.
        if (string.IsNullOrWhiteSpace(key)) return;

        // A parent handler takes over the save completely; the repository is then not called.
        if (OnInlineCellCommitted.HasDelegate)
        {
            await OnInlineCellCommitted.InvokeAsync(new EntityGridInlineCellCommittedEventArgs
            {
                Row = row,
                Column = column
            });
            return;
        }

        // Sends the whole row, already changed in place by the OnInline*Changed methods, to the
        // repository under its primary key.
        await Repository.UpdateAsync(Schema, key, row);
    }

    /// <summary>
    /// Bool cells have no blur step: the new value is written, committed and edit mode closed in a
    /// single call.
    /// </summary>
    public async Task OnInlineBoolChangedAsync(EntityRow row, EntityColumn column, bool value)
    {
        // Stored as the lowercase text "true" or "false", since EntityRow values are set as
        // strings here.
        row[column.Name] = value ? "true" : "false";
        await CommitInlineEditAsync(row, column);
        EndCellEdit();
        // Goes through InvokeAsync so the re-render runs on the renderer's context after the
        // awaited commit.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only writes into the row; the save happens later in OnInlineCellBlurAsync. A null value
    /// becomes an empty string.
    /// </summary>
    public void OnInlineTextChanged(EntityRow row, EntityColumn column, string? value)
        => row[column.Name] = value ?? "";

    /// <summary>
    /// Invariant culture keeps the stored text stable: 1234.5 is stored as "1234.5" in any UI
    /// culture, and a cleared field (null) is stored as "".
    /// </summary>
    public void OnInlineNumberChanged(EntityRow row, EntityColumn column, decimal? value)
        => row[column.Name] = value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Called when an editor loses focus; this is the commit point for text and number edits.
    /// </summary>
    public async Task OnInlineCellBlurAsync(EntityRow row, EntityColumn column)
    {
        // A blur from a cell that is no longer the editing one, for example after a double click
        // moved editing elsewhere, is ignored so nothing is saved twice or out of turn.
        if (!IsEditing(row, column)) return;
        await CommitInlineEditAsync(row, column);
        EndCellEdit();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match frames between renders;
    /// each nested RenderFragment starts its own numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until the first column resolution finishes, only a loading panel is rendered, and
        // neither the dialog nor the grid exists yet.
        if (IsColumnSetupLoading)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Outlined", true);
            builder.AddComponentParameter(2, "Elevation", 0);
            builder.AddComponentParameter(3, "Class", "entity-grid-loading pa-4");
            builder.AddComponentParameter(4, "Style", LoadingPanelStyle);
            // No extra CSS class is passed because the MudPaper already carries its own padding.
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => RenderLoadingStack(content, null)));
            builder.CloseComponent();
            return;
        }

        // The column-visibility dialog is rendered before the grid and kept alive across grid
        // remounts; its reference is captured so the header button can open it.
        builder.OpenComponent<ColumnVisibilityMenuDialog>(6);
        builder.AddComponentParameter(7, "Schema", ColumnSetupSchema ?? Schema);
        builder.AddComponentParameter(8, "GridKey", ColumnSetupSchema?.LangKey ?? Schema?.LangKey);
        builder.AddComponentParameter(9, "Rows", Items);
        builder.AddComponentParameter(10, "OnColumnsChanged", EventCallback.Factory.Create(this, HandleColumnsChangedAsync));
        // The key depends on Key alone, so changing the column revision does not recreate the
        // dialog.
        builder.SetKey(ColumnVisibilityMenuKey);
        builder.AddComponentReferenceCapture(11, value => _columnVisibilityDialog = (ColumnVisibilityMenuDialog)value);
        builder.CloseComponent();

        // The grid is rendered read-only; cell editing is handled by EntityGridInlineCell, not by
        // MudDataGrid's own edit mode.
        builder.OpenComponent<MudDataGrid<EntityRow>>(12);
        builder.AddComponentParameter(13, "Items", Items);
        builder.AddComponentParameter(14, "Dense", true);
        builder.AddComponentParameter(15, "Hover", true);
        builder.AddComponentParameter(16, "Bordered", true);
        builder.AddComponentParameter(17, "Striped", false);
        builder.AddComponentParameter(18, "FixedHeader", true);
        builder.AddComponentParameter(19, "Loading", Loading);
        builder.AddComponentParameter(20, "Class", "entity-datatable-modern entity-datatable-compact rounded-lg mud-elevation-1");
        builder.AddComponentParameter(21, "Height", "calc(100vh - 230px)");
        builder.AddComponentParameter(22, "ReadOnly", true);
        // Multiple lets the grid keep several sort levels, while the header icons only follow the
        // one column tracked locally.
        builder.AddComponentParameter(23, "SortMode", SortMode.Multiple);
        builder.AddComponentParameter(24, "Columns", (RenderFragment)(columns =>
        {
            // Columns come from the resolved list, and the index decides which one gets primary
            // treatment.
            for (var i = 0; i < EffectiveVisibleColumns.Count; i++)
            {
                var column = EffectiveVisibleColumns[i];
                // Columns with a blank name are skipped. The primary flag is tested on the index,
                // so when the first entry has a blank name no column gets primary styling.
                if (string.IsNullOrWhiteSpace(column.Name)) continue;
                RenderDataColumn(columns, column, i == 0);
            }

            // The actions column is added only when it is enabled and there is at least one column
            // to sit beside.
            if (ShowActions && EffectiveVisibleColumns.Count > 0)
                RenderActionsColumn(columns);
        }));
        builder.AddComponentParameter(25, "LoadingContent", (RenderFragment)(content => RenderLoadingStack(content, "pa-4")));
        builder.AddComponentParameter(26, "NoRecordsContent", (RenderFragment)RenderNoRecords);
        // A click selects the row (SelectedKey), e.g. for the list's PDF print, and shades it.
        builder.AddComponentParameter(27, "RowClick", EventCallback.Factory.Create<DataGridRowClickEventArgs<EntityRow>>(this, e => OnRowClick.InvokeAsync(e.Item)));
        // Rows whose GetRowKey equals SelectedKey ordinally get the hover background colour; all
        // other rows get no inline style.
        builder.AddComponentParameter(28, "RowStyleFunc", new Func<EntityRow, int, string>((row, _) =>
            SelectedKey is not null && GetRowKey(row) == SelectedKey ? "background-color: var(--mud-palette-action-default-hover);" : ""));
        // GridRenderKey includes _columnsRevision, so after a column change the grid is rebuilt
        // from scratch instead of patched.
        builder.SetKey(GridRenderKey);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the initial loading panel and the grid's LoadingContent.
    /// </summary>
    private void RenderLoadingStack(RenderTreeBuilder builder, string? cssClass)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", Justify.Center);
        // A null class skips the parameter so MudStack keeps its default rather than receiving
        // null.
        if (cssClass is not null)
            builder.AddComponentParameter(4, "Class", cssClass);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            // The caption appears only when LoadingText is set; the indeterminate bar is always
            // shown.
            if (!string.IsNullOrWhiteSpace(LoadingText))
            {
                content.OpenComponent<MudText>(0);
                content.AddComponentParameter(1, "Typo", Typo.caption);
                content.AddComponentParameter(2, "Class", "mud-text-secondary");
                content.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, LoadingText)));
                content.CloseComponent();
            }

            content.OpenComponent<MudProgressLinear>(4);
            content.AddComponentParameter(5, "Indeterminate", true);
            content.AddComponentParameter(6, "Color", Color.Primary);
            content.AddComponentParameter(7, "Rounded", true);
            content.AddComponentParameter(8, "Class", "entity-grid-loading__bar");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderNoRecords(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 entity-grid-no-records");
        builder.AddComponentParameter(2, "Align", Align.Center);
        builder.AddComponentParameter(3, "Color", Color.Secondary);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, EffectiveNoRecordsText)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one TemplateColumn whose header, cells and sort key all come from this grid's own
    /// helpers.
    /// </summary>
    private void RenderDataColumn(RenderTreeBuilder builder, EntityColumn column, bool primary)
    {
        builder.OpenComponent<TemplateColumn<EntityRow>>(0);
        builder.AddComponentParameter(1, "HeaderClass", HeaderThClass(column, primary));
        builder.AddComponentParameter(2, "CellClass", primary ? "entity-col-primary entity-td-compact" : "entity-td-compact");
        builder.AddComponentParameter(3, "HeaderStyle", ColumnMinWidthStyle(column));
        // The sort key is the formatted display text, so values compare as strings: "10" sorts
        // before "9", and bool columns sort by YesText and NoText.
        builder.AddComponentParameter(4, "SortBy", new Func<EntityRow, string>(row => GetFilterValue(row, column)));
        // A custom header replaces the grid's own, so sort clicks go through
        // HandleSortHeaderClickAsync and the local sort state.
        builder.AddComponentParameter(5, "HeaderTemplate",
            (RenderFragment<HeaderContext<EntityRow>>)(_ => header => RenderSortHeader(header, column)));
        builder.AddComponentParameter(6, "CellTemplate",
            (RenderFragment<CellContext<EntityRow>>)(context => cell =>
            {
                // Only the first column renders as a clickable lead cell; every other column goes
                // through the inline-editable cell.
                if (primary)
                    RenderPrimaryCell(cell, context.Item, column);
                else
                    RenderInlineCell(cell, context.Item, column);
            }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The whole header stack is clickable, but HandleSortHeaderClickAsync ignores clicks on
    /// columns that are not sortable.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, EntityColumn column)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 1);
        builder.AddComponentParameter(4, "Style", "gap:4px; cursor:pointer;");
        builder.AddComponentParameter(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleSortHeaderClickAsync(column)));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddContent(1, GetHeaderText(column));
            content.CloseElement();

            // The sort icon is drawn only for sortable columns; its shape and colour show whether
            // this column is the local sort column and in which direction.
            if (column.Sortable)
            {
                content.OpenComponent<MudIcon>(2);
                content.AddComponentParameter(3, "Icon", SortIconName(column));
                content.AddComponentParameter(4, "Size", Size.Small);
                content.AddComponentParameter(5, "Color", SortIconColor(column));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the lead cell either as a text button that raises OnEdit or as a plain block.
    /// </summary>
    private void RenderPrimaryCell(RenderTreeBuilder builder, EntityRow row, EntityColumn column)
    {
        // The button is used when PrimaryAlwaysClickable is set or no dialog is open; otherwise
        // the same content is shown without a click target.
        if (PrimaryAlwaysClickable || !DialogOpen)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Text);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "Style", "display:block; width:100%; text-decoration:none; padding:0; min-width:0;");
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(row)));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => RenderPrimaryCellStack(content, row, column)));
            builder.CloseComponent();
            return;
        }

        // Sequence numbers 6 and 7 differ from the button branch's so the two shapes are never
        // confused during diffing.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display:block; width:100%;");
        RenderPrimaryCellStack(builder, row, column);
        builder.CloseElement();
    }

    /// <summary>
    /// The lead cell's content stack: an optional avatar followed by a bool chip, a status chip or
    /// bold formatted text, in that order of preference.
    /// </summary>
    private void RenderPrimaryCellStack(RenderTreeBuilder builder, EntityRow row, EntityColumn column)
    {
        builder.OpenComponent<MudStack>(20);
        builder.AddComponentParameter(21, "Row", true);
        builder.AddComponentParameter(22, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(23, "Spacing", 1);
        builder.AddComponentParameter(24, "Style", "gap:6px;");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(content =>
        {
            // The avatar shows initials taken from the raw cell value, not from the formatted
            // display text.
            if (ShowPrimaryAvatar)
            {
                content.OpenComponent<MudAvatar>(0);
                content.AddComponentParameter(1, "Size", Size.Small);
                content.AddComponentParameter(2, "Color", Color.Primary);
                content.AddComponentParameter(3, "Variant", Variant.Filled);
                content.AddComponentParameter(4, "Class", "entity-row-avatar");
                content.AddComponentParameter(5, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(0, GetInitials(row.GetValue(column.Name)))));
                content.CloseComponent();
            }

            content.OpenElement(6, "div");
            // Bool columns are checked before status columns, so a bool column never shows a
            // status chip.
            if (EntityFormColumns.IsBoolColumn(column))
            {
                var on = row.GetBool(column.Name);
                RenderLeadText(content, chip => RenderBoolChip(chip, on));
            }
            else if (TryGetStatusDisplay(row, column, out var statusText, out var statusStyle))
            {
                RenderStatusChip(content, statusText, statusStyle);
            }
            else
            {
                RenderLeadText(content, text => text.AddContent(0, FormatGridDisplay(row, column)));
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private static void RenderLeadText(RenderTreeBuilder builder, RenderFragment childContent)
    {
        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.body2);
        builder.AddComponentParameter(12, "Class", "mud-font-weight-bold entity-cell-lead");
        builder.AddComponentParameter(13, "ChildContent", childContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Non-primary cells are wrapped in EntityGridInlineCell, which receives this grid instance,
    /// the row and the column; ChildContent is the read-only display it shows.
    /// </summary>
    private void RenderInlineCell(RenderTreeBuilder builder, EntityRow row, EntityColumn column)
    {
        builder.OpenComponent<EntityGridInlineCell>(0);
        builder.AddComponentParameter(1, "Grid", this);
        builder.AddComponentParameter(2, "Row", row);
        builder.AddComponentParameter(3, "Column", column);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            // The display order here matches the lead cell: bool chip, then status chip, then
            // plain formatted text.
            if (EntityFormColumns.IsBoolColumn(column))
            {
                RenderBoolChip(content, row.GetBool(column.Name));
                return;
            }

            if (TryGetStatusDisplay(row, column, out var statusText, out var statusStyle))
            {
                RenderStatusChip(content, statusText, statusStyle);
                return;
            }

            content.OpenElement(50, "span");
            content.AddAttribute(51, "class", "entity-cell-plain");
            content.AddContent(52, FormatGridDisplay(row, column));
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Success colour for true, default colour for false, labelled with YesText or NoText.
    /// </summary>
    private void RenderBoolChip(RenderTreeBuilder builder, bool on)
    {
        builder.OpenComponent<MudChip<string>>(20);
        builder.AddComponentParameter(21, "Size", Size.Small);
        builder.AddComponentParameter(22, "Color", on ? Color.Success : Color.Default);
        builder.AddComponentParameter(23, "Variant", Variant.Filled);
        builder.AddComponentParameter(24, "Class", "entity-chip-compact");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(text => text.AddContent(0, on ? YesText : NoText)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it needs nothing from the instance; the text and style come from
    /// TryGetStatusDisplay.
    /// </summary>
    private static void RenderStatusChip(RenderTreeBuilder builder, string text, string? style)
    {
        builder.OpenComponent<MudChip<string>>(30);
        builder.AddComponentParameter(31, "Size", Size.Small);
        builder.AddComponentParameter(32, "Variant", Variant.Filled);
        // The style may be null when the status has no usable colour, which leaves the chip's
        // default colours.
        builder.AddComponentParameter(33, "Style", style);
        builder.AddComponentParameter(34, "Class", "entity-chip-compact");
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header of this column holds the button that opens the column-visibility dialog; its
    /// cells hold the per-row menu.
    /// </summary>
    private void RenderActionsColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TemplateColumn<EntityRow>>(40);
        builder.AddComponentParameter(41, "HeaderClass", "entity-th-compact entity-th-actions");
        builder.AddComponentParameter(42, "CellClass", "entity-td-compact entity-td-actions");
        // Turned off explicitly because this column has no data to sort on.
        builder.AddComponentParameter(43, "Sortable", false);
        builder.AddComponentParameter(44, "HeaderTemplate",
            (RenderFragment<HeaderContext<EntityRow>>)(_ => header =>
            {
                header.OpenComponent<MudStack>(0);
                header.AddComponentParameter(1, "Row", true);
                header.AddComponentParameter(2, "Justify", Justify.FlexEnd);
                header.AddComponentParameter(3, "AlignItems", AlignItems.Center);
                header.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
                {
                    // OpenColumnVisibilityMenuAsync works through the dialog reference captured in
                    // BuildRenderTree and does nothing before that reference exists.
                    content.OpenComponent<ColumnVisibilityMenuButton>(0);
                    content.AddComponentParameter(1, "OnOpen", EventCallback.Factory.Create(this, OpenColumnVisibilityMenuAsync));
                    content.CloseComponent();
                }));
                header.CloseComponent();
            }));
        builder.AddComponentParameter(45, "CellTemplate",
            (RenderFragment<CellContext<EntityRow>>)(context => cell => RenderRowMenu(cell, context.Item)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Edit and Delete always appear in this order, and both call back with the row.
    /// </summary>
    private void RenderRowMenu(RenderTreeBuilder builder, EntityRow row)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 0);
        builder.AddComponentParameter(3, "Justify", Justify.FlexEnd);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudMenu>(0);
            content.AddComponentParameter(1, "Icon", MoreVertIcon);
            content.AddComponentParameter(2, "AnchorOrigin", Origin.BottomRight);
            content.AddComponentParameter(3, "Dense", true);
            content.AddComponentParameter(4, "Class", "entity-menu-compact");
            content.AddComponentParameter(5, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudMenuItem>(0);
                items.AddComponentParameter(1, "Icon", EditIcon);
                items.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(row)));
                items.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, EditText)));
                items.CloseComponent();

                items.OpenComponent<MudMenuItem>(4);
                items.AddComponentParameter(5, "Icon", DeleteIcon);
                items.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(row)));
                items.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, DeleteText)));
                items.CloseComponent();

                // Extra items from RowActions are appended after Delete, one fragment per row.
                if (RowActions is not null)
                    items.AddContent(8, RowActions(row));
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Supplies the fallback "no data" text when NoRecordsText is blank.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Passed to EntityStatusRepository when status lists are loaded.
    /// </summary>
    [Inject]
    private AppDatabase AppDb { get; set; } = null!;

    /// <summary>
    /// Resolves the final column list and per-column display metadata in
    /// ReloadResolvedColumnsAsync.
    /// </summary>
    [Inject]
    private IGridColumnProvider GridProvider { get; set; } = null!;

    /// <summary>
    /// Part of both render keys; a change in it also forces the loading panel on the next parameter
    /// set.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Key { get; set; } = "";

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<EntityRow> Items { get; set; } = Array.Empty<EntityRow>();

    /// <summary>
    /// Optional fragment added to the end of each row's actions menu.
    /// </summary>
    [Parameter]
    public RenderFragment<EntityRow>? RowActions { get; set; }

    /// <summary>Entity schema. Khi không đặt, grid derives columns from VisibleColumns.</summary>
    [Parameter]
    public EntitySchema? Schema { get; set; }

    /// <summary>Schema dùng cho hộp thoại cột trên lưới. Mặc định = <see cref="Schema"/>.</summary>
    [Parameter]
    public EntitySchema? ColumnSetupSchema { get; set; }

    /// <summary>Khi true: dialog đang mở nên khóa click cột Primary (trừ khi <see cref="PrimaryAlwaysClickable"/>).</summary>
    [Parameter]
    public bool DialogOpen { get; set; }

    /// <summary>Cột đang sort từ ListView cha (đồng bộ icon hướng sort trên header).</summary>
    [Parameter]
    public string? SortColumn { get; set; }

    /// <summary>True nếu đang sort giảm dần.</summary>
    [Parameter]
    public bool? SortDescending { get; set; }

    /// <summary>Trạng thái sort local của grid (icon trên header).</summary>
    private string? _localSortColumn;
    /// <summary>
    /// Paired with _localSortColumn; it only matters while a sort column is set.
    /// </summary>
    private bool _localSortDescending;

    /// <summary>Khi nhấn header cột sortable (toggle hướng sort).</summary>
    [Parameter]
    public EventCallback<EntityColumn> OnSortHeaderClick { get; set; }

    /// <summary>
    /// Raised from the primary cell button and from the Edit menu item.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback<EntityRow> OnEdit { get; set; }

    [Parameter]
    public EventCallback<EntityRow> OnDelete { get; set; }

    /// <summary>Raised when a row is clicked.</summary>
    [Parameter]
    public EventCallback<EntityRow> OnRowClick { get; set; }

    /// <summary>Key (see <see cref="GetRowKey"/>) of the row shown as selected.</summary>
    [Parameter]
    public string? SelectedKey { get; set; }

    /// <summary>
    /// Fallback column source when there is no schema, when the schema returns no list columns or
    /// throws, and when the provider returns no columns.
    /// </summary>
    [Parameter]
    public IReadOnlyList<EntityColumn> VisibleColumns { get; set; } = Array.Empty<EntityColumn>();

    [Parameter]
    public bool ShowActions { get; set; } = true;

    [Parameter]
    public bool ShowPrimaryAvatar { get; set; } = true;

    [Parameter]
    public bool EnableColumnFilter { get; set; } = true;

    [Parameter]
    public bool EnableColumnQuickFilter { get; set; } = true;

    [Parameter]
    public bool PrimaryAlwaysClickable { get; set; }

    [Parameter]
    public string YesText { get; set; } = "Yes";

    [Parameter]
    public string NoText { get; set; } = "No";

    [Parameter]
    public string EditText { get; set; } = "Edit";

    [Parameter]
    public string DeleteText { get; set; } = "Delete";

    /// <summary>
    /// When blank, the localized "Shared_NoData" text is shown instead.
    /// </summary>
    [Parameter]
    public string NoRecordsText { get; set; } = "";

    [Parameter]
    public EventCallback<IReadOnlyDictionary<string, string>> OnColumnQuickFiltersChanged { get; set; }

    [Parameter]
    public EventCallback OnColumnsChanged { get; set; }
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>
    /// Any CSS length; blank means the loading panel uses the same calc height as the grid.
    /// </summary>
    [Parameter]
    public string LoadingPanelHeight { get; set; } = "";

    [Parameter]
    public string LoadingText { get; set; } = "";

    /// <summary>Metadata cột theo tên cột; header/format dùng dict này.</summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _resolvedColumnMeta =
        new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Danh sách cột hiển thị sau khi bind DB; tránh phụ thuộc 100% vào VisibleColumns.</summary>
    private IReadOnlyList<EntityColumn> _resolvedColumns = Array.Empty<EntityColumn>();

    /// <summary>
    /// Quick filter text per column name, ignoring case; SyncQuickFilterState drops entries for
    /// columns that are no longer shown.
    /// </summary>
    private readonly Dictionary<string, string> _columnQuickFilters =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts false, so the very first render is always the loading panel until the first column
    /// resolution finishes.
    /// </summary>
    private bool _columnsReady;

    /// <summary>
    /// Incremented after each column change so GridRenderKey changes and the grid is rebuilt.
    /// </summary>
    private int _columnsRevision;

    /// <summary>
    /// Set through the component reference capture on each render of the dialog.
    /// </summary>
    private ColumnVisibilityMenuDialog? _columnVisibilityDialog;

    /// <summary>
    /// The last schema key and grid key seen; a change in either makes the next reload show the
    /// loading panel.
    /// </summary>
    private string? _lastSchemaKey;

    private string? _lastKey;

    /// <summary>
    /// Inverse of _columnsReady, read at the start of BuildRenderTree.
    /// </summary>
    private bool IsColumnSetupLoading => !_columnsReady;

    private string EffectiveNoRecordsText
        => string.IsNullOrWhiteSpace(NoRecordsText) ? L["Shared_NoData"] : NoRecordsText;

    /// <summary>
    /// For example, LoadingPanelHeight "400px" gives "min-height:400px;".
    /// </summary>
    private string LoadingPanelStyle
        => string.IsNullOrWhiteSpace(LoadingPanelHeight)
            ? "min-height:calc(100vh - 230px);"
            : $"min-height:{LoadingPanelHeight};";

    /// <summary>
    /// Runs on every parameter set, so columns are re-resolved each time; only a change of schema
    /// key or Key hides the grid behind the loading panel meanwhile.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Parent cập nhật sort sẽ phản ánh ngay vào icon sort.
        // Nếu parent đã unset thì giữ trạng thái local (không reset về không sort).
        if (!string.IsNullOrWhiteSpace(SortColumn))
        {
            // The name is trimmed and copied only when it differs ignoring case, so "Name " and
            // "name" leave the local state as it is.
            var normalized = SortColumn.Trim();
            if (!string.Equals(_localSortColumn, normalized, StringComparison.OrdinalIgnoreCase))
                _localSortColumn = normalized;
            
            // A null SortDescending keeps the current local direction.
            if (SortDescending is not null)
                _localSortDescending = SortDescending.Value;
        }

        // ColumnSetupSchema's LangKey takes precedence, matching the key given to the dialog and
        // used in ReloadResolvedColumnsAsync.
        var schemaKey = ColumnSetupSchema?.LangKey ?? Schema?.LangKey;
        var reloadForceLoading = !string.Equals(_lastSchemaKey, schemaKey, StringComparison.Ordinal)
            || !string.Equals(_lastKey, Key, StringComparison.Ordinal);

        // The remembered keys are updated before reloading, so a later set with the same keys
        // reloads without the loading panel.
        if (reloadForceLoading)
        {
            _lastSchemaKey = schemaKey;
            _lastKey = Key;
        }

        await ReloadResolvedColumnsAsync(reloadForceLoading);
        // Runs after the columns resolve because it scans EffectiveVisibleColumns to find status
        // columns.
        await EnsureStatusMapsAsync();
    }

    /// <summary>
    /// Resolves the visible column list and its metadata. Columns come first from the schema, then
    /// from VisibleColumns, and are finally refined by the grid column provider.
    /// </summary>
    private async Task ReloadResolvedColumnsAsync(bool forceLoading = false)
    {
        // Hiding the grid only when asked avoids a flash of the loading panel on routine parameter
        // updates.
        if (forceLoading)
            _columnsReady = false;
        try
        {
            var columnSchemaKey = ColumnSetupSchema?.LangKey ?? Schema?.LangKey;
            var baseColumns = ResolveSchemaColumns();
            // An empty schema list falls back to the parent's VisibleColumns.
            if (baseColumns.Count == 0)
                baseColumns = VisibleColumns;

            var sqlMeta = await GridProvider.LoadEntityColumnsAsync(
                Schema!,
                columnSchemaKey,
                baseColumns);

            _resolvedColumnMeta = sqlMeta.Metadata;
            // Provider columns win when it returns any; otherwise the base list is kept, while the
            // metadata is always replaced.
            _resolvedColumns = sqlMeta.Columns.Count > 0 ? sqlMeta.Columns : baseColumns;
            // Quick filters for columns that dropped out are removed right after the new column
            // list is set.
            SyncQuickFilterState();
        }
        finally
        {
            // In finally, so an exception from the provider still clears the loading panel,
            // although it then propagates to the caller.
            _columnsReady = true;
        }
    }

    private IReadOnlyList<EntityColumn> EffectiveVisibleColumns => _resolvedColumns;

    /// <summary>
    /// Returns VisibleColumns when there is no schema, or when reading the schema's list columns
    /// throws.
    /// </summary>
    private IReadOnlyList<EntityColumn> ResolveSchemaColumns()
    {
        if (Schema is null) return VisibleColumns;
        try
        {
            return Schema.GetListColumns();
        }
        catch
        {
            // Lỗi đọc cột từ schema: giữ VisibleColumns từ ListView thay vì đánh sập grid.
            return VisibleColumns;
        }
    }

    /// <summary>
    /// Uses the metadata caption when it is present and not blank, otherwise the raw column name.
    /// </summary>
    private string GetHeaderText(EntityColumn c)
        => _resolvedColumnMeta.TryGetValue(c.Name, out var m) && !string.IsNullOrWhiteSpace(m.HeaderCaption) ? m.HeaderCaption : c.Name;

    private string? ColumnMinWidthStyle(EntityColumn c)
    {
        // ColSize must be a positive number; null, zero or negative values add no style. For
        // example, 120 gives "min-width:120px".
        if (!_resolvedColumnMeta.TryGetValue(c.Name, out var m) || m.ColSize is not > 0) return null;
        return $"min-width:{m.ColSize}px";
    }

    /// <summary>
    /// Only the local sort column shows a direction; every other column shows the neutral icon.
    /// </summary>
    private string SortIconName(EntityColumn c)
    {
        if (!string.Equals(EffectiveSortColumn, c.Name, StringComparison.OrdinalIgnoreCase))
            return SortNeutralIcon;
        return EffectiveSortDescending ? SortDescIcon : SortAscIcon;
    }

    private Color SortIconColor(EntityColumn c)
        => string.Equals(EffectiveSortColumn, c.Name, StringComparison.OrdinalIgnoreCase) ? Color.Primary : Color.Default;

    /// <summary>
    /// Handles a sort header click: updates the local sort state first, then tells the parent.
    /// </summary>
    private Task HandleSortHeaderClickAsync(EntityColumn c)
    {
        // Clicks on non-sortable columns change nothing and do not reach the parent.
        if (!c.Sortable) return Task.CompletedTask;

        // Tự toggle local để icon sort cập nhật ngay.
        if (string.Equals(_localSortColumn, c.Name, StringComparison.OrdinalIgnoreCase))
            _localSortDescending = !_localSortDescending;
        else
        {
            _localSortColumn = c.Name;
            _localSortDescending = false;
        }

        // Example: clicking A sorts A ascending, a second click on A sorts it descending, and
        // clicking B then sorts B ascending. The parent sees each click but may send a different
        // SortColumn back.
        if (!OnSortHeaderClick.HasDelegate) return Task.CompletedTask;
        return OnSortHeaderClick.InvokeAsync(c);
    }

    /// <summary>
    /// Both getters read only the local state; parent values reach them through
    /// OnParametersSetAsync.
    /// </summary>
    private string? EffectiveSortColumn => _localSortColumn;
    private bool EffectiveSortDescending => _localSortDescending;

    /// <summary>
    /// For example, a sortable primary column gets "entity-col-primary entity-th-compact
    /// entity-th-sortable".
    /// </summary>
    private static string HeaderThClass(EntityColumn c, bool primaryCol)
        => (primaryCol ? "entity-col-primary " : "")
           + "entity-th-compact"
           + (c.Sortable ? " entity-th-sortable" : "");

    /// <summary>
    /// Null when the column has no metadata, which leaves formatting to EntityRow.FormatDisplay's
    /// defaults.
    /// </summary>
    private string? ResolveFormat(EntityColumn c)
        => _resolvedColumnMeta.TryGetValue(c.Name, out var m) ? m.Format : null;

    private bool IsFilterable => EnableColumnFilter || EnableColumnQuickFilter;

    /// <summary>
    /// Gives the text the grid sorts on: the Yes or No label for bool columns, and the displayed
    /// text for all others.
    /// </summary>
    private string GetFilterValue(EntityRow row, EntityColumn column)
    {
        if (EntityFormColumns.IsBoolColumn(column))
            return row.GetBool(column.Name) ? YesText : NoText;

        return FormatGridDisplay(row, column);
    }

    /// <summary>
    /// Succeeds only when the column is a status column, the cell holds a non-blank code and that
    /// code is in the column's cached status map.
    /// </summary>
    private bool TryGetStatusDisplay(EntityRow row, EntityColumn column, out string text, out string? style)
    {
        text = "";
        style = null;
        // The list type is not used here; the map was already loaded by EnsureStatusMapsAsync.
        if (!TryGetStatusConfig(column, out var listType, out _, out _)) return false;

        // The code is trimmed before lookup, and the lookup ignores case, so " ok " matches an
        // entry coded "OK".
        var raw = row.GetValue(column.Name)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return false;

        if (!TryGetStatusItem(column.Name, raw, out var item)) return false;
        if (item is null) return false;

        // A status without a label shows the cell's formatted value instead.
        text = string.IsNullOrWhiteSpace(item.Label) ? FormatGridDisplay(row, column) : item.Label;
        // Only colours NormalizeCssColor accepts produce a style, always paired with white text.
        var color = NormalizeCssColor(item.MaMau);
        if (!string.IsNullOrWhiteSpace(color))
            style = $"background:{color};color:#fff;";
        return true;
    }

    /// <summary>Giá trị rỗng → chuỗi rỗng; còn lại format theo cột qua <see cref="EntityRow.FormatDisplay"/>.</summary>
    private string FormatGridDisplay(EntityRow row, EntityColumn column)
    {
        if (string.IsNullOrWhiteSpace(row.GetValue(column.Name).Trim())) return "";
        return row.FormatDisplay(column, ResolveFormat(column), CultureInfo.CurrentCulture);
    }

    private string GetQuickFilterValue(string columnName)
        => _columnQuickFilters.TryGetValue(columnName, out var value) ? value : string.Empty;

    private async Task SetQuickFilterValue(string columnName, string? value)
    {
        if (string.IsNullOrWhiteSpace(columnName)) return;

        if (string.IsNullOrWhiteSpace(value))
            _columnQuickFilters.Remove(columnName);
        else
            _columnQuickFilters[columnName] = value.Trim();

        await NotifyQuickFiltersChangedAsync();
    }

    /// <summary>
    /// Example: with filters on "Name" and "Code" and only "name" still visible, the "Code" entry
    /// is removed, because the visible-name set ignores case.
    /// </summary>
    private void SyncQuickFilterState()
    {
        var visible = new HashSet<string>(
            EffectiveVisibleColumns.Where(c => !string.IsNullOrWhiteSpace(c.Name)).Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);

        // The keys are copied to an array first so entries can be removed while iterating.
        foreach (var k in _columnQuickFilters.Keys.Where(k => !visible.Contains(k)).ToArray())
            _columnQuickFilters.Remove(k);
    }

    private Task NotifyQuickFiltersChangedAsync()
    {
        if (!OnColumnQuickFiltersChanged.HasDelegate) return Task.CompletedTask;
        var snapshot = new Dictionary<string, string>(_columnQuickFilters, StringComparer.OrdinalIgnoreCase);
        return OnColumnQuickFiltersChanged.InvokeAsync(snapshot);
    }

    private MudBlazor.DataGridFilterMode GridFilterMode => MudBlazor.DataGridFilterMode.Simple;

    /// <summary>
    /// For example, Key "orders" at revision 2 gives "orders:2"; each column change yields a new
    /// key and a rebuilt grid.
    /// </summary>
    private string GridRenderKey => $"{Key}:{_columnsRevision}";

    /// <summary>
    /// Depends on Key alone so the dialog survives grid rebuilds.
    /// </summary>
    private string ColumnVisibilityMenuKey => $"colvis:{Key}";

    private Task OpenColumnVisibilityMenuAsync()
        => _columnVisibilityDialog?.OpenDialogAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Called by the dialog after the user changes columns.
    /// </summary>
    private async Task HandleColumnsChangedAsync()
    {
        // Reloads without forcing the loading panel, so the current grid stays visible until it is
        // replaced.
        await ReloadResolvedColumnsAsync();
        // Bumped after the reload so the rebuilt grid already uses the new columns.
        _columnsRevision++;

        if (OnColumnsChanged.HasDelegate)
            await OnColumnsChanged.InvokeAsync();

        StateHasChanged();
    }

    /// <summary>
    /// Builds up to two uppercase initials for the avatar.
    /// </summary>
    private static string GetInitials(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "?";
        var input = text.Trim();
        // Splits on spaces only; other whitespace stays inside a part.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With two or more words, the first letters of the first and last word are used: "alpha
        // beta gamma" gives "AG".
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        // A single word gives its first two letters ("admin" gives "AD"); a one-character value is
        // returned uppercased ("x" gives "X"). A blank value has already returned "?".
        return input.Length < 2 ? input.ToUpperInvariant() : input[..2].ToUpperInvariant();
    }

    /// <summary>
    /// One cached status entry: its code, the label shown on the chip and the raw colour value.
    /// </summary>
    private sealed class StatusListItem
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public string MaMau { get; set; } = "";
    }

    /// <summary>
    /// Status maps keyed by column name, each mapping status code to its entry, all ignoring case.
    /// Nothing in this class removes entries, so each column's list is loaded at most once per
    /// component instance.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, StatusListItem>> _statusMapByColumn =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the status lists for status columns that have none cached yet.
    /// </summary>
    private async Task EnsureStatusMapsAsync()
    {
        var cols = EffectiveVisibleColumns
            .Where(c => TryGetStatusConfig(c, out _, out _, out _))
            .ToList();
        // Returns early when no visible column is a status column.
        if (cols.Count == 0) return;

        foreach (var col in cols)
        {
            // Columns already cached are skipped, including ones whose load failed earlier.
            if (_statusMapByColumn.ContainsKey(col.Name)) continue;
            if (!TryGetStatusConfig(col, out var listType, out var labelColumn, out var colorColumn)) continue;

            try
            {
                var rows = await EntityStatusRepository.LoadStatusListAsync(AppDb, listType);
                // Blank codes are dropped, and when a code occurs more than once, ignoring case,
                // the first row wins.
                _statusMapByColumn[col.Name] = rows
                    .Where(x => !string.IsNullOrWhiteSpace(x.Code))
                    .GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g =>
                        {
                            var first = g.First();
                            return new StatusListItem
                            {
                                Code = first.Code,
                                Label = ResolveStatusLabel(first, labelColumn),
                                MaMau = ResolveStatusColor(first, colorColumn),
                            };
                        },
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // A failed load caches an empty map, so the column's values render as plain text
                // and the load is not retried.
                _statusMapByColumn[col.Name] = new Dictionary<string, StatusListItem>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Returns false when the column has no map or the code is not in it; item is then null.
    /// </summary>
    private bool TryGetStatusItem(string columnName, string code, out StatusListItem? item)
    {
        item = null;
        return _statusMapByColumn.TryGetValue(columnName, out var map) && map.TryGetValue(code, out item);
    }

    /// <summary>
    /// Decides whether a column renders as a status chip and from which list, label column and
    /// colour column. It returns true only when a list type can be found.
    /// </summary>
    private static bool TryGetStatusConfig(EntityColumn column, out string listType, out string labelColumn, out string colorColumn)
    {
        // Ưu tiên Formatter, rồi GridBadge, StatusRender; vẫn đọc các thuộc tính Status* trên cột.
        var renderer = column.Formatter ?? column.GridBadge ?? column.StatusRender;
        // A renderer with a Type that is neither "status" nor "statusList" (case ignored) rules
        // the column out, even if Status* properties are set.
        var legacyRendererType = renderer?.Type?.Trim();
        var hasLegacyType = !string.IsNullOrWhiteSpace(legacyRendererType);
        var legacyTypeAllowed = hasLegacyType
            && (legacyRendererType!.Equals("status", StringComparison.OrdinalIgnoreCase)
                || legacyRendererType!.Equals("statusList", StringComparison.OrdinalIgnoreCase));
        if (hasLegacyType && !legacyTypeAllowed)
        {
            listType = "";
            labelColumn = "ListName";
            colorColumn = "MaMau";
            return false;
        }

        // The first non-null value wins, even an empty one: a renderer ListType of "" stops the
        // fallback, so the list type stays empty and the method returns false. The fixed default
        // applies only when the renderer type is status or statusList.
        listType = renderer?.ListType?.Trim()
            ?? column.StatusListType?.Trim()
            ?? (legacyTypeAllowed ? "cboTrangThaiCT" : "");
        // The label column comes from the renderer, then the column's StatusLabelColumn, then
        // "ListName"; blank values fall through.
        labelColumn = string.IsNullOrWhiteSpace(renderer?.LabelColumn)
            ? (string.IsNullOrWhiteSpace(column.StatusLabelColumn)
                ? "ListName"
                : column.StatusLabelColumn!.Trim())
            : renderer!.LabelColumn.Trim();
        // The colour column follows the same order, defaulting to "MaMau".
        colorColumn = string.IsNullOrWhiteSpace(renderer?.ColorColumn)
            ? (string.IsNullOrWhiteSpace(column.StatusColorColumn)
                ? "MaMau"
                : column.StatusColorColumn!.Trim())
            : renderer!.ColorColumn.Trim();

        // Example: a column with no renderer and no StatusListType gets an empty list type here
        // and is treated as a normal column.
        return !string.IsNullOrWhiteSpace(listType);
    }

    private static string ResolveStatusLabel(EntityStatusRepository.SysListStatusRow row, string labelColumn)
    {
        if (labelColumn.Equals("ListName", StringComparison.OrdinalIgnoreCase))
            return row.ListName;

        return row.ListName;
    }

    private static string ResolveStatusColor(EntityStatusRepository.SysListStatusRow row, string colorColumn)
    {
        if (colorColumn.Equals("MaMau", StringComparison.OrdinalIgnoreCase))
            return row.MaMau;

        return row.MaMau;
    }

    /// <summary>
    /// Turns a stored status colour into a usable CSS value, or returns null when the value is
    /// blank or not accepted.
    /// </summary>
    private static string? NormalizeCssColor(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // Values starting with "#" are passed through trimmed, without any check on what follows.
        if (raw.StartsWith("#", StringComparison.Ordinal)) return raw;
        // Names made only of letters, such as "red", are kept.
        if (raw.All(char.IsLetter)) return raw;
        // Anything else, such as "rgb(0,0,0)", yields null, so the chip gets no inline style.
        return null;
    }
}
