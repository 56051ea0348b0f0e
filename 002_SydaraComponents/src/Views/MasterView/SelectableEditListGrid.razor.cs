/*
 * Shows and edits the detail rows that belong to the master group in SelectedGroup, loading them
 * in the background whenever the schema, group or reload nonce changes. A session counter lets
 * only the newest load write its result, so a slow answer for an earlier group is thrown away.
 * Before any other step, OnParametersSetAsync resolves the grid columns and their display
 * metadata, because the primary-key list captured there decides whether editing, creation and row
 * actions are allowed at all. Inline edits go through InlineEditRepository: one cell is updated
 * when the row already has a key, and the whole row is inserted when it has none. Afterwards the
 * grid either replaces or removes the one changed row, or asks the parent or itself to reload the
 * whole group. Create, edit and delete are handed to parent callbacks when these are bound;
 * otherwise the grid performs them itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;

public partial class SelectableEditListGrid : ComponentBase
{
    /// <summary>
    /// Public CSS height expression: the full viewport height minus 280 pixels.
    /// </summary>
    public const string DefaultHeight = "calc(100vh - 280px)";

    [Inject] private AppDatabase AppDb { get; set; } = null!;

    [Inject] private IEntityRepository Repository { get; set; } = null!;

    [Inject] private IGridColumnProvider GridProvider { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// In this code-behind, the rows shown come from the grouped load; Items is read here only by
    /// ColumnSetupRows, as a fallback when no grouped rows exist.
    /// </summary>
    [Parameter] public IEnumerable<EntityRow>? Items { get; set; }

    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// When set, this callback replaces the default direct cell save in
    /// OnCellValueChangedCoreAsync.
    /// </summary>
    [Parameter] public Func<EntityRow, EntityColumn, object?, Task>? OnCellValueChangedAsync { get; set; }

    [Parameter] public bool ShowRowActionButtons { get; set; }

    [Parameter] public bool RowActionsDisabled { get; set; }

    /// <summary>
    /// When bound, this receives both the edit clicks and the new draft rows built by
    /// StartCreateAsync, so the grid does not insert the draft itself.
    /// </summary>
    [Parameter] public EventCallback<EntityRow> OnEditRow { get; set; }

    /// <summary>
    /// When bound, a delete click goes straight to the parent and the grid's own confirmation
    /// dialog is not opened.
    /// </summary>
    [Parameter] public EventCallback<EntityRow> OnDeleteRow { get; set; }

    [Parameter] public EntitySchema? EntitySchema { get; set; }

    /// <summary>Giá trị nhóm (khóa master) đang chọn.</summary>
    [Parameter] public string? SelectedGroup { get; set; }

    /// <summary>Tăng từ cha khi tải lại chi tiết theo nhóm (ví dụ sau lưu form dialog).</summary>
    [Parameter] public int GroupedRowsReloadNonce { get; set; }

    /// <summary>
    /// Tăng số từ cha để bắt đầu tạo dòng mới (gọi <see cref="StartCreateAsync"/>).
    /// </summary>
    [Parameter] public int StartCreateNonce { get; set; }

    /// <summary>Danh sách cột dùng để dựng lưới (truyền cho <c>EntityColumnResolver</c>).</summary>
    [Parameter] public IReadOnlyList<string>? InlineEditColumnNames { get; set; }

    /// <summary>Tham số truy vấn thêm khi tải danh sách theo nhóm.</summary>
    [Parameter] public IReadOnlyDictionary<string, object?>? GroupedSqlParameters { get; set; }

    /// <summary>Ghi đè việc tải danh sách theo nhóm thay vì truy vấn mặc định.</summary>
    [Parameter] public Func<string, IReadOnlyDictionary<string, object?>?, Task<List<EntityRow>>>? GroupedRowsLoader { get; set; }

    /// <summary>
    /// Ghi đè khóa thực thể dùng khi INSERT/UPDATE từ lưới.
    /// Cũng dùng làm khóa metadata lưới khi schema không có <c>LangKey</c>.
    /// </summary>
    [Parameter] public string? GroupedPersistenceEntityKey { get; set; }

    /// <summary>
    /// When bound, every full refresh that follows an insert, a failed cell save or an unfinished
    /// local delete is sent to the parent instead of ReloadGroupedRowsAsync.
    /// </summary>
    [Parameter] public EventCallback OnGroupedListRefreshRequested { get; set; }

    /// <summary>
    /// Editing needs at least one Primary column captured by CaptureSchemaAfterLoad; until the
    /// columns are resolved the list is empty, so this is false.
    /// </summary>
    private bool GridCanEdit => _pkColumns.Count > 0;
    /// <summary>
    /// A non-blank override wins; otherwise the detail schema's entity key is used, and an empty
    /// string when there is no schema.
    /// </summary>
    private string PersistenceEntityKey => string.IsNullOrWhiteSpace(GroupedPersistenceEntityKey)
        ? DetailSchema?.EntityKey ?? ""
        : GroupedPersistenceEntityKey!;
    /// <summary>
    /// A non-blank LangKey is preferred; an empty result makes ResolveGridColumnsIfNeededAsync skip
    /// the provider lookup.
    /// </summary>
    private string GridMetadataKey => string.IsNullOrWhiteSpace(DetailSchema?.LangKey)
        ? PersistenceEntityKey
        : DetailSchema!.LangKey;
    /// <summary>
    /// Prefers the detail schema's own EntityKey and falls back to the persistence key.
    /// </summary>
    private string GridEntityKey => string.IsNullOrWhiteSpace(DetailSchema?.EntityKey)
        ? PersistenceEntityKey
        : DetailSchema!.EntityKey;

    /// <summary>Schema chi tiết render trong lưới (Detail nếu có, ngược lại chính EntitySchema).</summary>
    protected EntitySchema? DetailSchema => EntitySchema?.Detail ?? EntitySchema;

    /// <summary>Rows dùng dựng column-chooser: ưu tiên dòng đã tải theo nhóm, fallback Items caller truyền vào.</summary>
    private IReadOnlyList<EntityRow> ColumnSetupRows =>
        _groupedRows ?? Items?.ToList() ?? new List<EntityRow>();

    /// <summary>Có thể tải danh sách nhóm: cần nhóm đang chọn và loader hoặc <c>List.Sql</c>.</summary>
    private bool CanLoadGroupedRows
    {
        // False without a selected group, so the grid never queries for a blank master key.
        get
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return false;
            return GroupedRowsLoader != null || !string.IsNullOrWhiteSpace(DetailSchema?.List?.Sql);
        }
    }

    /// <summary>
    /// Reads the master EntitySchema and assumes it is not null. The explicit foreign-key column is
    /// preferred; otherwise the trimmed parameter name is used, e.g. " MasterId " becomes
    /// "MasterId". No leading '@' is stripped here, unlike in LoadGroupedRowsForSessionAsync.
    /// </summary>
    private string GroupedFilterColumn => string.IsNullOrWhiteSpace(EntitySchema!.DetailForeignKeyColumn)
        ? EntitySchema!.DetailMasterPkParamName.Trim()
        : EntitySchema!.DetailForeignKeyColumn.Trim();

    /// <summary>
    /// Null when there is no detail schema. EffectiveEntityColumnsForGrid forwards it with a
    /// null-forgiving operator, and FilteredDisplayItems checks it for null.
    /// </summary>
    private IReadOnlyList<EntityColumn>? _resolvedEntityColumns;
    /// <summary>
    /// Cache key made of the metadata key and the selected column names. Clearing it makes the next
    /// resolve call the provider again.
    /// </summary>
    private string? _lastColumnMetadataKey;
    /// <summary>
    /// Reset on every parameter pass. It is set only when the column resolver throws and the schema
    /// also has no visible columns to fall back on.
    /// </summary>
    private string? _groupedColumnsError;
    private ColumnVisibilityMenuDialog? _columnVisibilityDialog;

    /// <summary>Cột đã resolve dùng cho <see cref="FormatDisplay"/> và lọc.</summary>
    private IReadOnlyList<EntityColumn> EffectiveEntityColumnsForGrid => _resolvedEntityColumns!;

    /// <summary>Chế độ sắp xếp của lưới.</summary>
    [Parameter]
    public MudBlazor.SortMode SortMode { get; set; } = MudBlazor.SortMode.Multiple;

    /// <summary>Debounce (ms) cho ô nhập văn bản khi sửa inline.</summary>
    [Parameter]
    public int TextFieldDebounceInterval { get; set; } = 400;

    /// <summary>Chỉ <c>GetByPrimaryKey</c> + cập nhật <b>một</b> dòng thay vì tải lại cả nhóm.</summary>
    [Parameter]
    public bool PreferSingleRowCrudSync { get; set; } = true;

    /// <summary>Ảo hóa <b>hàng dọc</b> (cuộn dài).</summary>
    [Parameter]
    public bool EnableVirtualization { get; set; } = true;

    /// <summary>
    /// Sau khi lưu ô inline: tải lại đúng dòng theo PK thay vì tải lại cả nhóm.
    /// </summary>
    [Parameter]
    public bool ReloadEditedRowAfterCellSave { get; set; } = true;

    /// <summary>
    /// Snapshot for one Undo action. The key is taken before the save, and SavedValue lets the undo
    /// notice a later change made by someone else.
    /// </summary>
    private sealed record SavedCellUndo(string PrimaryKeyValue, string ColumnName, object? PreviousValue, object? SavedValue, string ItemLabel);

    /// <summary>
    /// The grid shows only rows from the grouped load; before any load it shows an empty list.
    /// </summary>
    protected IEnumerable<EntityRow> DisplayItems => _groupedRows ?? new List<EntityRow>();

    /// <summary>Dữ liệu sau lọc theo ô tìm kiếm.</summary>
    protected IEnumerable<EntityRow> FilteredDisplayItems
    {
        get
        {
            // The filter is lazy, so it runs again on each enumeration with the current search
            // text.
            var src = DisplayItems;
            if (string.IsNullOrWhiteSpace(_gridSearchText)) return src;
            var keyword = _gridSearchText.Trim();
            var columns = EffectiveEntityColumnsForGrid;
            // Without resolved columns, every value in the row dictionary is searched, formatted
            // with the current culture.
            if (columns == null || columns.Count == 0)
                return src.Where(r => r.Any(kv => kv.Value != null &&
                    (Convert.ToString(kv.Value, CultureInfo.CurrentCulture)?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)));
            // Only the resolved grid columns are searched, with missing values read as "". The
            // match is case-insensitive, so "ab" matches "ABC".
            return src.Where(r => columns.Any(c => !string.IsNullOrWhiteSpace(c.Name) &&
                (Convert.ToString(r.GetValue(c.Name, ""), CultureInfo.CurrentCulture)?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)));
        }
    }

    /// <summary>
    /// Keyed by column name, ignoring case. Its Format and HeaderCaption entries override the
    /// schema's values in FormatDisplay, GetNumericEditFormat and GetHeaderLabel.
    /// </summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Row buttons are also disabled when the schema has no primary-key column, because save and
    /// delete need a key.
    /// </summary>
    private bool RowActionsDisabledEffective => RowActionsDisabled || !GridCanEdit;

    private bool ReadOnlyEffective => ReadOnly;

    /// <summary>
    /// A null value becomes "", which turns the filter off; StateHasChanged re-renders with the new
    /// filter.
    /// </summary>
    private void OnGridSearchTextChanged(string? value)
    {
        _gridSearchText = value ?? "";
        StateHasChanged();
    }

    /// <summary>
    /// Copy of the resolved grid columns; IsGridColumnEditable reads each column's Editable flag
    /// from it.
    /// </summary>
    private List<EntityColumn> _gridEntityColumns = new();

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        // The columns are resolved before the create nonce is applied, so GridCanEdit reflects the
        // current schema's primary keys.
        var detailSchema = DetailSchema;
        _groupedColumnsError = null;
        if (detailSchema == null)
        {
            _resolvedEntityColumns = null;
            _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
            _lastColumnMetadataKey = null;
        }
        else
        {
            await ResolveGridColumnsIfNeededAsync(detailSchema);
        }

        // Handled on every parameter pass, but it only starts a create when the parent has changed
        // StartCreateNonce.
        await ApplyStartCreateNonceFromParentAsync();

        if (string.IsNullOrWhiteSpace(SelectedGroup))
        {
            // Raising the session makes any load still running discard its result when it
            // finishes.
            _groupedLoadSession++;
            _groupedRows = new List<EntityRow>();
            _lastGroupedLoadKey = null;
            _groupedLoading = false;
            return;
        }

        // Any change in entity key, group or nonce gives a new key, joined with NUL characters.
        // For example, a parent that raises GroupedRowsReloadNonce from 3 to 4 reloads the same
        // group again.
        var key = $"{DetailSchema!.EntityKey}\0{SelectedGroup}\0{GroupedRowsReloadNonce}";
        if (!string.Equals(_lastGroupedLoadKey, key, StringComparison.Ordinal))
        {
            _lastGroupedLoadKey = key;
            // The key is recorded even when loading is impossible, so the same parameters do not
            // retry on the next pass.
            if (!CanLoadGroupedRows)
            {
                _groupedRows = new List<EntityRow>();
                _groupedLoading = false;
            }
            else
            {
                _groupedLoadSession++;
                var loadSession = _groupedLoadSession;
                // The rows are cleared at once so the previous group's rows are not shown while
                // the new ones load.
                _groupedRows = new List<EntityRow>();
                _groupedLoading = true;
                // Not awaited, so parameter setting does not block. The result is applied later
                // through InvokeAsync and checked against the captured session.
                _ = LoadGroupedRowsForSessionAsync(loadSession);
            }
        }
    }

    /// <summary>
    /// Unlike a parameter change, this keeps the current rows visible while loading and leaves
    /// _lastGroupedLoadKey unchanged. It returns the load task, so callers that await it wait for
    /// completion.
    /// </summary>
    public Task ReloadGroupedRowsAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedGroup))
        {
            _groupedRows = new List<EntityRow>();
            _groupedLoading = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        if (!CanLoadGroupedRows)
        {
            _groupedRows = new List<EntityRow>();
            _groupedLoading = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        _groupedLoadSession++;
        var session = _groupedLoadSession;
        _groupedLoading = true;
        StateHasChanged();
        return LoadGroupedRowsForSessionAsync(session);
    }

    /// <summary>
    /// Reads SelectedGroup when it runs, not when it is scheduled, and never throws: failures are
    /// turned into an error snackbar.
    /// </summary>
    private async Task LoadGroupedRowsForSessionAsync(int session)
    {
        List<EntityRow> rows = new();
        string? error = null;
        try
        {
            var groupKey = SelectedGroup!;
            if (GroupedRowsLoader is not null)
            {
                // A custom loader receives the group key and the extra parameters and replaces the
                // default query completely.
                rows = await GroupedRowsLoader(groupKey, GroupedSqlParameters);
            }
            else
            {
                var detailSchema = DetailSchema!;
                // The master schema names the SQL parameter; "GroupParam" is used when that name
                // is blank.
                var paramName = EntitySchema!.DetailMasterPkParamName?.Trim();
                if (string.IsNullOrWhiteSpace(paramName))
                    paramName = "GroupParam";
                // For example, " @MasterId" becomes "MasterId" before the value is converted and
                // bound.
                paramName = paramName.Trim().TrimStart('@');
                var paramValue = InlineEditRepository.CoerceMasterPkForDetailParam(detailSchema, paramName, groupKey);
                rows = await Repository.LoadDetailRowsBySqlParamAsync(detailSchema, paramName, paramValue, 200, GroupedSqlParameters);
            }
        }
        catch (Exception ex)
        {
            // The exception is kept rather than rethrown, because a load started by
            // OnParametersSetAsync is not awaited and would otherwise go unobserved.
            error = ex.Message;
        }

        // Runs the update on the renderer's context, because the continuation after the awaited
        // load may not be on it.
        await InvokeAsync(() =>
        {
            // Stale results are dropped. If group A's load is session 5 and the user then picks B
            // (session 6), A's rows arrive with 5 != 6 and are ignored.
            if (session != _groupedLoadSession) return;
            _groupedRows = error is null ? rows : new List<EntityRow>();
            _groupedLoading = false;
            if (error is not null)
            {
                Snackbar.Add(L["Shared_Msg_Error", error], Severity.Error);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Formats the cell for display, with a non-blank metadata format taking precedence over the
    /// schema column format.
    /// </summary>
    private string FormatDisplay(EntityRow item, EntityColumn c)
    {
        _resolvedColumnMeta.TryGetValue(c.Name, out var metaRow);
        var format = !string.IsNullOrWhiteSpace(metaRow?.Format) ? metaRow!.Format : c.Format;
        return item.FormatDisplay(c, format, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Metadata format first, then the column format, then "N0", which shows 1234.5 as "1,235" in
    /// an en-US culture.
    /// </summary>
    private string GetNumericEditFormat(EntityColumn c)
    {
        _resolvedColumnMeta.TryGetValue(c.Name, out var metaRow);
        if (string.IsNullOrWhiteSpace(metaRow?.Format))
            return string.IsNullOrWhiteSpace(c.Format) ? "N0" : c.Format!;
        return metaRow.Format;
    }

    /// <summary>
    /// Falls back to the raw column name when no metadata caption is found.
    /// </summary>
    private string GetHeaderLabel(string columnName)
    {
        return _resolvedColumnMeta.TryGetValue(columnName, out var metaRow) && !string.IsNullOrWhiteSpace(metaRow.HeaderCaption)
            ? metaRow.HeaderCaption
            : columnName;
    }

    /// <summary>
    /// Before the dialog reference is set, this completes without doing anything.
    /// </summary>
    private Task OpenColumnVisibilityMenuAsync() =>
        _columnVisibilityDialog?.OpenDialogAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Clearing the cache key forces the provider to load again even when the column names are
    /// unchanged.
    /// </summary>
    private async Task ReloadGridColumnsAsync()
    {
        _lastColumnMetadataKey = null;
        if (DetailSchema is not null) await ResolveGridColumnsIfNeededAsync(DetailSchema);
        StateHasChanged();
    }

    private static bool ColumnIsBool(EntityColumn c)
    {
        // Compares the trimmed type name without regard to case, so " Boolean" counts as bool.
        var t = c.DataType.Trim().ToLowerInvariant();
        return t is "bool" or "boolean";
    }

    private static bool ColumnIsDate(EntityColumn c)
    {
        var t = c.DataType.Trim().ToLowerInvariant();
        // Any type name containing "date" matches, e.g. "smalldatetime".
        return t is "date" or "datetime" or "datetimeoffset" || t.Contains("date", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ColumnIsColor(EntityColumn c) =>
        !string.IsNullOrWhiteSpace(c.Editor) && c.Editor.Equals("color", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dùng callback ngoài nếu có, ngược lại lưu trực tiếp ô đã sửa.</summary>
    private Task OnCellValueChangedCoreAsync(EntityRow row, EntityColumn col, object? value) =>
        OnCellValueChangedAsync != null
            ? OnCellValueChangedAsync(row, col, value)
            : OnGridFieldChangedAsync(row, col, value);

    /// <summary>
    /// Without a parent handler, clicking edit does nothing.
    /// </summary>
    private async Task HandleEditRowClickAsync(EntityRow item)
    {
        if (OnEditRow.HasDelegate) await OnEditRow.InvokeAsync(item);
    }

    /// <summary>
    /// Without a parent handler, this opens the grid's confirmation dialog; DeleteAsync then
    /// performs the actual delete.
    /// </summary>
    private Task HandleDeleteRowClickAsync(EntityRow item)
    {
        if (OnDeleteRow.HasDelegate) return OnDeleteRow.InvokeAsync(item);
        ConfirmDelete(item);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores the full schema columns, not only the grid subset, for conversion and persistence.
    /// The editable list leaves out only the primary column whose name equals schema.PrimaryKey, so
    /// the other key columns of a composite key stay in it.
    /// </summary>
    private void CaptureSchemaAfterLoad(IReadOnlyList<EntityColumn> gridColsList)
    {
        var schema = DetailSchema;
        if (schema == null) return;
        _columns = schema.Columns.ToList();
        _pkColumns = _columns.Where(c => c.Primary).ToList();
        var pkName = schema.PrimaryKey.Trim();
        _editableColumns = _columns
            .Where(c => !c.Primary || !string.Equals(c.Name, pkName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _gridEntityColumns = gridColsList.ToList();
    }

    /// <summary>
    /// A column must be non-primary, present among the resolved grid columns (name compared without
    /// case) and marked Editable there; a schema column that is not in the grid is never editable.
    /// </summary>
    private bool IsGridColumnEditable(EntityColumn c)
    {
        if (!GridCanEdit || c.Primary) return false;
        if (DetailSchema == null) return false;
        foreach (var gridCol in _gridEntityColumns)
            if (gridCol.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))
                return gridCol.Editable;
        return false;
    }

    /// <summary>
    /// The first call only records the nonce, so the value present at first render does not create
    /// a row. For example, 0 is recorded; the parent then sets 1 and one create starts; a later
    /// render still at 1 does nothing.
    /// </summary>
    private async Task ApplyStartCreateNonceFromParentAsync()
    {
        if (!_startCreateNoncePrimed)
        {
            _startCreateNoncePrimed = true;
            _lastStartCreateNonce = StartCreateNonce;
            return;
        }

        if (StartCreateNonce == _lastStartCreateNonce) return;
        // The change is used up even when the guards below stop the create, so a later pass with
        // the same value will not retry.
        _lastStartCreateNonce = StartCreateNonce;

        if (!GridCanEdit || string.IsNullOrWhiteSpace(SelectedGroup) || EntitySchema == null) return;
        await StartCreateAsync();
    }

    /// <summary>Dòng nháp mới gắn khóa nhóm; gọi OnEditRow hoặc thêm trực tiếp vào lưới.</summary>
    public async Task StartCreateAsync()
    {
        if (DetailSchema == null) return;
        var newRow = new EntityRow();
        // Every form column starts as an empty string, so the key columns are blank and the save
        // path treats the row as an insert.
        foreach (var c in EntityFormColumns.EnumerateFormColumns(DetailSchema, true))
            newRow[c.Name] = "";
        // Ties the draft to the selected master through the same column used when persisting.
        var fk = GroupedFilterColumn;
        if (!string.IsNullOrWhiteSpace(fk))
            newRow[fk] = SelectedGroup!;
        if (OnEditRow.HasDelegate)
            await OnEditRow.InvokeAsync(newRow);
        else
            await CreateRowInGridAsync(newRow);
    }

    /// <summary>
    /// Inserts the draft directly and then refreshes the whole group, because this path knows
    /// nothing about the new row's key.
    /// </summary>
    private async Task CreateRowInGridAsync(EntityRow newRow)
    {
        if (DetailSchema == null) return;
        try
        {
            // When the schema has a SapXep column, the new row gets the loaded maximum plus one,
            // with missing values counted as 0. Values 3, 7 and a blank give 8; an empty grid
            // gives 1.
            if (DetailSchema.Columns.Any(c => string.Equals(c.Name, "SapXep", StringComparison.OrdinalIgnoreCase)))
            {
                var maxS = (_groupedRows ?? new List<EntityRow>()).Select(r => r.TryGetInt32("SapXep") ?? 0)
                    .DefaultIfEmpty(0).Max();
                newRow["SapXep"] = (maxS + 1).ToString(CultureInfo.InvariantCulture);
            }
            await Repository.InsertAsync(DetailSchema, newRow);
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            await NotifyGroupedListRefreshedAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Confirmation-dialog state, set by ConfirmDelete and cleared after a successful delete.
    /// </summary>
    private bool _deleteOpen;
    private EntityRow? _currentRow;
    private List<EntityColumn> _columns = new();
    private List<EntityColumn> _editableColumns = new();
    private List<EntityColumn> _pkColumns = new();
    private string _gridSearchText = "";
    private List<EntityRow>? _groupedRows;
    private bool _groupedLoading;
    /// <summary>
    /// Token that only ever increases; each load compares its captured value with this field before
    /// applying its rows.
    /// </summary>
    private int _groupedLoadSession;
    private string? _lastGroupedLoadKey;
    /// <summary>
    /// Static, so every grid instance shares these dialog options.
    /// </summary>
    private static readonly DialogOptions _deleteDialogOptions = new() { CloseOnEscapeKey = true, FullWidth = true, MaxWidth = MaxWidth.Medium };
    private int _lastStartCreateNonce;
    private bool _startCreateNoncePrimed;

    private void ConfirmDelete(EntityRow row)
    {
        _currentRow = row;
        _deleteOpen = true;
    }

    private async Task DeleteAsync()
    {
        // Nothing happens without a pending row or when the row's key is blank.
        if (_currentRow == null || DetailSchema == null) return;
        var pkVal = _currentRow.GetPrimaryKeyValue(DetailSchema)?.Trim();
        if (string.IsNullOrWhiteSpace(pkVal)) return;

        try
        {
            await Repository.DeleteAsync(DetailSchema, pkVal);
            _deleteOpen = false;
            _currentRow = null;
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            // The row is removed locally when possible; otherwise, when single-row sync is off or
            // no loaded row matched, the whole list is refreshed.
            if (!TryRemoveSingleRowFromGrid(pkVal!))
                await NotifyGroupedListRefreshedAsync();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the same row, so the user can try again.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>Mặc định: lưu trực tiếp ô đã sửa.</summary>
    private async Task OnGridFieldChangedAsync(EntityRow row, EntityColumn col, object? value)
    {
        // Columns that cannot be edited are ignored without a message.
        if (!IsGridColumnEditable(col))
        {
            return;
        }

        // The key is captured before saving, because an insert may assign it. A blank key here
        // means no Undo is offered.
        var pkValBeforeSave = DetailSchema == null ? null : row.GetPrimaryKeyValue(DetailSchema);
        row.TryGetValue(col.Name, out var oldValue);

        try
        {
            // First throws when the column is not in the schema; the catch below then reports the
            // error and refreshes the list.
            var c = _columns.First(x => x.Name.Equals(col.Name, StringComparison.OrdinalIgnoreCase));
            var newValue = InlineEditRepository.ConvertValue(value, c);
            // Values are compared as invariant strings, so an old 5 and a new "5" count as equal
            // and nothing is written.
            if (CellValuesEqual(oldValue, newValue))
                return;

            // The row is changed in place before persisting; when saving fails, the refresh in the
            // catch reloads the stored values.
            row[col.Name] = newValue;
            var wasInsert = await PersistCellFromGridAsync(row, c);
            if (ReloadEditedRowAfterCellSave)
                await TrySyncSingleRowAfterCellEditAsync(row);
            // Undo is offered only for updates, because an inserted row had no earlier value to
            // restore.
            ShowSavedCellSnackbar(row, col, oldValue, newValue, pkValBeforeSave, allowUndo: !wasInsert);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
            await NotifyGroupedListRefreshedAsync();
        }
    }

    /// <summary>Resolve cột và metadata lưới; lỗi thì dùng cột của schema.</summary>
    private async Task ResolveGridColumnsIfNeededAsync(EntitySchema schema)
    {
        // Resolver columns are used first, and the schema's visible columns when the resolver
        // returns none or throws.
        IReadOnlyList<EntityColumn> fallbackColumns;
        try
        {
            fallbackColumns = EntityColumnResolver.Resolve(schema, InlineEditColumnNames).ToList();
            if (fallbackColumns.Count == 0)
                fallbackColumns = schema.Columns.Where(c => !c.Hidden).ToList();
        }
        catch (Exception ex)
        {
            fallbackColumns = schema.Columns.Where(c => !c.Hidden).ToList();
            // The error is kept only when the fallback is empty too.
            _groupedColumnsError = fallbackColumns.Count > 0 ? null : ex.Message;
        }

        var selectedCols = fallbackColumns.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var gridKey = GridMetadataKey;
        // For example "Orders\0Id\0Name". When the key is unchanged, the provider call and the
        // capture of the schema are skipped.
        var key = gridKey + "\0" + string.Join("\0", selectedCols);
        if (string.Equals(_lastColumnMetadataKey, key, StringComparison.Ordinal)) return;
        _lastColumnMetadataKey = key;

        // Without column names or a metadata key, the fallback columns are used without metadata.
        if (selectedCols.Count == 0 || string.IsNullOrWhiteSpace(gridKey))
        {
            _resolvedEntityColumns = fallbackColumns;
            _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
            CaptureSchemaAfterLoad(_resolvedEntityColumns);
            return;
        }

        try
        {
            var resolved = await GridProvider.LoadEntityColumnsAsync(schema, gridKey, fallbackColumns);
            _resolvedColumnMeta = resolved.Metadata;
            // An empty provider result keeps the fallback columns, but its metadata is still
            // applied.
            _resolvedEntityColumns = resolved.Columns.Count > 0 ? resolved.Columns : fallbackColumns;
        }
        catch
        {
            // Any provider failure falls back without a message.
            _resolvedEntityColumns = fallbackColumns;
            _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
        }
        CaptureSchemaAfterLoad(_resolvedEntityColumns);
    }

    private void ShowSavedCellSnackbar(EntityRow row, EntityColumn col, object? oldValue, object? newValue, string? pkValBeforeSave, bool allowUndo)
    {
        var itemLabel = BuildSavedItemLabel(row, col);
        // A plain success message is shown for inserts or rows without a key; otherwise an Undo
        // action is added.
        if (!allowUndo || string.IsNullOrWhiteSpace(pkValBeforeSave))
        {
            Snackbar.Add(L["InlineEditGridEditor_Msg_SavedItem", itemLabel], Severity.Success);
            return;
        }

        var undo = new SavedCellUndo(pkValBeforeSave!, col.Name, oldValue, newValue, itemLabel);
        Snackbar.Add(L["InlineEditGridEditor_Msg_SavedItem", itemLabel], Severity.Success, options =>
        {
            options.Action = L["Shared_Button_Undo"];
            options.ActionColor = Color.Primary;
            options.ActionVariant = Variant.Text;
            options.OnClick = _ => UndoSavedCellAsync(undo);
        });
    }

    /// <summary>
    /// Reloads the row from the repository instead of trusting the grid copy, and writes the
    /// previous value onto that fresh row.
    /// </summary>
    private async Task UndoSavedCellAsync(SavedCellUndo undo)
    {
        if (DetailSchema == null) return;

        try
        {
            var row = await Repository.GetByPrimaryKeyAsync(DetailSchema, undo.PrimaryKeyValue);
            if (row == null) return;

            // When the stored value no longer equals what was saved, the undo stops so a newer
            // edit is not overwritten. When the column is missing from the reloaded row, this
            // check is skipped.
            if (row.TryGetValue(undo.ColumnName, out var currentValue) &&
                !CellValuesEqual(currentValue, undo.SavedValue))
            {
                Snackbar.Add(L["InlineEditGridEditor_Msg_UndoSkippedChanged"], Severity.Info);
                return;
            }

            var col = _columns.FirstOrDefault(x =>
                x.Name.Equals(undo.ColumnName, StringComparison.OrdinalIgnoreCase));
            if (col == null) return;

            row[undo.ColumnName] = undo.PreviousValue;
            await PersistCellFromGridAsync(row, col);

            if (ReloadEditedRowAfterCellSave)
                await TrySyncSingleRowAfterCellEditAsync(row);

            Snackbar.Add(L["InlineEditGridEditor_Msg_UndoSavedItem", undo.ItemLabel], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// The result is ignored; when the sync fails, the grid keeps the row it changed locally.
    /// </summary>
    private async Task TrySyncSingleRowAfterCellEditAsync(EntityRow row)
    {
        if (!PreferSingleRowCrudSync || DetailSchema == null)
        {
            return;
        }

        var pkVal = row.GetPrimaryKeyValue(DetailSchema);
        if (string.IsNullOrWhiteSpace(pkVal))
        {
            return;
        }

        _ = await TrySyncSingleRowAfterSaveAsync(pkVal!);
    }

    /// <summary>Gọi callback cha nếu có, ngược lại tải lại toàn bộ nhóm.</summary>
    private async Task NotifyGroupedListRefreshedAsync()
    {
        if (OnGroupedListRefreshRequested.HasDelegate)
            await OnGroupedListRefreshRequested.InvokeAsync();
        else
            await ReloadGroupedRowsAsync();
    }

    /// <summary>
    /// Removes every loaded row whose key matches without regard to case. False tells the caller to
    /// fall back to a full refresh.
    /// </summary>
    private bool TryRemoveSingleRowFromGrid(string pkVal)
    {
        if (!PreferSingleRowCrudSync || DetailSchema == null)
        {
            return false;
        }

        if (_groupedRows == null || _groupedRows.Count == 0)
        {
            return false;
        }

        var n = _groupedRows.RemoveAll(r =>
            string.Equals(r.GetPrimaryKeyValue(DetailSchema), pkVal, StringComparison.OrdinalIgnoreCase));
        if (n <= 0)
        {
            return false;
        }

        StateHasChanged();
        return true;
    }

    /// <summary>Thay/chèn một dòng theo PK (không tải lại cả nhóm).</summary>
    private async Task<bool> TrySyncSingleRowAfterSaveAsync(string pkVal)
    {
        if (!PreferSingleRowCrudSync || DetailSchema == null || string.IsNullOrWhiteSpace(pkVal))
        {
            return false;
        }

        try
        {
            var one = await Repository.GetByPrimaryKeyAsync(DetailSchema, pkVal);
            if (one == null)
            {
                return false;
            }

            _groupedRows ??= new List<EntityRow>();
            var copy = new EntityRow(one);
            var i = _groupedRows.FindIndex(r =>
                string.Equals(r.GetPrimaryKeyValue(DetailSchema), pkVal, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                _groupedRows[i] = copy;
            }
            else
            {
                _groupedRows.Insert(0, copy);
            }

            StateHasChanged();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// After an insert the whole group is refreshed so the row shows with the values stored for it.
    /// </summary>
    private async Task<bool> PersistRowFromGridAsync(EntityRow row)
    {
        var schema = DetailSchema;
        if (schema == null) return false;
        var wasInsert = await InlineEditRepository.PersistRowFromGridAsync(
            AppDb, Repository, PersistenceEntityKey, schema, row,
            _pkColumns, _editableColumns, _columns, GroupedFilterColumn,
            SelectedGroup);
        if (wasInsert)
            await NotifyGroupedListRefreshedAsync();
        return wasInsert;
    }

    /// <summary>Cập nhật một ô; thêm mới (chưa có PK) gửi cả dòng.</summary>
    private async Task<bool> PersistCellFromGridAsync(EntityRow row, EntityColumn column)
    {
        var schema = DetailSchema;
        if (schema == null) return false;
        if (string.IsNullOrWhiteSpace(row.GetPrimaryKeyValue(schema)))
        {
            return await PersistRowFromGridAsync(row);
        }

        await InlineEditRepository.UpdateSingleCellFromGridAsync(
            AppDb, PersistenceEntityKey + "_persist_grid_cell", schema, row,
            column, _pkColumns, GroupedFilterColumn, SelectedGroup);
        return false;
    }

    /// <summary>
    /// Header caption followed by the key, e.g. "Quantity 42"; only the caption when the key is
    /// blank.
    /// </summary>
    private string BuildSavedItemLabel(EntityRow row, EntityColumn col)
    {
        var pkVal = DetailSchema == null ? null : row.GetPrimaryKeyValue(DetailSchema);
        if (!string.IsNullOrWhiteSpace(pkVal))
        {
            return GetHeaderLabel(col.Name) + " " + pkVal;
        }

        return GetHeaderLabel(col.Name);
    }

    /// <summary>
    /// Ordinal comparison of invariant strings: null, DBNull and "" are all equal, but 1.50m and
    /// 1.5 give "1.50" and "1.5", which differ.
    /// </summary>
    private static bool CellValuesEqual(object? left, object? right)
    {
        var l = NormalizeCellValue(left);
        var r = NormalizeCellValue(right);
        return string.Equals(l, r, StringComparison.Ordinal);
    }

    private static string NormalizeCellValue(object? value)
    {
        if (value == null || value is DBNull) return string.Empty;
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Non-zero byte and int values count as true; strings must parse as bool, so "True" is true
    /// and "1" is false.
    /// </summary>
    private static bool GetBoolCell(EntityRow er, EntityColumn c)
    {
        if (!er.TryGetValue(c.Name, out var o) || o == null || o is DBNull) return false;
        if (o is bool b) return b;
        if (o is byte by) return by != 0;
        if (o is int i2) return i2 != 0;
        return bool.TryParse(Convert.ToString(o), out var pb) && pb;
    }

    /// <summary>
    /// Strings are parsed with the current culture; text that does not parse gives null.
    /// </summary>
    private static DateTime? GetDateCell(EntityRow er, EntityColumn c)
    {
        if (!er.TryGetValue(c.Name, out var o) || o == null || o is DBNull) return null;
        if (o is DateTime dt) return dt;
        return DateTime.TryParse(Convert.ToString(o), CultureInfo.CurrentCulture, DateTimeStyles.None, out var p) ? p : null;
    }
}
