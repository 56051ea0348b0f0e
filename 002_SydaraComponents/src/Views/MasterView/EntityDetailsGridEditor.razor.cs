/*
 * Renders the editable detail-line grid of a master-detail edit form: a MudDataGrid with inline
 * cell editors on wider screens, and a card list with a draft-editing popup on small screens. The
 * visible column set comes from grid metadata loaded by LangKey, or from the detail schema when no
 * metadata is stored. Unit (DVT) dropdown options are preloaded once and filtered per row by its
 * MaHang/MaBienThe value. Cell edits write straight into the shared EntityRow instances, rerun the
 * master entity's calculated rules, and report the row through RowChanged; adding and deleting
 * rows is left to parent callbacks. On each parameter update, OnParametersSet resets selection
 * state first, then OnParametersSetAsync loads columns and options and applies create defaults;
 * OnAfterRenderAsync attaches the JS key navigation and applies any queued cell focus, using cell
 * ids of the form "rowIndex:ColumnName".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Implements IAsyncDisposable so the JS key-navigation handler attached to this grid's host
/// element is detached, and its DotNetObjectReference released, when the component is removed.
/// </summary>
public class EntityDetailsGridEditor : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<EntityDetailsGridEditor> Logger { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// The parent's row list, held by reference: edits change these EntityRow instances in place.
    /// Rows are matched by reference, and cell ids use their index in this list, so removing or
    /// reordering rows changes the ids of the rows after them.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<EntityRow> Rows { get; set; } = [];
    /// <summary>
    /// A change in this number is treated as a reload of the detail set. OnParametersSet then
    /// clears the selection and restarts the create-defaults pass from row 0. The number is also
    /// part of the data grid's render key, so the grid is rebuilt.
    /// </summary>
    [Parameter]
    public int ItemsRevision { get; set; }
    /// <summary>
    /// When set, it is used as the route prefix for detail-edit navigation after trimming slashes;
    /// otherwise the prefix is read from the current URI.
    /// </summary>
    [Parameter]
    public string? MenuId { get; set; }
    /// <summary>
    /// Supplies the detail and master schemas, the master model and the IsCreate flag. Every read
    /// goes through null-conditional access, so an absent context yields empty columns and no rules
    /// instead of an exception.
    /// </summary>
    [Parameter]
    public EntityEditContext EditContext { get; set; } = default!;
    /// <summary>
    /// Shown in an error alert below the grid whenever it is not blank.
    /// </summary>
    [Parameter]
    public string? Error { get; set; }
    /// <summary>
    /// Gates the toolbar Add button, the click handler behind it, and the Enter-on-last-cell path
    /// that appends a new row.
    /// </summary>
    [Parameter]
    public bool CanAddRow { get; set; } = true;

    /// <summary>
    /// Event callback kích hoạt khi người dùng muốn thêm một dòng mới. 
    /// Component cha (thường là DetailEditor) sẽ lắng nghe event này để gọi logic thêm dòng vào Model.
    /// </summary>
    [Parameter] public EventCallback AddRow { get; set; }
    
    /// <summary>
    /// Event callback được kích hoạt mỗi khi dữ liệu trong một dòng thay đổi (ví dụ sau khi chọn Dropdown hoặc nhập Number).
    /// Nhận về instance của <see cref="EntityRow"/> vừa được cập nhật để component cha thực hiện tính toán lại mã thành tiền, CK, thuế...
    /// </summary>
    [Parameter] public EventCallback<EntityRow> RowChanged { get; set; }
    
    /// <summary>
    /// Event callback kích hoạt khi người dùng nhấn nút xóa dòng trong nội bộ Grid.
    /// Component cha sẽ dùng event này để tìm index của dòng và xóa đi khỏi mảng Rows hiện hành.
    /// </summary>
    [Parameter] public EventCallback<EntityRow> DeleteRow { get; set; }
    
    /// <summary>
    /// Event callback kích hoạt khi người dùng nhấn nút xóa dòng trong nội bộ Grid và tự động chốt lưu xuống DB ngay lập tức.
    /// Nếu được cấu hình, Grid sẽ xóa dòng đang chọn và gọi đồng thời logic Save.
    /// </summary>
    [Parameter] public EventCallback<EntityRow> DeleteRowAndSave { get; set; }

    /// <summary>
    /// Fallback passed to each dropdown editor when the row has no MaBG value of its own (see
    /// GetMaBGForEditor).
    /// </summary>
    [Parameter]
    public string? MaBG { get; set; }

    /// <summary>
    /// Passed as-is to every dropdown editor, in both the grid and the mobile popup.
    /// </summary>
    [Parameter]
    public string? MaKH { get; set; }

    /// <summary>
    /// Callback gọi khi người dùng nhấn vào một dòng chi tiết trên grid (khi cho phép sửa chi tiết).
    /// </summary>
    [Parameter] public EventCallback<EntityRow> DetailRowPreparing { get; set; }

    /// <summary>
    /// Combined with the first-load flag in IsLoading, which swaps the grid for a spinner and
    /// disables the toolbar buttons.
    /// </summary>
    [Parameter]
    public bool Loading { get; set; }
	
    /// <summary>
    /// The detail schema. While it is null, column loading, create defaults and the editability
    /// checks all return early.
    /// </summary>
    private EntitySchema? Schema => EditContext?.DetailSchema;

    /// <summary>
    /// Selected rows in the data grid. SelectedItemsChanged replaces the set wholesale,
    /// OnParametersSet drops rows that are no longer in Rows, and the delete-and-save action uses
    /// only the first row it enumerates.
    /// </summary>
    private HashSet<EntityRow> _selectedRows = [];
    /// <summary>
    /// The key produced by BuildVisibilityScopeKey on the last parameter update. Column metadata is
    /// reloaded only when a new key differs from it.
    /// </summary>
    private string _visibilityScopeKey = string.Empty;
    /// <summary>
    /// Flat unit option list, used for every row when the detail schema has neither a MaHang nor a
    /// MaBienThe column.
    /// </summary>
    private IReadOnlyList<DropdownEditorOption> _allDvtOptions = [];
    /// <summary>
    /// Unit options grouped by trimmed MaHang, with case-insensitive keys. Each list holds one
    /// entry per code and is sorted by display text.
    /// </summary>
    private readonly Dictionary<string, List<DropdownEditorOption>> _dvtOptionsByMaHang = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cột cần render trên grid — lấy theo cấu hình cột đã lưu, nếu không có thì theo cột danh sách (không ẩn) của schema.
    /// </summary>
    private IReadOnlyList<EntityColumn> _resolvedColumns = [];
    /// <summary>
    /// Metadata per column name, read case-insensitively for header captions. Reset to an empty
    /// dictionary when the load is skipped.
    /// </summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _resolvedColumnMeta =
        new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unique per component instance, so the JS attach, detach and focus calls target this grid's
    /// host div and not another grid on the same page. The N format gives 32 hex digits with no
    /// hyphens.
    /// </summary>
    private readonly string _gridDesktopHostId = $"sydara-entity-detail-grid-{Guid.NewGuid():N}";

    /// <summary>Only true after first <see cref="OnParametersSetAsync"/> DB load — suppresses MudDataGrid construction until columns are ready.</summary>
    private bool _columnsInitialLoadComplete;

    /// <summary>Mobile popup open state for row editing.</summary>
    private bool _mobileEditPopupOpen;
    /// <summary>
    /// The row the mobile popup edits. Values are written back to it only by
    /// SaveMobileEditPopupAsync.
    /// </summary>
    private EntityRow? _mobileEditSourceRow;
    /// <summary>
    /// Working row built from the source row with the EntityRow(row) constructor. Popup editors
    /// change only this draft, so Cancel or a backdrop click leaves the grid row as it was.
    /// </summary>
    private EntityRow? _mobileEditDraftRow;

    /// <summary>
    /// The most recently clicked grid row, shown by the stock readout. Cleared whenever the Rows
    /// reference or ItemsRevision changes.
    /// </summary>
    private EntityRow? _stockReadoutDetailRow;

    /// <summary>Last seen <see cref="ItemsRevision"/>; a change resets the selection and the defaults counter.</summary>
    private int? _lastAppliedItemsRevision;

    /// <summary>
    /// How many leading rows have already been checked for create defaults. Rows at this index and
    /// after are treated as newly appended.
    /// </summary>
    private int _detailDefaultsProcessedCount;

    /// <summary>
    /// The Rows reference from the previous parameter update, compared by reference to detect that
    /// the parent passed a different list.
    /// </summary>
    private IReadOnlyList<EntityRow>? _rowsParameterIdentity;

    /// <summary>
    /// Set only when the unit options load succeeds. A failure leaves it false, so the next
    /// parameter update tries the load again.
    /// </summary>
    private bool _dvtOptionsIndexed;

    /// <summary>Set after the first host script check (successful or not) so it is not repeated on every render.</summary>
    private bool _gridKeyboardScriptsReady;

    /// <summary>Set after render to focus a newly added row cell (e.g. editor created + ArrowDown).</summary>
    private string? _pendingFocusCellId;

    /// <summary>One-shot initial focus on first line, first editable column (create master only).</summary>
    private bool _initialCreateRowFocusQueued;

    /// <summary>
    /// Created once, on the first attach attempt, and reused on retries. It lets the JS handler
    /// call HandleGridCellAdvanceFromJsAsync, and DisposeAsync releases it.
    /// </summary>
    private DotNetObjectReference<EntityDetailsGridEditor>? _gridNavDotNetRef;

    /// <summary>
    /// True only after the JS attach call returned true. Until then each render retries the attach,
    /// and DisposeAsync detaches only when it is set.
    /// </summary>
    private bool _gridNavAttached;
    /// <summary>
    /// Captured from the desktop grid markup. It stays null while loading, and in that case opening
    /// the menu does nothing.
    /// </summary>
    private ColumnVisibilityMenuDialog? _columnVisibilityDialog;

    /// <summary>
    /// Emitted as raw markup at the end of every render. The backdrop covers the viewport at
    /// z-index 1300, and the popup is limited to 680px wide and 85% of the viewport height,
    /// scrolling inside.
    /// </summary>
    private const string MobileEditPopupStyles = @"<style>
    .entity-mobile-edit-backdrop {
        position: fixed;
        inset: 0;
        background: rgba(0, 0, 0, 0.4);
        z-index: 1300;
        display: flex;
        align-items: center;
        justify-content: center;
        padding: 16px;
    }

    .entity-mobile-edit-popup {
        width: min(680px, 100%);
        max-height: 85vh;
        overflow: auto;
    }
</style>";

    /// <summary>
    /// Queues a single focus request for row 0 in the first editable visible column.
    /// OnParametersSet clears the one-shot flag whenever the form is not in create mode or has no
    /// rows, so the focus can be queued again later.
    /// </summary>
    private void QueueInitialCreateRowFocusIfNeeded()
    {
        if (_initialCreateRowFocusQueued)
            return;
        // Only create mode with at least one row qualifies; edit mode never gets the automatic
        // first-cell focus.
        if (EditContext?.IsCreate != true || Rows.Count == 0)
            return;
        var firstEditable = GetFirstEditableVisibleColumn();
        if (firstEditable is null)
            return;
        // A cell id has the form "rowIndex:ColumnName", for example "0:MaBienThe". This is the
        // same format that EditCell writes to data-sydara-grid-cell.
        _pendingFocusCellId = $"0:{firstEditable.Name}";
        // Set only after an id was actually queued. A form with no editable visible column
        // therefore keeps checking on later parameter updates.
        _initialCreateRowFocusQueued = true;
    }

    /// <summary>
    /// Applies schema create defaults and calculated rules to rows appended since the previous
    /// pass, then reports each changed row through RowChanged one after another. For example, if
    /// the counter is 2 and Rows now has 4 entries, rows 2 and 3 are visited and the counter
    /// becomes 4. It does nothing while loading, so defaults never run before the columns and
    /// options are ready.
    /// </summary>
    private async Task SyncNewDetailRowsCreateDefaultsAsync()
    {
        if (Schema is null || IsLoading)
            return;

        // Clamps the counter after deletions so later additions are not skipped. For example, with
        // 5 rows processed and 2 deleted, the counter drops to 3, and a newly added row at index 3
        // is then processed.
        if (Rows.Count < _detailDefaultsProcessedCount)
            _detailDefaultsProcessedCount = Rows.Count;

        if (Rows.Count <= _detailDefaultsProcessedCount)
            return;

        for (var i = _detailDefaultsProcessedCount; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Rows that already have a primary key value are existing records; they keep their
            // values and are not reported.
            if (!DetailRowEligibleForSchemaDefaults(row))
                continue;
            EntityFormDefaults.ApplyCreateDefaults(Schema, row);
            // Rules are looked up by the master entity key on each access. An empty result means
            // only the defaults are applied.
            var rules = CalculatedRules;
            if (rules.Count > 0)
                DetailRowCalculator.Apply(row, rules);

            await NotifyRowChangedAsync(row);
        }

        // The counter moves past every visited row, including ineligible ones, so no row is
        // checked twice unless the revision changes.
        _detailDefaultsProcessedCount = Rows.Count;
    }

    /// <summary>
    /// A row qualifies for defaults only when its detail primary key value is blank, that is, when
    /// it has never been saved.
    /// </summary>
    private bool DetailRowEligibleForSchemaDefaults(EntityRow row)
    {
        if (Schema is null)
            return false;
        return string.IsNullOrWhiteSpace(row.GetPrimaryKeyValue(Schema));
    }
    /// <summary>
    /// Picks the columns the grid shows, along one of three paths. If the schema has no columns or
    /// no LangKey, the raw schema list is used with empty metadata. If the provider returns any
    /// column with stored layout fields, only those columns are shown, filtered by IsVisible and
    /// ordered by DisplayIndex. Otherwise the non-hidden list columns from the schema are used.
    /// </summary>
    private async Task ReloadResolvedColumnsAsync()
    {
        var baseColumns = Schema?.Columns is { Count: > 0 } b
            ? b
            : [];

        // On this path the schema column list is used exactly as given, without the Hidden filter
        // that the fallback path applies.
        if (baseColumns.Count == 0 || string.IsNullOrWhiteSpace(Schema!.LangKey))
        {
            Logger.LogDebug(
                "Skip DB load (empty schema columns or LangKey). EntityKey={EntityKey}",
                Schema?.EntityKey ?? "<null>");
            _resolvedColumns = baseColumns;
            _resolvedColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        // Only distinct, non-blank names are sent to the provider, compared case-insensitively.
        var names = baseColumns
            .Select(c => c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var listHint = Schema.List?.Columns?.Count ?? 0;
        Logger.LogDebug(
            "Loading metadata. LangKey={LangKey}, EntityKey={EntityKey}, schemaColumnCount={SchemaCount}, listShowColumnsCount={ListShowCount}, namesForProvider={NameCount}",
            Schema.LangKey,
            Schema.EntityKey,
            baseColumns.Count,
            listHint,
            names.Count);

        IReadOnlyDictionary<string, ColumnDisplayMetadata> meta;

        try
        {
            // Called with CancellationToken.None, so the load cannot be cancelled, even if the
            // component is disposed while it runs.
            meta = await GridProvider.GetAsync(Schema.LangKey, names, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Grid metadata load failed; using schema fallback columns. LangKey={LangKey}", Schema.LangKey);
            var fail = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
            // On failure, every requested name gets a default-constructed metadata entry. The
            // persisted-field test below then decides which column path is taken.
            foreach (var n in names)
                fail[n] = new ColumnDisplayMetadata();
            meta = fail;
        }

        _resolvedColumnMeta = meta;

        // A column counts as persisted when it has a Mask, DisplayIndex or ColSize value, or a
        // non-blank Format. A HeaderCaption or IsVisible value alone does not select the
        // stored-layout path.
        var persistedDbNames = meta
            .Where(kv =>
                kv.Value.Mask.HasValue ||
                kv.Value.DisplayIndex.HasValue ||
                kv.Value.ColSize.HasValue ||
                !string.IsNullOrWhiteSpace(kv.Value.Format))
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Logger.LogDebug(
            "Provider returned meta keys={MetaKeys}, persistedModuleGridKeys={PersistedCount} ({PersistedSample})",
            meta.Count,
            persistedDbNames.Count,
            string.Join(", ", persistedDbNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(20)));

        // Stored-layout path. Columns without a DisplayIndex sort after all indexed ones and fall
        // back to name order. For example, A (index 2), B (index 0), C and D (no index) display as
        // B, A, C, D. Schema columns that are not in the persisted set are left out entirely.
        if (persistedDbNames.Count > 0)
        {
            _resolvedColumns = baseColumns
                .Where(c => !string.IsNullOrWhiteSpace(c.Name) && persistedDbNames.Contains(c.Name))
                .Where(c => !meta.TryGetValue(c.Name, out var m) || m.IsVisible)
                .OrderBy(c => meta.TryGetValue(c.Name, out var m) ? m.DisplayIndex ?? int.MaxValue : int.MaxValue)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            Logger.LogDebug(
                "Using sys_ModuleGrid-driven set. VisibleCount={Count} ({Sample})",
                _resolvedColumns.Count,
                string.Join(", ", _resolvedColumns.Select(c => c.Name).Take(30)));
            return;
        }

        // No sys_ModuleGrid rows for this LangKey — still usable (schema order, non-hidden).
        var fallback = ResolveFallbackDetailColumnsWithoutDb();
        // Here _resolvedColumnMeta keeps the metadata already returned, so header captions still
        // apply even though the column set comes from the schema.
        _resolvedColumns = fallback;
        Logger.LogDebug(
            "No persisted ModuleGrid fields for LangKey={LangKey}; fallback visible count={Count} ({Sample})",
            Schema.LangKey,
            _resolvedColumns.Count,
            string.Join(", ", _resolvedColumns.Select(c => c.Name).Take(30)));
    }

    /// <summary>
    /// Uses the schema's list columns without the hidden ones. If GetListColumns throws, it falls
    /// back to all non-hidden schema columns and logs the exception at debug level only.
    /// </summary>
    private IReadOnlyList<EntityColumn> ResolveFallbackDetailColumnsWithoutDb()
    {
        if (Schema is null)
            return [];
        try
        {
            return Schema.GetListColumns().Where(c => !c.Hidden).ToList();
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "GetListColumns failed; using non-hidden schema columns.");
            return Schema.Columns.Where(c => !c.Hidden).ToList();
        }
    }

    /// <summary>
    /// Opened from the actions header button. While the dialog has not been captured, this returns
    /// a completed task and nothing happens.
    /// </summary>
    private Task OpenColumnVisibilityMenuAsync() =>
        _columnVisibilityDialog?.OpenDialogAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Called by the visibility dialog after the user changes columns. It reloads the metadata and
    /// requests a render; the changed column names in the grid key then make the data grid rebuild.
    /// </summary>
    private async Task ReloadDetailGridColumnsAsync()
    {
        await ReloadResolvedColumnsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Builds the key as LangKey, a colon, then the column names joined by "|". For example,
    /// LangKey "X" with columns A and B gives "X:A|B". A null LangKey adds nothing before the
    /// colon, and any change to a name or to the column order triggers a reload.
    /// </summary>
    private string BuildVisibilityScopeKey()
    {
        var columns = Schema?.Columns;
        var columnNames = columns is { Count: > 0 }
            ? string.Join("|", columns.Select(x => x.Name))
            : "";
        return Schema?.LangKey + ":" + columnNames;
    }

    /// <summary>
    /// Runs after OnParametersSet on every parameter update. Columns reload only when the scope key
    /// changes, the options load is skipped once indexed, and only then is the first-load flag set.
    /// Create defaults must come after that flag, because SyncNewDetailRowsCreateDefaultsAsync
    /// returns early while IsLoading is true.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var scopeKey = BuildVisibilityScopeKey();
        if (!string.Equals(_visibilityScopeKey, scopeKey, StringComparison.Ordinal))
        {
            _visibilityScopeKey = scopeKey;
            await ReloadResolvedColumnsAsync();
        }

        await EnsureDvtOptionsLoadedAsync();
        // Set even when the column load fell back or the options load failed, so the grid renders
        // with whatever was resolved.
        _columnsInitialLoadComplete = true;
        QueueInitialCreateRowFocusIfNeeded();

        await SyncNewDetailRowsCreateDefaultsAsync();
    }

    /// <summary>
    /// The order of this list controls which cells Tab, Enter and arrow navigation visit, and which
    /// columns count as the first and last editable ones.
    /// </summary>
    private IReadOnlyList<EntityColumn> VisibleColumns => _resolvedColumns;

    /// <summary>
    /// Synchronous pass that runs before OnParametersSetAsync. A revision change resets the
    /// defaults counter, so every row without a primary key is checked again. A new Rows reference
    /// or a revision change clears the selection and the stock readout row.
    /// </summary>
    protected override void OnParametersSet()
    {
        var rowsReferenceChanged = !ReferenceEquals(Rows, _rowsParameterIdentity);
        var masterReloadSeqChanged = _lastAppliedItemsRevision != ItemsRevision;
        if (masterReloadSeqChanged)
            _detailDefaultsProcessedCount = 0;

        if (rowsReferenceChanged || masterReloadSeqChanged)
        {
            _rowsParameterIdentity = Rows;
            _lastAppliedItemsRevision = ItemsRevision;
            _selectedRows.Clear();
            _stockReadoutDetailRow = null;
        }

        // Removes selected rows that are no longer in the current list, matched by reference, so a
        // row removed in place by the parent cannot stay selected.
        if (_selectedRows.Count > 0)
            _selectedRows.RemoveWhere(r => !Rows.Any(row => ReferenceEquals(row, r)));

        // Re-arms the one-shot first-cell focus once the form leaves create mode or its rows are
        // emptied.
        if (EditContext?.IsCreate != true || Rows.Count == 0)
            _initialCreateRowFocusQueued = false;
    }

    /// <summary>
    /// Runs three steps after each render: a single host-script check, the key-navigation attach
    /// retried until it returns true, and a pending focus request. A focus id stays queued while
    /// the JS call returns false, for example before the target cell exists, and is tried again
    /// after the next render. It is dropped if the call throws.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_gridKeyboardScriptsReady)
        {
            try
            {
                // Called once, with the names of the four grid functions this component uses
                // elsewhere.
                await JS.InvokeVoidAsync("sydaraEnsureHostScripts",
                    "sydaraGridShouldMoveHorizontal",
                    "sydaraGridFocusCell",
                    "sydaraGridAttachCellKeyNav",
                    "sydaraGridDetachCellKeyNav");
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "Grid host scripts could not be initialized (sydaraEnsureHostScripts).");
            }
            finally
            {
                // The flag is set in finally, so a failing check is logged once and not repeated
                // on every render.
                _gridKeyboardScriptsReady = true;
            }
        }

        if (_gridKeyboardScriptsReady && !_gridNavAttached)
        {
            try
            {
                // The same reference is reused across attach retries; DisposeAsync disposes it.
                _gridNavDotNetRef ??= DotNetObjectReference.Create(this);
                if (await JS.InvokeAsync<bool>("sydaraGridAttachCellKeyNav", _gridDesktopHostId,
                        _gridNavDotNetRef))
                {
                    _gridNavAttached = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to attach grid cell key navigation.");
            }
        }

        if (string.IsNullOrWhiteSpace(_pendingFocusCellId))
            return;
        try
        {
            // Copy before async JS call so a concurrent second render cannot clear the id between await start and resume.
            var cellId = _pendingFocusCellId;
            // The id was copied to a local beforehand, so a render that runs during this await
            // cannot change which cell is requested.
            var focused = await JS.InvokeAsync<bool>("sydaraGridFocusCell", cellId);
            if (focused)
                _pendingFocusCellId = null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Grid cell focus JS call failed.");
            _pendingFocusCellId = null;
        }
    }
    /// <summary>
    /// The editor type comes from a case-insensitive match on EntityColumn.Editor. A blank Editor
    /// matches none of these predicates, and EditCell then falls back to a text field.
    /// </summary>
    private bool IsNumberEditor(EntityColumn c) =>
        !string.IsNullOrWhiteSpace(c.Editor) && c.Editor.Equals("number", StringComparison.OrdinalIgnoreCase);

    private bool IsDropdownEditor(EntityColumn c) =>
        !string.IsNullOrWhiteSpace(c.Editor) && c.Editor.Equals("dropdown", StringComparison.OrdinalIgnoreCase);

    private bool IsColorEditor(EntityColumn c) =>
        !string.IsNullOrWhiteSpace(c.Editor) && c.Editor.Equals("color", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads unit options once per component. AllRows become the flat list: trimmed code as key,
    /// trimmed label or the code as display, blank codes dropped. HangRows are grouped by trimmed
    /// MaHang, rows with a blank MaHang or code are skipped, and only the first label for each code
    /// within a group is kept. On failure both collections are emptied and the indexed flag stays
    /// false, so the next parameter update retries.
    /// </summary>
    private async Task EnsureDvtOptionsLoadedAsync()
    {
        if (_dvtOptionsIndexed)
            return;

        try
        {
            var result = await EntityGridRepository.LoadDvtOptionsAsync(AppDb);

            _allDvtOptions = result.AllRows
                .Select(r =>
                {
                    var key = (r.Code ?? string.Empty).Trim();
                    // Falls back to the code when the label is blank, so every option has visible
                    // text.
                    var display = string.IsNullOrWhiteSpace(r.Label) ? key : r.Label.Trim();
                    return new DropdownEditorOption(key, display);
                })
                .Where(o => !string.IsNullOrWhiteSpace(o.Key))
                .ToList();

            foreach (var row in result.HangRows)
            {
                var hang = (row.MaHang ?? string.Empty).Trim();
                var code = (row.Code ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(hang) || string.IsNullOrWhiteSpace(code))
                    continue;

                var display = string.IsNullOrWhiteSpace(row.Label) ? code : row.Label.Trim();
                if (!_dvtOptionsByMaHang.TryGetValue(hang, out var list))
                {
                    list = [];
                    _dvtOptionsByMaHang[hang] = list;
                }

                // Duplicate codes for the same MaHang are compared case-insensitively; the first
                // display text seen is the one kept.
                if (!list.Exists(o => string.Equals(o.Key, code, StringComparison.OrdinalIgnoreCase)))
                    list.Add(new DropdownEditorOption(code, display));
            }

            // Sorting happens once, after all rows are grouped, so the cached lists can be handed
            // to editors as they are.
            foreach (var list in _dvtOptionsByMaHang.Values)
                list.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));

            _dvtOptionsIndexed = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex,
                "Failed to preload DVT options for detail grid; DvtDropdownEditor will load without AllOptions.");
            _allDvtOptions = [];
            // Clearing the dictionary on failure means a later retry does not stack new entries
            // onto a half-built index.
            _dvtOptionsByMaHang.Clear();
        }
    }

    /// <summary>
    /// Chỉ bật lọc DVT theo mã hàng nếu schema detail có cột <c>MaHang</c> hoặc <c>MaBienThe</c>.
    /// </summary>
    private bool DetailSchemaSupportsDvtCascade()
    {
        var schemaColumns = Schema?.Columns;
        if (schemaColumns is not { Count: > 0 })
            return false;

        return schemaColumns.Any(c => string.Equals(c.Name, "MaHang", StringComparison.OrdinalIgnoreCase))
               || schemaColumns.Any(c => string.Equals(c.Name, "MaBienThe", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Khóa tra cứu DVT: ưu tiên <c>MaHang</c>, fallback <c>MaBienThe</c>.
    /// </summary>
    private static string ResolveHangLookupKey(EntityRow row)
    {
        // Whitespace-only MaHang counts as missing. For example, MaHang "  " with MaBienThe "X1"
        // gives "X1", and when both are blank the result is an empty string.
        var mh = row.GetValue("MaHang", string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(mh))
            return mh;
        return row.GetValue("MaBienThe", string.Empty).Trim();
    }

    /// <summary>
    /// Unit handling applies only to columns whose dropdown is named "DvtDropdownEditor", compared
    /// case-insensitively. Other dropdowns get a null AllOptions and load their own options.
    /// </summary>
    private static bool IsNamedDvtDropdownEditor(EntityColumn column) =>
        string.Equals(column.Dropdown?.Name, "DvtDropdownEditor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Options for inline <c>DvtDropdownEditor</c>: cascade from detail <c>MaHang</c> (fallback <c>MaBienThe</c>),
    /// or the row's current <c>MaDVT</c> when nothing is indexed for that product.
    /// </summary>
    private IReadOnlyList<DropdownEditorOption>? GetDropdownAllOptionsForRow(EntityRow row, EntityColumn column)
    {
        // Returns null for every column that is not a dropdown named DvtDropdownEditor, so their
        // editors receive no preloaded options.
        if (!IsDropdownEditor(column) || !IsNamedDvtDropdownEditor(column))
            return null;

        if (!DetailSchemaSupportsDvtCascade())
            return _allDvtOptions;

        var hangKey = ResolveHangLookupKey(row);
        // A blank product key yields an empty list. IsDvtBlockedUntilHangSelected also disables
        // the editor in that case.
        if (string.IsNullOrWhiteSpace(hangKey))
            return [];

        // Returns the shared cached list itself. An empty cached list falls through to the MaDVT
        // fallback.
        if (_dvtOptionsByMaHang.TryGetValue(hangKey, out var cascaded) && cascaded.Count > 0)
            return cascaded;

        // When no options are indexed for the product, the row's current MaDVT becomes the only
        // option, so the saved unit still displays and can be kept.
        var fallback = row.GetValue("MaDVT", string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(fallback))
            return [new DropdownEditorOption(fallback, fallback)];

        return [];
    }

    /// <summary>
    /// True only for DVT-named columns in a schema with MaHang or MaBienThe when the row has
    /// neither value yet. The inline and popup editors use it to disable the unit picker until a
    /// product is chosen.
    /// </summary>
    private bool IsDvtBlockedUntilHangSelected(EntityRow row, EntityColumn column)
    {
        if (!IsNamedDvtDropdownEditor(column))
            return false;
        if (!DetailSchemaSupportsDvtCascade())
            return false;
        return string.IsNullOrWhiteSpace(ResolveHangLookupKey(row));
    }

    /// <summary>
    /// The popup dropdown is disabled for read-only columns, when no draft is open, or while the
    /// draft has no product key.
    /// </summary>
    private bool GetMobileDraftDropdownDisabled(EntityColumn column)
    {
        if (!column.Editable)
            return true;
        if (_mobileEditDraftRow is null)
            return true;
        return IsDvtBlockedUntilHangSelected(_mobileEditDraftRow, column);
    }

    /// <summary>
    /// The row's own trimmed MaBG takes precedence; otherwise the MaBG parameter is passed, which
    /// may be null.
    /// </summary>
    private string GetMaBGForEditor(EntityRow row)
    {
        var byMa = row.GetValue("MaBG", string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(byMa))
            return byMa;

        return MaBG;
    }
    /// <summary>
    /// Fixed minimum widths by column name. The header, display cell and edit cell all use it, so a
    /// column keeps one width in every mode. The List.Contains checks use the default
    /// case-sensitive string comparison, while the MaDVT and MaKho checks ignore case.
    /// </summary>
    private static string GetColumnMinWidthStyle(EntityColumn column)
    {
        var barcodeCols = new List<string>{"MaBienThe" };
        if (barcodeCols.Contains(column.Name))
            return "min-width: 130px;";
        
        var productNameCols = new List<string>
        {
            "TenHang2",
            "TenHang" };
        if (productNameCols.Contains(column.Name))
            return "min-width: 220px;";

        if (string.Equals(column.Name, "MaDVT", StringComparison.OrdinalIgnoreCase))
            return "min-width: 110px;";

        // The warehouse picker has its add/edit menu beside the arrow; at the 60px default its
        // input had no room left to show the warehouse name.
        if (string.Equals(column.Name, "MaKho", StringComparison.OrdinalIgnoreCase))
            return "min-width: 160px;";

        var percentRateCols = new List<string>{"CK", "CK2"};
        // Percentage columns CK and CK2 get the narrowest width, 20px, below the 60px default.
        if (percentRateCols.Contains(column.Name))
            return "min-width: 20px;";

        var moneyCols = new List<string> { "GiaBan","TienHang", "ThanhTien","TienCK","TienCK2" };
        if (moneyCols.Contains(column.Name))
            return "min-width: 100px;";

        return "min-width: 60px;";
    }

    /// <summary>
    /// Uses the stored header caption when metadata provides a non-blank one; otherwise the raw
    /// column name is shown.
    /// </summary>
    private string GetHeaderLabel(string columnName)
    {
        if (_resolvedColumnMeta.TryGetValue(columnName, out var m) && !string.IsNullOrWhiteSpace(m.HeaderCaption))
            return m.HeaderCaption!;
        return columnName;
    }

    /// <summary>
    /// Inline edit handlers share one sequence: ignore read-only columns, write the value into the
    /// row, rerun the rules sourced on that column, then start RowChanged without awaiting it.
    /// Booleans are stored as the strings "true" and "false".
    /// </summary>
    private void OnBoolChanged(EntityRow row, EntityColumn column, bool value)
    {
        if (!column.Editable)
            return;
        row[column.Name] = value ? "true" : "false";
        ApplyCalculated(row, column.Name);
        _ = NotifyRowChangedAsync(row);
    }

    private void OnNumberChanged(EntityRow row, EntityColumn column, decimal? value)
    {
        if (!column.Editable)
            return;
        // Stored in invariant culture, so 1234.5 becomes "1234.5" whatever the UI culture is. A
        // cleared field stores an empty string, not null.
        row[column.Name] = value?.ToString(CultureInfo.InvariantCulture) ?? "";
        ApplyCalculated(row, column.Name);
        _ = NotifyRowChangedAsync(row);
    }

    private void OnTextChanged(EntityRow row, EntityColumn column, string? value)
    {
        if (!column.Editable)
            return;
        row[column.Name] = value ?? "";
        ApplyCalculated(row, column.Name);
        _ = NotifyRowChangedAsync(row);
    }

    /// <summary>
    /// Writes the option key, or an empty string when the selection is cleared. When GiaBan is one
    /// of the resolved columns it is added to the changed set, so rules sourced on GiaBan also
    /// rerun. For example, picking MaDVT reruns rules sourced on MaDVT or GiaBan.
    /// </summary>
    private void OnDropdownSelected(EntityRow row, EntityColumn column, DropdownEditorOption? option)
    {
        if (!column.Editable)
            return;
        row[column.Name] = option?.Key ?? "";
        var changed = new List<string> { column.Name };
        if (_resolvedColumns.Any(c => string.Equals(c.Name, "GiaBan", StringComparison.OrdinalIgnoreCase)))
            changed.Add("GiaBan");

        ApplyCalculated(row, changed);
        _ = NotifyRowChangedAsync(row);
    }

    /// <summary>
    /// Writes every value the dropdown binds to other columns, with no Editable check, then
    /// recalculates using all of those column names as sources.
    /// </summary>
    private void OnCustomColumnsChanged(EntityRow row, IReadOnlyDictionary<string, object?> values)
    {
        foreach (var kv in values)
            row[kv.Key] = kv.Value;

        ApplyCalculated(row, values.Keys.ToList());
        _ = NotifyRowChangedAsync(row);
    }

    /// <summary>
    /// Opens the popup for one row. Only the draft is edited; the source row is used again when
    /// saving.
    /// </summary>
    private void OpenMobileEditPopup(EntityRow row)
    {
        _mobileEditSourceRow = row;
        _mobileEditDraftRow = new EntityRow(row);
        _mobileEditPopupOpen = true;
    }

    /// <summary>
    /// Closing clears both rows, so unsaved draft edits are lost. Cancel, a backdrop click and a
    /// finished save all end here.
    /// </summary>
    private void CloseMobileEditPopup()
    {
        _mobileEditPopupOpen = false;
        _mobileEditSourceRow = null;
        _mobileEditDraftRow = null;
    }

    /// <summary>
    /// Popup handlers mirror the inline ones but work on the draft and call ApplyCalculatedLocal.
    /// They raise no RowChanged; the parent hears about the row only after Save.
    /// </summary>
    private void OnMobileDraftBoolChanged(EntityColumn column, bool value)
    {
        if (!column.Editable || _mobileEditDraftRow is null)
            return;
        _mobileEditDraftRow[column.Name] = value ? "true" : "false";
        ApplyCalculatedLocal(_mobileEditDraftRow, [column.Name]);
    }

    private void OnMobileDraftNumberChanged(EntityColumn column, decimal? value)
    {
        if (!column.Editable || _mobileEditDraftRow is null)
            return;
        _mobileEditDraftRow[column.Name] = value?.ToString(CultureInfo.InvariantCulture) ?? "";
        ApplyCalculatedLocal(_mobileEditDraftRow, [column.Name]);
    }

    private void OnMobileDraftTextChanged(EntityColumn column, string? value)
    {
        if (!column.Editable || _mobileEditDraftRow is null)
            return;
        _mobileEditDraftRow[column.Name] = value ?? "";
        ApplyCalculatedLocal(_mobileEditDraftRow, [column.Name]);
    }

    /// <summary>
    /// Same GiaBan widening as OnDropdownSelected, so prices derived from the picked option are
    /// refreshed inside the draft.
    /// </summary>
    private void OnMobileDraftDropdownSelected(EntityColumn column, DropdownEditorOption? option)
    {
        if (!column.Editable || _mobileEditDraftRow is null)
            return;
        _mobileEditDraftRow[column.Name] = option?.Key ?? "";
        var changed = new List<string> { column.Name };
        if (_resolvedColumns.Any(c => string.Equals(c.Name, "GiaBan", StringComparison.OrdinalIgnoreCase)))
        {
            changed.Add("GiaBan");
        }

        ApplyCalculatedLocal(_mobileEditDraftRow, changed);
    }

    /// <summary>
    /// Bound-column values land only in the draft. The hidden editable columns they fill are copied
    /// back on save by GetColumnsToMergeFromMobileDraft.
    /// </summary>
    private void OnMobileDraftCustomColumnsChanged(IReadOnlyDictionary<string, object?> values)
    {
        if (_mobileEditDraftRow is null)
            return;
        foreach (var kv in values)
            _mobileEditDraftRow[kv.Key] = kv.Value;

        ApplyCalculatedLocal(_mobileEditDraftRow, values.Keys.ToList());
    }

    /// <summary>
    /// Grid shows only non-hidden columns; bound dropdown/autocomplete extras (e.g. label fields) may be <see cref="EntityColumn.Hidden"/>.
    /// Merge those editable column names from <see cref="EntitySchema.Columns"/> so mobile save back copies them into the grid row.
    /// </summary>
    private IEnumerable<EntityColumn> GetColumnsToMergeFromMobileDraft()
    {
        // Lazy iterator, evaluated by the loop in SaveMobileEditPopupAsync. It first yields the
        // editable resolved columns, then hidden editable schema columns that were not yielded
        // already. Non-editable columns and non-hidden columns missing from the resolved set are
        // never merged.
        var editableResolved = _resolvedColumns.Where(c => c.Editable).ToList();
        foreach (var c in editableResolved)
            yield return c;

        var schemaCols = Schema?.Columns;
        if (schemaCols is not { Count: > 0 })
            yield break;

        var seen = new HashSet<string>(editableResolved.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var c in schemaCols)
        {
            if (string.IsNullOrWhiteSpace(c.Name))
                continue;
            // Only columns that are both editable and hidden are added here; visible ones were
            // already covered by the resolved set.
            if (!c.Editable || !c.Hidden)
                continue;
            if (!seen.Add(c.Name))
                continue;
            yield return c;
        }
    }

    /// <summary>
    /// Copies differing draft values into the source row, removes the row if it is now an unsaved
    /// row with no barcode, or else recalculates and notifies once. The popup is always closed
    /// afterwards.
    /// </summary>
    private async Task SaveMobileEditPopupAsync()
    {
        if (_mobileEditSourceRow is null || _mobileEditDraftRow is null)
        {
            CloseMobileEditPopup();
            return;
        }

        var changedColumns = new List<string>();
        foreach (var column in GetColumnsToMergeFromMobileDraft())
        {
            // A column missing from the draft is compared and written as an empty string.
            if (!_mobileEditDraftRow.TryGetValue(column.Name, out var draftValue))
                draftValue = "";

            var currentValue = _mobileEditSourceRow.GetValue(column.Name);
            // Compares the trimmed draft text with the source value using ordinal comparison, but
            // writes the untrimmed draft object. For example, source "5" and draft " 5 " compare
            // equal, so nothing is written.
            var nextValue = (Convert.ToString(draftValue) ?? string.Empty).Trim();
            if (!string.Equals(currentValue, nextValue, StringComparison.Ordinal))
            {
                _mobileEditSourceRow[column.Name] = draftValue;
                changedColumns.Add(column.Name);
            }
        }

        // Checked after the merge, so clearing the barcode of a new row in the popup removes the
        // row. This removal asks for no confirmation.
        if (IsEmptyUnsavedProductRow(_mobileEditSourceRow))
        {
            await RemoveEmptyUnsavedRowAsync(_mobileEditSourceRow);
            CloseMobileEditPopup();
            return;
        }

        // Uses the full ApplyCalculated with every changed column as a source, then sends a single
        // RowChanged for the whole save.
        if (changedColumns.Count > 0)
        {
            ApplyCalculated(_mobileEditSourceRow, changedColumns);
            await NotifyRowChangedAsync(_mobileEditSourceRow);
        }

        CloseMobileEditPopup();
    }

    /// <summary>
    /// Dòng mới tạo ở detail (không có PK trên bản ghi) nhưng chưa nhập barcode.
    /// </summary>
    private bool IsEmptyUnsavedProductRow(EntityRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.GetPrimaryKeyValue(Schema)))
            return false;

        // The barcode column is the schema's primary field name, or "MaBienThe" when there is no
        // schema.
        var barcodeCol = Schema?.GetPrimaryFieldName() ?? "MaBienThe";
        return string.IsNullOrWhiteSpace(row.GetValue(barcodeCol).Trim());
    }

    /// <summary>
    /// Removal goes through the parent's DeleteRow with no confirmation dialog. Without a DeleteRow
    /// handler the empty row stays.
    /// </summary>
    private async Task RemoveEmptyUnsavedRowAsync(EntityRow row)
    {
        if (DeleteRow.HasDelegate)
            await DeleteRow.InvokeAsync(row);
    }



    /// <summary>
    /// Single-column convenience overload used by the inline edit handlers.
    /// </summary>
    private void ApplyCalculated(EntityRow row, string changedColumn)
        => ApplyCalculated(row, [changedColumn]);

    /// <summary>
    /// Same selection logic as ApplyCalculated, used for the popup draft. A change to a CongThuc
    /// picker runs every rule; otherwise only rules whose SourceColumns include a changed name run.
    /// </summary>
    private void ApplyCalculatedLocal(EntityRow row, IReadOnlyCollection<string> changedColumns)
    {
        var rules = CalculatedRules ?? [];
        if (rules.Count == 0 || changedColumns.Count == 0)
            return;

        if (DetailChangeRequiresFullRulePass(changedColumns))
        {
            DetailRowCalculator.Apply(row, rules);
            return;
        }

        var sourceSet = changedColumns.Where(s => !string.IsNullOrWhiteSpace(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (sourceSet.Count == 0)
            return;

        // Rules with no source columns never run on a partial pass; they run only when a full pass
        // is triggered.
        var applicable = rules.Where(r =>
            r.SourceColumns is not null
            && r.SourceColumns.Count > 0
            && r.SourceColumns.Any(s => sourceSet.Contains(s))).ToList();

        if (applicable.Count == 0)
            return;

        DetailRowCalculator.Apply(row, applicable);
    }

    /// <summary>
    /// Chooses which calculated rules to run on a grid row. For example, with rules R1 sourced on
    /// SoLuong, R2 on GiaBan and CK, and R3 with no sources, a change to "soluong" runs only R1,
    /// because the source match ignores case.
    /// </summary>
    private void ApplyCalculated(EntityRow row, IReadOnlyCollection<string> changedColumns)
    {
        var rules = CalculatedRules ?? [];
        if (rules.Count == 0 || changedColumns.Count == 0)
            return;

        // A change to a CongThuc pick column runs the full rule pipeline so every derived column
        // is refreshed in one deterministic pass.
        if (DetailChangeRequiresFullRulePass(changedColumns))
        {
            DetailRowCalculator.Apply(row, rules);
            return;
        }

        // Blank changed names are dropped. If none remain, no rule runs.
        var sourceSet = changedColumns.Where(s => !string.IsNullOrWhiteSpace(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (sourceSet.Count == 0)
            return;

        var applicable = rules.Where(r =>
            r.SourceColumns is not null
            && r.SourceColumns.Count > 0
            && r.SourceColumns.Any(s => sourceSet.Contains(s))).ToList();

        if (applicable.Count == 0)
            return;

        DetailRowCalculator.Apply(row, applicable);
    }

    /// <summary>
    /// Looks up each changed name in the detail schema, ignoring case. Names not found in the
    /// schema are skipped, and the method returns true as soon as one changed column's dropdown is
    /// named CongThucDropdownEditor.
    /// </summary>
    private bool DetailChangeRequiresFullRulePass(IReadOnlyCollection<string> changedColumns)
    {
        var defs = Schema?.Columns;
        if (defs is not { Count: > 0 } || changedColumns.Count == 0)
            return false;

        foreach (var name in changedColumns)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var def = defs.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (def is null)
                continue;

            // CongThuc pick column (partial recalc can leave derived values stale otherwise).
            if (string.Equals(def.Dropdown?.Name, "CongThucDropdownEditor", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the identity-based RuntimeHelpers.GetHashCode, not any overridden hash. The key of an
    /// edit cell therefore does not change while its row's values are edited, which keeps the
    /// editor component across renders.
    /// </summary>
    private static string EditCellKey(EntityRow row, EntityColumn column)
        => $"{RuntimeHelpers.GetHashCode(row)}|{column.Name}";

    private string? DetailEntityKey => Schema?.EntityKey;

    /// <summary>
    /// Name of the detail primary key column. Detail editing and navigation are turned off when it
    /// is blank.
    /// </summary>
    private string? DetailPrimaryKeyColumn => Schema?.GetPrimaryKeyColumn()?.Name;

    /// <summary>
    /// Requires a detail schema with a primary key column. It gates the row Edit menu item, the
    /// row-click preparation callback and the delete-and-save button.
    /// </summary>
    private bool CanEditDetails =>
        Schema is not null && !string.IsNullOrWhiteSpace(DetailPrimaryKeyColumn);

    /// <summary>
    /// Calculated rules and dropdown editors are keyed by the master entity, not the detail entity.
    /// </summary>
    private string? CalculatedRuleEntityKey => MasterSchema?.EntityKey;

    /// <summary>
    /// Null-forgiving access: the value goes straight to the stock readout without a null check
    /// here.
    /// </summary>
    private EntityRow MasterRow => EditContext?.Model!;

    private EntitySchema MasterSchema => EditContext?.MasterSchema!;

    /// <summary>
    /// Read again from the registry on each access. No master key gives an empty list, which makes
    /// every recalculation path return immediately.
    /// </summary>
    private IReadOnlyList<DetailCalculatedRule> CalculatedRules =>
        string.IsNullOrWhiteSpace(CalculatedRuleEntityKey)
            ? []
            : DetailCalculatedRuleRegistry.GetForEntityKey(CalculatedRuleEntityKey);

    [Inject] private IGridColumnProvider GridProvider { get; set; } = default!;
    /// <summary>
    /// Delete-and-save requires editable details, a DeleteRowAndSave handler and at least one
    /// selected row.
    /// </summary>
    private bool CanDeleteSelectedRow => CanEditDetails && DeleteRowAndSave.HasDelegate && _selectedRows.Count > 0;
    /// <summary>
    /// Needs both a detail entity key and a primary key column name; together with CanEditDetails
    /// it decides whether mobile cards show an Edit button.
    /// </summary>
    private bool CanNavigateToDetailEditor =>
        !string.IsNullOrWhiteSpace(DetailEntityKey) &&
        !string.IsNullOrWhiteSpace(DetailPrimaryKeyColumn);

    /// <summary>
    /// Stays true until the first OnParametersSetAsync has resolved columns, even if the parent's
    /// Loading flag is false.
    /// </summary>
    private bool IsLoading => Loading || !_columnsInitialLoadComplete;

    /// <summary>
    /// Navigates to the detail entity's edit route using the row's trimmed primary key value.
    /// Unsaved rows have a blank key and are skipped with only a debug log. The work is
    /// synchronous, so a completed task is returned.
    /// </summary>
    private Task StartEditDetailAsync(EntityRow detailRow)
    {
        if (string.IsNullOrWhiteSpace(DetailEntityKey) || string.IsNullOrWhiteSpace(DetailPrimaryKeyColumn))
        {
            Logger.LogDebug("Skip detail edit navigation: missing DetailEntityKey or DetailPrimaryKeyColumn.");
            return Task.CompletedTask;
        }

        var primaryKeyValue = detailRow.GetValue(DetailPrimaryKeyColumn).Trim();
        if (string.IsNullOrWhiteSpace(primaryKeyValue))
        {
            Logger.LogDebug("Skip detail edit navigation: empty PK value for column {PrimaryKeyColumn}.",
                DetailPrimaryKeyColumn);
            return Task.CompletedTask;
        }

        var routePrefix = ResolveRoutePrefix();
        Navigation.NavigateToEdit(
            routePrefix,
            DetailEntityKey,
            primaryKeyValue);

        return Task.CompletedTask;
    }

    /// <summary>
    /// MenuId wins, with leading and trailing slashes trimmed, so "/sales/" gives "sales".
    /// Otherwise the prefix is parsed from the current URI, and "bh" is used when that fails.
    /// </summary>
    private string ResolveRoutePrefix()
    {
        if (!string.IsNullOrWhiteSpace(MenuId))
            return MenuId.Trim('/');
        return MasterDetailNav.TryGetPrefixFromUri(Nav.Uri) ?? "bh";
    }

    /// <summary>
    /// Every row click updates the stock readout row. The DetailRowPreparing callback fires only
    /// when details are editable and the parent handles it.
    /// </summary>
    private async Task OnGridRowClickAsync(DataGridRowClickEventArgs<EntityRow> args)
    {
        _stockReadoutDetailRow = args.Item;

        var shouldOpenDetailEditor = CanEditDetails && DetailRowPreparing.HasDelegate && args.Item is not null;
        if (!shouldOpenDetailEditor)
            return;

        await DetailRowPreparing.InvokeAsync(args.Item!);
    }

    /// <summary>
    /// Checks both conditions again, because it is also reached through keyboard navigation and not
    /// only through the toolbar button, which is disabled under the same conditions.
    /// </summary>
    private async Task OnAddRowClickedAsync()
    {
        if (!CanAddRow || !AddRow.HasDelegate)
            return;
        await AddRow.InvokeAsync();
    }

    /// <summary>
    /// Attached only to numeric and text editors. Ctrl, Meta and Alt combinations are ignored. Up
    /// and Down move within the same column. Left and Right move to the adjacent editable cell only
    /// when the sydaraGridShouldMoveHorizontal JS check returns true for that key.
    /// </summary>
    private async Task OnCellKeyDownAsync(EntityRow row, EntityColumn column, KeyboardEventArgs args)
    {
        if (args.CtrlKey || args.MetaKey || args.AltKey)
            return;

        if (string.Equals(args.Key, "ArrowUp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(args.Key, "ArrowDown", StringComparison.OrdinalIgnoreCase))
        {
            await MoveFocusVerticalSameColumnAsync(row, column, string.Equals(args.Key, "ArrowDown", StringComparison.OrdinalIgnoreCase));
            return;
        }

        if ((string.Equals(args.Key, "ArrowLeft", StringComparison.OrdinalIgnoreCase)
             || string.Equals(args.Key, "ArrowRight", StringComparison.OrdinalIgnoreCase))
            && await JS.InvokeAsync<bool>("sydaraGridShouldMoveHorizontal", args.Key))
        {
            await MoveFocusToAdjacentCellAsync(row, column,
                string.Equals(args.Key, "ArrowRight", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Invoked from the grid host's key handler in JS to advance focus from the given cell.
    /// </summary>
    [JSInvokable]
    public Task HandleGridCellAdvanceFromJsAsync(string cellId, bool moveBackward) =>
        HandleGridCellAdvanceAsync(cellId, moveBackward);

    /// <summary>
    /// Parses a cell id of the form "rowIndex:ColumnName". For example, "2:SoLuong" means row 2,
    /// column SoLuong. Ids such as ":X" or "2:", a row index outside Rows, or a column that is not
    /// visible and editable are ignored. Valid ids go to the same Enter handling as a typed Enter.
    /// </summary>
    private async Task HandleGridCellAdvanceAsync(string cellId, bool moveBackward)
    {
        if (string.IsNullOrWhiteSpace(cellId))
            return;
        var sep = cellId.IndexOf(':');
        // The separator must follow at least one character and be followed by at least one, so
        // both parts are non-empty.
        if (sep <= 0 || sep >= cellId.Length - 1)
            return;
        if (!int.TryParse(cellId[..sep], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowIndex))
            return;
        var columnName = cellId[(sep + 1)..];
        if (rowIndex < 0 || rowIndex >= Rows.Count)
            return;

        var row = Rows[rowIndex];
        var column = VisibleColumns.FirstOrDefault(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
        if (column is null || !column.Editable)
            return;

        await HandleEnterPressedAsync(row, column, moveBackward);
    }

    /// <summary>
    /// True only for the last editable visible column of the row that is last in Rows by reference.
    /// Enter there appends a new row instead of moving focus.
    /// </summary>
    private bool IsTerminalEditableCell(EntityRow row, EntityColumn column)
    {
        if (!column.Editable)
            return false;
        if (Rows.Count == 0)
            return false;
        if (!ReferenceEquals(Rows[^1], row))
            return false;
        var lastEditable = GetLastEditableVisibleColumn();
        if (lastEditable is null)
            return false;
        return string.Equals(lastEditable.Name, column.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty id for a row that is not in Rows. Ids are position-based, so they shift
    /// when earlier rows are removed.
    /// </summary>
    private string GetGridCellId(EntityRow row, EntityColumn column)
    {
        var rowIndex = GetRowIndex(row);
        if (rowIndex < 0)
            return string.Empty;
        return $"{rowIndex}:{column.Name}";
    }

    /// <summary>
    /// Linear search by reference, so two rows with equal values are still told apart.
    /// </summary>
    private int GetRowIndex(EntityRow row)
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            if (ReferenceEquals(Rows[i], row))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Steps through editable visible columns only, so read-only columns are skipped, and it wraps
    /// across row boundaries. For example, with editable columns A, B, C and three rows, forward
    /// from row 0 column C focuses "1:A", and backward from row 1 column A focuses "0:C". Forward
    /// from the last cell or backward from the first does nothing. The JS focus result is not
    /// checked.
    /// </summary>
    private async Task MoveFocusToAdjacentCellAsync(EntityRow row, EntityColumn column, bool forward)
    {
        var editableVisible = VisibleColumns.Where(c => c.Editable).ToList();
        if (editableVisible.Count == 0 || Rows.Count == 0)
            return;

        var rowIndex = GetRowIndex(row);
        if (rowIndex < 0)
            return;

        var colIndex = editableVisible.FindIndex(c => string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase));
        if (colIndex < 0)
            return;

        var targetRow = rowIndex;
        var targetCol = colIndex;

        if (forward)
        {
            if (colIndex < editableVisible.Count - 1)
            {
                targetCol = colIndex + 1;
            }
            else if (rowIndex < Rows.Count - 1)
            {
                targetRow = rowIndex + 1;
                targetCol = 0;
            }
            else
            {
                return;
            }
        }
        else
        {
            if (colIndex > 0)
            {
                targetCol = colIndex - 1;
            }
            else if (rowIndex > 0)
            {
                targetRow = rowIndex - 1;
                targetCol = editableVisible.Count - 1;
            }
            else
            {
                return;
            }
        }

        var cellId = $"{targetRow}:{editableVisible[targetCol].Name}";
        await JS.InvokeAsync<bool>("sydaraGridFocusCell", cellId);
    }

    /// <summary>
    /// Enter moves backward one cell (Shift). Forward: jump to next editable column; from the last editable column on
    /// the last row, append a blank row and focus the first editable column of that row.
    /// </summary>
    private async Task HandleEnterPressedAsync(EntityRow row, EntityColumn column, bool moveBackward)
    {
        if (moveBackward)
        {
            await MoveFocusToAdjacentCellAsync(row, column, forward: false);
            return;
        }

        // Forward Enter on the final cell appends a row instead; in every other case focus moves
        // to the next editable cell.
        if (IsTerminalEditableCell(row, column))
        {
            await AddRowAndFocusFirstCellAsync();
            return;
        }

        await MoveFocusToAdjacentCellAsync(row, column, forward: true);
    }

    /// <summary>
    /// Asks the parent to add a row, then queues focus on the first editable column of the last
    /// index of Rows, read after AddRow returns. The requested render lets OnAfterRenderAsync apply
    /// the focus, retrying on later renders while the cell is not yet there.
    /// </summary>
    private async Task AddRowAndFocusFirstCellAsync()
    {
        if (!CanAddRow || !AddRow.HasDelegate)
            return;
        await OnAddRowClickedAsync();
        var firstEditable = GetFirstEditableVisibleColumn();
        if (firstEditable is null || Rows.Count == 0)
            return;
        _pendingFocusCellId = $"{Rows.Count - 1}:{firstEditable.Name}";
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses VisibleColumns order; null when no visible column is editable.
    /// </summary>
    private EntityColumn? GetFirstEditableVisibleColumn()
    {
        foreach (var c in VisibleColumns)
        {
            if (c.Editable)
                return c;
        }

        return null;
    }

    /// <summary>
    /// Moves up or down within the same column without wrapping. Read-only columns and moves past
    /// the first or last row do nothing.
    /// </summary>
    private async Task MoveFocusVerticalSameColumnAsync(EntityRow row, EntityColumn column, bool down)
    {
        if (!column.Editable || Rows.Count == 0)
            return;
        var rowIndex = GetRowIndex(row);
        if (rowIndex < 0)
            return;

        var targetIndex = down ? rowIndex + 1 : rowIndex - 1;
        if (targetIndex < 0 || targetIndex >= Rows.Count)
            return;

        var cellId = $"{targetIndex}:{column.Name}";
        await JS.InvokeAsync<bool>("sydaraGridFocusCell", cellId);
    }

    /// <summary>
    /// Scans from the end so the rightmost editable visible column is found.
    /// </summary>
    private EntityColumn? GetLastEditableVisibleColumn()
    {
        for (var i = VisibleColumns.Count - 1; i >= 0; i--)
        {
            var column = VisibleColumns[i];
            if (column.Editable)
                return column;
        }

        return null;
    }

    /// <summary>
    /// Asks for confirmation with the delete-and-save message. Only the first row enumerated from
    /// the selection is passed to the parent, and the selection is cleared before the callback
    /// runs.
    /// </summary>
    private async Task OnDeleteSelectedRowAndSaveAsync()
    {
        if (_selectedRows.Count == 0 || !DeleteRowAndSave.HasDelegate)
            return;
        // delete and save args = row selected
        if (!await ConfirmDeleteDetailRowAsync(includesSaveAfter: true))
            return;
        var selectedRow = _selectedRows.First();
        _selectedRows.Clear();
        await DeleteRowAndSave.InvokeAsync(selectedRow);
    }

    /// <summary>
    /// Per-row delete from the menu or a mobile card. It needs a DeleteRow handler and a confirmed
    /// dialog, and unlike the empty-row cleanup it always asks first.
    /// </summary>
    private async Task OnDeleteRowClickedAsync(EntityRow row)
    {
        if (!DeleteRow.HasDelegate)
            return;
        if (!await ConfirmDeleteDetailRowAsync(includesSaveAfter: false))
            return;
        await DeleteRow.InvokeAsync(row);
    }

    /// <summary>
    /// The message text depends on whether a save follows. No "no" button is shown, only Delete and
    /// Cancel, and a dismissed dialog returns null, which is treated as false.
    /// </summary>
    private async Task<bool> ConfirmDeleteDetailRowAsync(bool includesSaveAfter)
    {
        var message = includesSaveAfter
            ? L["Shared_Msg_ConfirmDeleteAndSave"]
            : L["Shared_Msg_ConfirmDeleteOnly"];

        var result = await DialogService.ShowMessageBoxAsync(
            title: L["Shared_Msg_ConfirmDelete"],
            message: message,
            yesText: L["Shared_Button_Delete"],
            noText: null,
            cancelText: L["Shared_Button_Cancel"]);

        return result.GetValueOrDefault();
    }

    /// <summary>
    /// Does nothing when the parent has no RowChanged handler; the inline edit handlers discard
    /// this task, while save and defaults await it.
    /// </summary>
    private async Task NotifyRowChangedAsync(EntityRow row)
    {
        if (!RowChanged.HasDelegate)
            return;
        await RowChanged.InvokeAsync(row);
    }

    /// <summary>
    /// Detaches the JS handler only if the attach succeeded. Exceptions are swallowed, since the JS
    /// side may already be gone. The .NET reference is disposed in every case.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_gridNavAttached)
        {
            try
            {
                await JS.InvokeVoidAsync("sydaraGridDetachCellKeyNav", _gridDesktopHostId);
            }
            catch
            {
                // Host unloading / circuit teardown
            }
        }

        _gridNavDotNetRef?.Dispose();
    }

    /// <summary>
    /// Layout: a stack with the stock readout, the desktop grid hidden at SmAndDown, the mobile
    /// view hidden at MdAndUp, and the toolbar; then an optional error alert and the popup styles.
    /// Sequence numbers restart inside each nested fragment because each fragment has its own
    /// builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DetailLineOnHandStockReadout>(0);
            content.AddComponentParameter(1, "SelectedDetailRow", _stockReadoutDetailRow);
            content.AddComponentParameter(2, "MasterRow", MasterRow);
            content.AddComponentParameter(3, "MasterSchema", MasterSchema);
            content.AddComponentParameter(4, "HideWhileLoading", IsLoading);
            content.CloseComponent();

            content.OpenComponent<MudHidden>(5);
            content.AddComponentParameter(6, "Breakpoint", Breakpoint.SmAndDown);
            content.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildDesktopGrid);
            content.CloseComponent();

            content.OpenComponent<MudHidden>(8);
            content.AddComponentParameter(9, "Breakpoint", Breakpoint.MdAndUp);
            content.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildMobileView);
            content.CloseComponent();

            content.AddContent(11, GridToolbar());
        }));
        builder.CloseComponent();

        // Sits outside the stack, so the error shows below the toolbar.
        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "ChildContent", TextFragment(Error));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(6, MobileEditPopupStyles);
    }

    /// <summary>
    /// Wraps plain text as a render fragment; a null text renders nothing.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Spinner with the localized loading text, used in both the desktop and mobile views while
    /// IsLoading is true.
    /// </summary>
    private RenderFragment LoadingPaper(string paperClass) => builder =>
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", paperClass);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(2, "Justify", Justify.Center);
            paper.AddComponentParameter(3, "Spacing", 2);
            paper.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudProgressCircular>(0);
                stack.AddComponentParameter(1, "Indeterminate", true);
                stack.AddComponentParameter(2, "Color", Color.Primary);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(3);
                stack.AddComponentParameter(4, "Typo", Typo.body2);
                stack.AddComponentParameter(5, "Color", Color.Secondary);
                stack.AddComponentParameter(6, "ChildContent", TextFragment(L["MasterDetailEdit_LoadingDetailRows"]));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment NoDetailRowsText() => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddComponentParameter(2, "Align", Align.Center);
        builder.AddComponentParameter(3, "Color", Color.Secondary);
        builder.AddComponentParameter(4, "ChildContent", TextFragment(L["Shared_Grid_NoDetailRows"]));
        builder.CloseComponent();
    };

    /// <summary>
    /// Shows Yes or No as a small filled chip, green when on; a null class leaves the Class
    /// parameter unset.
    /// </summary>
    private RenderFragment BoolChip(bool on, string? chipClass) => builder =>
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Color", on ? Color.Success : Color.Default);
        builder.AddComponentParameter(3, "Variant", Variant.Filled);
        if (chipClass is not null)
            builder.AddComponentParameter(4, "Class", chipClass);
        builder.AddComponentParameter(5, "ChildContent", TextFragment(on ? L["Shared_Label_Yes"] : L["Shared_Label_No"]));
        builder.CloseComponent();
    };

    /// <summary>
    /// The host div with the unique id renders even while loading, so the JS key-navigation attach
    /// always has its target element. The visibility dialog and the data grid appear only after
    /// loading finishes.
    /// </summary>
    private void BuildDesktopGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _gridDesktopHostId);
        builder.AddAttribute(2, "class", "entity-detail-datagrid");
        if (IsLoading)
        {
            builder.AddContent(3, LoadingPaper("pa-6"));
        }
        else
        {
            builder.OpenComponent<ColumnVisibilityMenuDialog>(4);
            builder.AddComponentParameter(5, "Schema", Schema);
            builder.AddComponentParameter(6, "GridKey", Schema?.LangKey);
            builder.AddComponentParameter(7, "Rows", Rows);
            builder.AddComponentParameter(8, "OnColumnsChanged", EventCallback.Factory.Create(this, ReloadDetailGridColumnsAsync));
            // Keyed by LangKey, so a different detail grid gets a new dialog instance instead of
            // reusing the old one's state.
            builder.SetKey("colvis-detail:" + Schema?.LangKey);
            builder.AddComponentReferenceCapture(9, value => _columnVisibilityDialog = (ColumnVisibilityMenuDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<MudDataGrid<EntityRow>>(10);
            builder.AddComponentParameter(11, "Items", Rows);
            builder.AddComponentParameter(12, "Dense", true);
            builder.AddComponentParameter(13, "Hover", true);
            builder.AddComponentParameter(14, "Striped", false);
            builder.AddComponentParameter(15, "ColumnResizeMode", ResizeMode.Column);
            builder.AddComponentParameter(16, "ReadOnly", false);
            builder.AddComponentParameter(17, "Bordered", true);
            builder.AddComponentParameter(18, "FixedHeader", true);
            builder.AddComponentParameter(19, "EditMode", DataGridEditMode.Cell);
            // Cell edit mode triggered by a row click: clicking a row switches its cells to the
            // EditTemplate produced by EditCell.
            builder.AddComponentParameter(20, "EditTrigger", DataGridEditTrigger.OnRowClick);
            builder.AddComponentParameter(21, "RowClick",
                EventCallback.Factory.Create<DataGridRowClickEventArgs<EntityRow>>(this, OnGridRowClickAsync));
            builder.AddComponentParameter(22, "MultiSelection", true);
            builder.AddComponentParameter(23, "SelectOnRowClick", true);
            builder.AddComponentParameter(24, "SortMode", SortMode.Single);
            builder.AddComponentParameter(25, "SelectedItems", _selectedRows);
            builder.AddComponentParameter(26, "SelectedItemsChanged",
                EventCallback.Factory.Create<HashSet<EntityRow>>(this, value => _selectedRows = value));
            builder.AddComponentParameter(27, "Columns", (RenderFragment)BuildGridColumns);
            builder.AddComponentParameter(28, "NoRecordsContent", NoDetailRowsText());
            // Entity key, visible column names and ItemsRevision together form the grid's key. A
            // change to any of them discards the grid instance and builds a new one with fresh
            // sort and edit state.
            builder.SetKey($"mdgpnl:{Schema?.EntityKey}:{string.Join(",", VisibleColumns.Select(c => c.Name))}:r{ItemsRevision}");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// One template column per visible column, each with a header, a display template and an edit
    /// template, followed by a trailing read-only actions column.
    /// </summary>
    private void BuildGridColumns(RenderTreeBuilder builder)
    {
        foreach (var c in VisibleColumns)
        {
            builder.OpenComponent<TemplateColumn<EntityRow>>(0);
            builder.AddComponentParameter(1, "CellClass", "entity-td-compact");
            builder.AddComponentParameter(2, "Editable", c.Editable);
            builder.AddComponentParameter(3, "HeaderTemplate",
                (RenderFragment<HeaderContext<EntityRow>>)(_ => ColumnHeader(c)));
            builder.AddComponentParameter(4, "CellTemplate",
                (RenderFragment<CellContext<EntityRow>>)(context => DisplayCell(context.Item, c)));
            builder.AddComponentParameter(5, "EditTemplate",
                (RenderFragment<CellContext<EntityRow>>)(context => EditCell(context.Item, c)));
            builder.CloseComponent();
        }

        builder.OpenComponent<TemplateColumn<EntityRow>>(6);
        builder.AddComponentParameter(7, "CellClass", "entity-td-compact entity-td-actions");
        builder.AddComponentParameter(8, "Editable", false);
        builder.AddComponentParameter(9, "HeaderTemplate",
            (RenderFragment<HeaderContext<EntityRow>>)(_ => ActionsHeader()));
        builder.AddComponentParameter(10, "CellTemplate",
            (RenderFragment<CellContext<EntityRow>>)(context => RowActionsMenu(context.Item)));
        builder.CloseComponent();
    }

    private RenderFragment ColumnHeader(EntityColumn column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", GetColumnMinWidthStyle(column));
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.button);
        builder.AddComponentParameter(4, "Class", "font-weight-bold");
        builder.AddComponentParameter(5, "ChildContent", TextFragment(GetHeaderLabel(column.Name)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// Boolean columns render as chips; all other values are formatted with the column's Format in
    /// the current UI culture.
    /// </summary>
    private RenderFragment CellValue(EntityRow row, EntityColumn column) => builder =>
    {
        if (EntityFormColumns.IsBoolColumn(column))
        {
            builder.AddContent(0, BoolChip(row.GetBool(column.Name, false), "entity-chip-compact"));
            return;
        }

        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "entity-cell-plain");
        builder.AddContent(3, row.FormatDisplay(column, column.Format, CultureInfo.CurrentCulture));
        builder.CloseElement();
    };

    private RenderFragment DisplayCell(EntityRow row, EntityColumn column) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", GetColumnMinWidthStyle(column));
        builder.AddContent(2, CellValue(row, column));
        builder.CloseElement();
    };

    /// <summary>
    /// The data-sydara-grid-cell attribute carries the "rowIndex:ColumnName" id used by the JS
    /// focus and navigation calls. Editor choice goes in order: read-only value, switch, dropdown,
    /// numeric, color, text. Only the numeric and text editors receive OnKeyDown for arrow
    /// navigation.
    /// </summary>
    private RenderFragment EditCell(EntityRow row, EntityColumn c) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-sydara-grid-cell", GetGridCellId(row, c));
        builder.AddAttribute(2, "style", GetColumnMinWidthStyle(c));
        builder.SetKey(EditCellKey(row, c));

        if (!c.Editable)
        {
            builder.AddContent(3, CellValue(row, c));
        }
        else if (EntityFormColumns.IsBoolColumn(c))
        {
            builder.OpenComponent<MudSwitch<bool>>(4);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "Value", row.GetBool(c.Name, false));
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => OnBoolChanged(row, c, v)));
            builder.AddComponentParameter(8, "Disabled", false);
            builder.CloseComponent();
        }
        else if (IsDropdownEditor(c))
        {
            builder.OpenComponent<ColumnDropdownEditor>(9);
            builder.AddComponentParameter(10, "Column", c);
            builder.AddComponentParameter(11, "UseGridDropdown", true);
            builder.AddComponentParameter(12, "Label", "");
            builder.AddComponentParameter(13, "Value", row.GetValue(c.Name, ""));
            builder.AddComponentParameter(14, "MaBG", GetMaBGForEditor(row));
            builder.AddComponentParameter(15, "MaKH", MaKH);
            builder.AddComponentParameter(16, "CalculatedRuleEntityKey", CalculatedRuleEntityKey);
            builder.AddComponentParameter(17, "AllOptions", GetDropdownAllOptionsForRow(row, c));
            // A typed value goes through OnTextChanged, while a picked option goes through
            // OnDropdownSelected, which also reruns rules sourced on GiaBan.
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnTextChanged(row, c, v)));
            builder.AddComponentParameter(19, "SelectedOptionChanged",
                EventCallback.Factory.Create<DropdownEditorOption>(this, o => OnDropdownSelected(row, c, o)));
            builder.AddComponentParameter(20, "BindColumnsChanged",
                EventCallback.Factory.Create<IReadOnlyDictionary<string, object?>>(this, m => OnCustomColumnsChanged(row, m)));
            builder.AddComponentParameter(21, "Disabled", IsDvtBlockedUntilHangSelected(row, c));
            builder.AddComponentParameter(22, "Class", "mud-width-full");
            builder.AddComponentParameter(23, "Variant", Variant.Outlined);
            builder.CloseComponent();
        }
        else if (IsNumberEditor(c))
        {
            builder.OpenComponent<MudNumericField<decimal?>>(24);
            builder.AddComponentParameter(25, "Margin", Margin.Dense);
            builder.AddComponentParameter(26, "Variant", Variant.Outlined);
            builder.AddComponentParameter(27, "Culture", CultureInfo.CurrentCulture);
            // N0 shows whole numbers with the current culture's digit grouping, but the stored
            // value comes from the decimal ValueChanged and is not rounded here.
            builder.AddComponentParameter(28, "Format", "N0");
            builder.AddComponentParameter(29, "HideSpinButtons", true);
            builder.AddComponentParameter(30, "Value", row.GetDecimal(c.Name));
            builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => OnNumberChanged(row, c, v)));
            builder.AddComponentParameter(32, "OnKeyDown",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnCellKeyDownAsync(row, c, e)));
            builder.AddComponentParameter(33, "Disabled", false);
            builder.CloseComponent();
        }
        else if (IsColorEditor(c))
        {
            builder.OpenComponent<ColorEditor>(34);
            builder.AddComponentParameter(35, "Value", row.GetValue(c.Name, ""));
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnTextChanged(row, c, v)));
            builder.AddComponentParameter(37, "Disabled", false);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(38);
            builder.AddComponentParameter(39, "Margin", Margin.Dense);
            builder.AddComponentParameter(40, "Variant", Variant.Outlined);
            builder.AddComponentParameter(41, "Value", row.GetValue(c.Name, ""));
            builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnTextChanged(row, c, v)));
            builder.AddComponentParameter(43, "OnKeyDown",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnCellKeyDownAsync(row, c, e)));
            builder.AddComponentParameter(44, "Disabled", false);
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    private RenderFragment ActionsHeader() => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.FlexEnd);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<ColumnVisibilityMenuButton>(0);
            stack.AddComponentParameter(1, "OnOpen", EventCallback.Factory.Create(this, OpenColumnVisibilityMenuAsync));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Edit appears only when CanEditDetails is true and navigates away to the detail editor.
    /// Delete appears only when the parent handles DeleteRow.
    /// </summary>
    private RenderFragment RowActionsMenu(EntityRow row) => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 0);
        builder.AddComponentParameter(3, "Justify", Justify.FlexEnd);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudMenu>(0);
            stack.AddComponentParameter(1, "Icon", Icons.Material.Filled.MoreVert);
            stack.AddComponentParameter(2, "AnchorOrigin", Origin.BottomRight);
            stack.AddComponentParameter(3, "ChildContent", (RenderFragment)(menu =>
            {
                if (CanEditDetails)
                {
                    menu.OpenComponent<MudMenuItem>(0);
                    menu.AddComponentParameter(1, "Icon", Icons.Material.Filled.Edit);
                    menu.AddComponentParameter(2, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditDetailAsync(row)));
                    menu.AddComponentParameter(3, "ChildContent", TextFragment("Edit"));
                    menu.CloseComponent();
                }

                if (DeleteRow.HasDelegate)
                {
                    menu.OpenComponent<MudMenuItem>(4);
                    menu.AddComponentParameter(5, "Icon", Icons.Material.Filled.Delete);
                    menu.AddComponentParameter(6, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteRowClickedAsync(row)));
                    menu.AddComponentParameter(7, "ChildContent", TextFragment("Delete"));
                    menu.CloseComponent();
                }
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Loading, then the empty-state text, then one card per row. The popup is rendered inside this
    /// view, so it appears only at the small breakpoints.
    /// </summary>
    private void BuildMobileView(RenderTreeBuilder builder)
    {
        if (IsLoading)
        {
            builder.AddContent(0, LoadingPaper("pa-6 entity-mobile-card"));
        }
        else if (Rows.Count == 0)
        {
            builder.AddContent(1, NoDetailRowsText());
        }
        else
        {
            builder.OpenComponent<MudStack>(2);
            builder.AddComponentParameter(3, "Spacing", 2);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var row in Rows)
                    list.AddContent(0, MobileRowCard(row));
            }));
            builder.CloseComponent();
        }

        if (_mobileEditPopupOpen && _mobileEditDraftRow is not null)
            builder.AddContent(5, MobileEditPopup(_mobileEditDraftRow));
    }

    /// <summary>
    /// Card with a label and value line for each visible column. Its Edit button opens the draft
    /// popup and does not navigate; it appears when either CanEditDetails or
    /// CanNavigateToDetailEditor holds.
    /// </summary>
    private RenderFragment MobileRowCard(EntityRow row) => builder =>
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-3 entity-mobile-card");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 1);
            paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
            {
                foreach (var c in VisibleColumns)
                {
                    card.OpenElement(0, "div");
                    card.AddAttribute(1, "class", "entity-mobile-card__row");

                    card.OpenElement(2, "div");
                    card.AddAttribute(3, "class", "entity-mobile-card__label");
                    card.AddContent(4, GetHeaderLabel(c.Name));
                    card.CloseElement();

                    card.OpenElement(5, "div");
                    card.AddAttribute(6, "class", "entity-mobile-card__value");
                    if (EntityFormColumns.IsBoolColumn(c))
                    {
                        card.AddContent(7, BoolChip(row.GetBool(c.Name, false), null));
                    }
                    else
                    {
                        card.OpenComponent<MudText>(8);
                        card.AddComponentParameter(9, "Typo", Typo.body2);
                        card.AddComponentParameter(10, "ChildContent",
                            TextFragment(row.FormatDisplay(c, c.Format, CultureInfo.CurrentCulture)));
                        card.CloseComponent();
                    }
                    card.CloseElement();

                    card.CloseElement();
                }

                card.OpenComponent<MudStack>(11);
                card.AddComponentParameter(12, "Row", true);
                card.AddComponentParameter(13, "Justify", Justify.FlexEnd);
                card.AddComponentParameter(14, "Spacing", 1);
                card.AddComponentParameter(15, "Class", "pt-1");
                card.AddComponentParameter(16, "ChildContent", (RenderFragment)(actions =>
                {
                    if (CanEditDetails || CanNavigateToDetailEditor)
                    {
                        actions.OpenComponent<MudButton>(0);
                        actions.AddComponentParameter(1, "Variant", Variant.Text);
                        actions.AddComponentParameter(2, "StartIcon", Icons.Material.Filled.Edit);
                        actions.AddComponentParameter(3, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMobileEditPopup(row)));
                        actions.AddComponentParameter(4, "ChildContent", TextFragment(L["Shared_Button_Edit"]));
                        actions.CloseComponent();
                    }

                    if (DeleteRow.HasDelegate)
                    {
                        actions.OpenComponent<MudButton>(5);
                        actions.AddComponentParameter(6, "Variant", Variant.Text);
                        actions.AddComponentParameter(7, "Color", Color.Error);
                        actions.AddComponentParameter(8, "StartIcon", Icons.Material.Filled.Delete);
                        actions.AddComponentParameter(9, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteRowClickedAsync(row)));
                        actions.AddComponentParameter(10, "ChildContent", TextFragment(L["Shared_Button_Delete"]));
                        actions.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Clicking the backdrop closes the popup and discards the draft. The paper below stops click
    /// propagation so clicks inside the form do not reach the backdrop.
    /// </summary>
    private RenderFragment MobileEditPopup(EntityRow draft) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "entity-mobile-edit-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMobileEditPopup));

        builder.OpenComponent<MudPaper>(3);
        builder.AddComponentParameter(4, "Class", "pa-4 entity-mobile-edit-popup");
        builder.AddComponentParameter(5, "Outlined", true);
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudText>(0);
                form.AddComponentParameter(1, "Typo", Typo.h6);
                form.AddComponentParameter(2, "ChildContent", TextFragment(L["Shared_Button_Edit"]));
                form.CloseComponent();

                foreach (var c in VisibleColumns)
                {
                    form.OpenComponent<MudStack>(3);
                    form.AddComponentParameter(4, "Spacing", 1);
                    form.AddComponentParameter(5, "ChildContent", MobileDraftField(draft, c));
                    form.CloseComponent();
                }

                form.OpenComponent<MudStack>(6);
                form.AddComponentParameter(7, "Row", true);
                form.AddComponentParameter(8, "Justify", Justify.FlexEnd);
                form.AddComponentParameter(9, "Spacing", 1);
                form.AddComponentParameter(10, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<MudButton>(0);
                    buttons.AddComponentParameter(1, "Variant", Variant.Text);
                    buttons.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMobileEditPopup));
                    buttons.AddComponentParameter(3, "ChildContent", TextFragment(L["Shared_Button_Cancel"]));
                    buttons.CloseComponent();

                    buttons.OpenComponent<MudButton>(4);
                    buttons.AddComponentParameter(5, "Variant", Variant.Filled);
                    buttons.AddComponentParameter(6, "Color", Color.Primary);
                    buttons.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveMobileEditPopupAsync));
                    buttons.AddComponentParameter(8, "ChildContent", TextFragment(L["Shared_Button_Save"]));
                    buttons.CloseComponent();
                }));
                form.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// Same editor order as EditCell but without a color branch, so color columns get a text field
    /// here. Read-only columns are shown disabled instead of as plain text.
    /// </summary>
    private RenderFragment MobileDraftField(EntityRow draft, EntityColumn c) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.button);
        builder.AddComponentParameter(2, "ChildContent", TextFragment(GetHeaderLabel(c.Name)));
        builder.CloseComponent();

        if (EntityFormColumns.IsBoolColumn(c))
        {
            builder.OpenComponent<MudSwitch<bool>>(3);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.AddComponentParameter(5, "Value", draft.GetBool(c.Name, false));
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => OnMobileDraftBoolChanged(c, v)));
            builder.AddComponentParameter(7, "Disabled", !c.Editable);
            builder.CloseComponent();
            return;
        }

        if (IsDropdownEditor(c))
        {
            builder.OpenComponent<ColumnDropdownEditor>(8);
            builder.AddComponentParameter(9, "Column", c);
            builder.AddComponentParameter(10, "UseGridDropdown", true);
            builder.AddComponentParameter(11, "Label", "");
            builder.AddComponentParameter(12, "Value", draft.GetValue(c.Name, ""));
            builder.AddComponentParameter(13, "MaBG", GetMaBGForEditor(draft));
            builder.AddComponentParameter(14, "MaKH", MaKH);
            builder.AddComponentParameter(15, "CalculatedRuleEntityKey", CalculatedRuleEntityKey);
            builder.AddComponentParameter(16, "AllOptions", GetDropdownAllOptionsForRow(draft, c));
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnMobileDraftTextChanged(c, v)));
            builder.AddComponentParameter(18, "SelectedOptionChanged",
                EventCallback.Factory.Create<DropdownEditorOption>(this, o => OnMobileDraftDropdownSelected(c, o)));
            builder.AddComponentParameter(19, "BindColumnsChanged",
                EventCallback.Factory.Create<IReadOnlyDictionary<string, object?>>(this, OnMobileDraftCustomColumnsChanged));
            builder.AddComponentParameter(20, "Disabled", GetMobileDraftDropdownDisabled(c));
            builder.AddComponentParameter(21, "Class", "mud-width-full");
            builder.AddComponentParameter(22, "Variant", Variant.Outlined);
            builder.CloseComponent();
            return;
        }

        if (IsNumberEditor(c))
        {
            builder.OpenComponent<MudNumericField<decimal?>>(23);
            builder.AddComponentParameter(24, "Margin", Margin.Dense);
            builder.AddComponentParameter(25, "Variant", Variant.Outlined);
            builder.AddComponentParameter(26, "Culture", CultureInfo.CurrentCulture);
            builder.AddComponentParameter(27, "Format", "N0");
            builder.AddComponentParameter(28, "HideSpinButtons", true);
            builder.AddComponentParameter(29, "Value", draft.GetDecimal(c.Name));
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => OnMobileDraftNumberChanged(c, v)));
            builder.AddComponentParameter(31, "Disabled", !c.Editable);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTextField<string>>(32);
        builder.AddComponentParameter(33, "Margin", Margin.Dense);
        builder.AddComponentParameter(34, "Variant", Variant.Outlined);
        builder.AddComponentParameter(35, "Value", draft.GetValue(c.Name, ""));
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnMobileDraftTextChanged(c, v)));
        builder.AddComponentParameter(37, "Disabled", !c.Editable);
        builder.CloseComponent();
    };

    /// <summary>
    /// Add is disabled when rows cannot be added or while loading. Delete-selected stays disabled
    /// unless CanDeleteSelectedRow holds and loading has finished.
    /// </summary>
    private RenderFragment GridToolbar() => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.FlexStart);
        builder.AddComponentParameter(3, "Spacing", 1);
        builder.AddComponentParameter(4, "Class", "pt-1");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudButton>(0);
            toolbar.AddComponentParameter(1, "Variant", Variant.Outlined);
            toolbar.AddComponentParameter(2, "Color", Color.Primary);
            toolbar.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Add);
            toolbar.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddRowClickedAsync));
            toolbar.AddComponentParameter(5, "Disabled", !CanAddRow || IsLoading);
            toolbar.AddComponentParameter(6, "ChildContent", TextFragment(L["Shared_Grid_Button_AddRow"]));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudButton>(7);
            toolbar.AddComponentParameter(8, "Variant", Variant.Outlined);
            toolbar.AddComponentParameter(9, "Color", Color.Error);
            toolbar.AddComponentParameter(10, "StartIcon", Icons.Material.Outlined.Delete);
            toolbar.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteSelectedRowAndSaveAsync));
            toolbar.AddComponentParameter(12, "Disabled", !CanDeleteSelectedRow || IsLoading);
            toolbar.AddComponentParameter(13, "ChildContent", TextFragment(L["Shared_Grid_Button_DeleteRow"]));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
    };
}
