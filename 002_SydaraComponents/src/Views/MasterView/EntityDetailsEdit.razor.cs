/*
 * A Blazor editor for one master record and its detail lines. On each parameter change it loads
 * the schema and, in edit mode, the stored master row plus its detail rows; in create mode it
 * builds a blank draft. The draft lives in `_model` and `_detailRows`, and every edit updates
 * master totals locally without touching the database. SaveAsync writes the master first, then
 * inserts or updates each detail row, then optionally posts the document, queues email, runs the
 * host callback and writes the audit. A load-session counter discards results from loads that a
 * newer navigation has overtaken. A navigation guard asks before leaving with unsaved edits.
 * Public draft accessors and merge methods let a host page read the draft or push imports and
 * promotions into it.
 */
using System.Data.Common;
using System.Globalization;
using Sydara.BanHang;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Shared.Forms;
using Sydara.Email;
using Sydara.Audit;
using Sydara.Services;
using Sydara.Initialize;
using Sydara.Schema;
using Sydara.Settings;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Sydara.Components.Views.MasterView;

public partial class EntityDetailsEdit : ComponentBase, IDisposable
{
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    /// <summary>
    /// Reads and writes both the master and the detail rows, including paged detail listing, the
    /// system-flag lookup and posting (`InvokeGhiSoAsync`).
    /// </summary>
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    /// <summary>Persists category rows from the quick-edit dialog.</summary>
    [Inject] private EntityRepository CategoryEntityRepository { get; set; } = default!;
    /// <summary>
    /// Passed through to the aggregate evaluator, the runtime column loaders, the stock guard and
    /// the default MaBG lookup; this component never queries it directly.
    /// </summary>
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private ILogger<EntityDetailsEdit> Logger { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IFormProvider FormProvider { get; set; } = default!;
    [Inject] private IAuditLogWriter AuditLogWriter { get; set; } = default!;
    [Inject] private IEmailNotificationQueue EmailNotificationQueue { get; set; } = default!;
    [Inject] private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;
    /// <summary>
    /// Holds prefill payloads addressed by the `prefill` query value; ApplyCreatePrefillFromQuery
    /// fetches the payload with TakePayload.
    /// </summary>
    [Inject] private EntityRowPrefillStore PrefillStore { get; set; } = default!;

    /// <summary>
    /// Resolved to a schema in OnParametersSetAsync, and part of the load signature, so changing it
    /// forces a full reload.
    /// </summary>
    [Parameter] public string EntityKey { get; set; } = "";
    /// <summary>
    /// A blank or whitespace value puts the editor in create mode; otherwise the trimmed value is
    /// the master key to load.
    /// </summary>
    [Parameter] public string? PrimaryKey { get; set; }

    /// <summary>Fallback route prefix (for example <c>"bh"</c>) used when none can be derived from <see cref="Nav"/> <c>Uri</c> via <see cref="MasterDetailNav.TryGetPrefixFromUri"/>.</summary>
    [Parameter]
    public string MasterDetailRoutePrefix { get; set; } = "bh";

    /// <summary>
    /// Resolution order: a prefix parsed from the current URI, then the trimmed parameter, then
    /// `"bh"` when the parameter is blank. For example, with no prefix in the URI and the parameter
    /// set to `" xy "`, the result is `"xy"`.
    /// </summary>
    private string RoutePrefix
    {
        get
        {
            if (MasterDetailNav.TryGetPrefixFromUri(Nav.Uri) is { } fromUri)
                return fromUri;
            if (!string.IsNullOrWhiteSpace(MasterDetailRoutePrefix))
                return MasterDetailRoutePrefix.Trim();
            return "bh";
        }
    }

    /// <summary>
    /// Both the schema and the draft model exist only after a load succeeds; the public draft
    /// accessors return empty results until then.
    /// </summary>
    private bool IsMasterReady => _masterSchema != null && _model != null;

    /// <summary>
    /// Builds a new context on each read, but `Model` refers to the live draft, so a handler that
    /// changes it changes the editor's data. Returns null before a load has completed.
    /// </summary>
    private EntityEditContext? CurrentEditContext
    {
        get
        {
            if (_model == null || _masterSchema == null)
                return null;

            return new EntityEditContext
            {
                Model = _model,
                MasterSchema = _masterSchema,
                DetailSchema = _detailSchema,
                IsCreate = _isCreate
            };
        }
    }

    /// <summary>Menu id passed to the detail grid and to the save context.</summary>
    [Parameter] public string? MenuId { get; set; }

    /// <summary>
    /// Extra toolbar actions for list menu pivots that need custom buttons on <see cref="EntityDetailsEdit"/>.
    /// </summary>
    [Parameter]
    public IReadOnlyList<EntityMenuAction>? ExtraMenuActions { get; set; }

    /// <summary>Extra “New…” splitter items from menu pivots.</summary>
    [Parameter]
    public IReadOnlyList<EntityMenuAction>? NewMenuActions { get; set; }

    /// <summary>
    /// Invoked with the current <see cref="EntityEditContext"/> after master-level interactions.
    /// </summary>
    [Parameter] public EventCallback<EntityEditContext> OnMasterInteractionAsync { get; set; } 

    /// <summary>Invoked after a successful save using the same context as toolbar <see cref="ExtraMenuActions"/> handlers.</summary>
    [Parameter]
    public EventCallback<MasterEntitySaveContext> OnAfterSaveAsync { get; set; }

    /// <summary>
    /// Passed to the toolbar for master export.
    /// </summary>
    [Parameter] public EventCallback<MasterExportContext> OnMasterExportAsync { get; set; } 

    /// <summary>
    /// The editor replaces this reference (often with `ToList()`) after structural changes, so the
    /// detail grid sees a new list instance.
    /// </summary>
    private List<EntityRow> _detailRows = new();
    /// <summary>
    /// Looked up by entity key on each load and run by DetailRowCalculator on every row this
    /// component builds or re-discounts.
    /// </summary>
    private IReadOnlyList<DetailCalculatedRule> DetailCalculatedRules { get; set; } = Array.Empty<DetailCalculatedRule>();

    /// <summary>
    /// Set to the same object as `_masterSchema` during load; this field supplies Detail,
    /// DetailForeignKeyColumn, the aggregate definitions and the parameter name for the detail
    /// query.
    /// </summary>
    private EntitySchema? _schema;
    private EntitySchema? _masterSchema;
    /// <summary>
    /// Per-column display metadata for the master form, replaced on each load by
    /// LoadMasterFormI18nAsync; lookups ignore case.
    /// </summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _masterFormI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    protected EntityRow? _model;
    /// <summary>
    /// Fixed for the life of a load: true when PrimaryKey is blank.
    /// </summary>
    private bool _isCreate;
    /// <summary>
    /// Set after the master insert succeeds in a create save and cleared only after the whole save
    /// succeeds. A save that fails after the insert therefore updates that row on the next attempt
    /// instead of inserting it again.
    /// </summary>
    private bool _masterInserted;
    /// <summary>
    /// Holds the load or save failure message. ConfirmLeaveNavigateAsync relies on it being empty
    /// to decide that a save succeeded.
    /// </summary>
    private string? _error;
    private EntitySchema? _detailSchema;
    /// <summary>
    /// A counter the detail grid can watch; BumpDetailGridRevision increments it whenever rows are
    /// replaced wholesale, and each load resets it to 0.
    /// </summary>
    private int _detailGridRevision;
    private string? _detailError;
    private string? _detailPkName; // Primary column name of detail schema
    /// <summary>
    /// Gates the navigation guard. Edits set it; a successful save or a Discard choice clears it.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// Fallback price-list code when the master row has no MaBG of its own; it is null if
    /// resolution timed out or failed.
    /// </summary>
    private string? _defaultMaBG;
    private bool _detailRowsLoading;
    /// <summary>
    /// Incremented at the start of every load. Async work captures the value and drops its result
    /// when the counter has moved on, so a slow earlier load cannot overwrite a newer one.
    /// </summary>
    private int _detailLoadSession;
    /// <summary>
    /// Upper bound passed to ResolveDefaultMaBGAsync. A timeout produces a null default rather than
    /// a failed load.
    /// </summary>
    private static readonly TimeSpan ResolveDefaultMaBgTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Held from the first render until Dispose so the guard stops receiving navigation events
    /// after the component is gone.
    /// </summary>
    private IDisposable? _locationChangingRegistration;

    /// <summary>
    /// State of the quick-edit dialog for a category referenced by a master dropdown;
    /// CloseLinkedCategoryDialogAsync resets all of these fields together.
    /// </summary>
    private bool _linkedCategoryDialogOpen;
    private EntitySchema? _linkedCategorySchema;
    private EntityRow? _linkedCategoryModel;
    private bool _linkedCategoryIsCreate;
    /// <summary>
    /// The master column that receives the saved category's primary key when the dialog saves.
    /// </summary>
    private string? _linkedCategoryMasterColumn;
    private bool _detailImportOpen;

    /// <summary>
    /// Resolved once per schema load from the <c>ApTheoTyLeCKMaster</c> system flag — when true, master
    /// <c>TienCKMaster</c> mirrors the detail <c>TienCK2</c> total in <see cref="ApplyMasterCkDiscountIfNeeded"/>.
    /// </summary>
    private bool? _apTheoTyLeCkMaster;

    /// <summary>True while <see cref="OnParametersSetAsync"/> is loading schema/rows — skip redundant re-renders from toolbar <c>_data</c> sync and save-context callbacks.</summary>
    private bool _isApplyingParameters;

    /// <summary>Full <see cref="BuildLoadSignature"/> of an in-flight <see cref="OnParametersSetAsync"/>.</summary>
    private string? _loadingParameterSignature;

    /// <summary>Full signature of the last completed load (same <see cref="EntityKey"/> and <see cref="PrimaryKey"/>).</summary>
    private string? _loadedParameterSignature;

    /// <summary>
    /// Makes SaveAsync non-reentrant; a second call while a save runs returns at once without
    /// saving.
    /// </summary>
    private bool _saveBusy;

    /// <summary>
    /// Opens the category quick-edit dialog for the category entity named in the request. Create
    /// requests get a blank row with every form column (auto-number included) set to `""`. Edit
    /// requests load the row by its trimmed key, excluding soft-deleted rows. If no stored row
    /// matches, the dialog still opens on an empty row, and saving it then stops with the
    /// missing-key warning.
    /// </summary>
    private async Task HandleDropdownCategoryEditAsync(DropdownEditRequest req)
    {
        if (_model == null)
            return;

        EntitySchema categorySchema;
        try
        {
            // If the category schema cannot be resolved, a warning is shown and the dialog stays
            // closed with its previous state untouched.
            categorySchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(req.CategoryEntityKey);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Unknown category entity {Key}", req.CategoryEntityKey);
            Snackbar.Add(L["MasterDetailEdit_CategoryLoadFailed", req.CategoryEntityKey], Severity.Warning);
            return;
        }

        // Remembered so SaveLinkedCategoryAsync knows which master field to fill with the saved
        // key.
        _linkedCategoryMasterColumn = req.MasterColumnName;
        _linkedCategorySchema = categorySchema;

        if (req.IsCreate)
        {
            _linkedCategoryIsCreate = true;
            _linkedCategoryModel = new EntityRow();
            foreach (var c in EntityFormColumns.EnumerateFormColumns(categorySchema, includeAutoNumber: true))
                _linkedCategoryModel[c.Name] = "";
            _linkedCategoryDialogOpen = true;
            return;
        }

        var pkVal = req.CategoryPrimaryKey?.Trim();
        if (string.IsNullOrWhiteSpace(pkVal))
        {
            Snackbar.Add(L["MasterDetailEdit_NoRecordSelectedToEdit"], Severity.Info);
            return;
        }

        _linkedCategoryIsCreate = false;
        try
        {
            var row = await Repository.GetByPrimaryKeyAsync(categorySchema, pkVal, includeSoftDeleted: false);
            // A missing row yields an empty model rather than an error.
            _linkedCategoryModel = row != null ? new EntityRow(row) : new EntityRow();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Load category row {Entity}/{Pk}", req.CategoryEntityKey, pkVal);
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
            return;
        }

        _linkedCategoryDialogOpen = true;
    }

    /// <summary>
    /// Writes the dialog row through the dedicated category repository, inserting in create mode
    /// and updating in edit mode. It then copies the row's key into the remembered master column
    /// and closes the dialog. Any exception is logged and shown, and the dialog stays open with its
    /// data.
    /// </summary>
    private async Task SaveLinkedCategoryAsync()
    {
        if (_linkedCategorySchema == null || _linkedCategoryModel == null || _model == null)
            return;

        try
        {
            if (_linkedCategoryIsCreate)
            {
                await CategoryEntityRepository.InsertAsync(_linkedCategorySchema, _linkedCategoryModel);
            }
            else
            {
                // Updates need the key taken from the edited row itself; a blank key aborts the
                // save with a warning and leaves the dialog open.
                var pkCreate = _linkedCategoryModel.GetPrimaryKeyValue(_linkedCategorySchema);
                if (string.IsNullOrWhiteSpace(pkCreate))
                {
                    Snackbar.Add(L["MasterDetailEdit_MissingPrimaryKeyShort"], Severity.Warning);
                    return;
                }

                await CategoryEntityRepository.UpdateAsync(_linkedCategorySchema, pkCreate, _linkedCategoryModel);
            }

            // The key is read again after the write; when it is blank, the master column is left
            // unchanged.
            var pk = _linkedCategoryModel.GetPrimaryKeyValue(_linkedCategorySchema) ?? "";

            if (!string.IsNullOrWhiteSpace(_linkedCategoryMasterColumn) && !string.IsNullOrWhiteSpace(pk))
            {
                _model[_linkedCategoryMasterColumn] = pk;
                // Follows the same MaKH convention as OnMasterDropdownChangedAsync: the
                // denormalised TenKH follows the category's TenKH_V display text, but only when
                // that text is non-empty.
                if (string.Equals(_linkedCategoryMasterColumn, "MaKH", StringComparison.OrdinalIgnoreCase))
                {
                    var display = _linkedCategoryModel.GetValue("TenKH_V", "").Trim();
                    if (!string.IsNullOrEmpty(display))
                        _model["TenKH"] = display;
                }
            }

            await CloseLinkedCategoryDialogAsync();
            // The master now holds a new reference value, so leaving the page must trigger the
            // unsaved-changes prompt.
            _isDirty = true;
            Snackbar.Add(L["MasterDetailEdit_LinkedCategorySaved"], Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Save linked category failed");
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Completes synchronously; the Task return type only lets it be awaited as an event handler.
    /// </summary>
    private Task CloseLinkedCategoryDialogAsync()
    {
        _linkedCategoryDialogOpen = false;
        _linkedCategoryModel = null;
        _linkedCategorySchema = null;
        _linkedCategoryMasterColumn = null;
        return Task.CompletedTask;
    }

    private void OnDetailImportOpenChanged(bool open) => _detailImportOpen = open;

    /// <summary>
    /// Handler for the detail import dialog; the work is synchronous and delegates to
    /// ApplyDetailImport.
    /// </summary>
    private Task OnDetailImportRowsAsync(ImportListDialog.ImportRowsBatch batch)
    {
        ApplyDetailImport(batch);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends one new unsaved detail row per imported source row, keeping rows already in the
    /// grid. Each row starts with every form column blank and takes only non-empty trimmed values
    /// whose source column name matches exactly. The row then gets the master FK, warehouse,
    /// discount, order and calculated fields. For example, three imported rows added after rows
    /// with RowOrder 1 and 2 receive 3, 4 and 5, because each new row is added before the next one
    /// is numbered.
    /// </summary>
    private void ApplyDetailImport(ImportListDialog.ImportRowsBatch batch)
    {
        if (_detailSchema == null || _model == null || _masterSchema == null || _schema == null || _detailPkName == null)
            return;

        var added = 0;
        foreach (var src in batch.Rows)
        {
            var row = new EntityRow();
            foreach (var col in _detailSchema.GetFormColumns())
                row[col.Name] = "";
            // A blank detail key marks the row as unsaved, so PersistAllDetailsAsync inserts it
            // rather than updating it.
            row[_detailPkName] = "";

            // Copy directly from source — no alias resolution (single shared column name assumed).
            foreach (var col in _detailSchema.GetFormColumns())
            {
                if (col.Primary) continue;
                if (src.TryGetValue(col.Name, out var v) && v != null)
                {
                    var s = v.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(s))
                        row[col.Name] = s;
                }
            }

            EnsureDetailForeignKeyValue(row);
            EnsureDetailMaKhoFromMaster(row);
            EnsureDetailCKFromMaster(row);
            AssignNextDetailRowOrder(row);
            DetailRowCalculator.Apply(row, DetailCalculatedRules);

            _detailRows.Add(row);
            added++;
        }

        // Reported back to the dialog: every imported row counts as inserted, and none as updated.
        batch.Inserted = added;
        batch.Updated = 0;

        // An empty batch leaves the dirty flag and the grid revision unchanged.
        if (added == 0)
            return;

        // A new list instance lets the grid see the appended rows.
        _detailRows = _detailRows.ToList();
        _detailError = null;
        _isDirty = true;
        BumpDetailGridRevision();
    }

    /// <summary>
    /// For create mode, returns the current in-memory master field value if it is non-empty.
    /// </summary>
    public string? GetCreateMasterColumnValue(string columnName)
    {
        // Outside create mode this returns null even when the column has a value.
        if (!_isCreate || _model == null || string.IsNullOrWhiteSpace(columnName)) return null;
        var v = _model.GetValue(columnName.Trim(), "").Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>
    /// Create mode: merge column values from an import source into master and replace detail rows.
    /// Existing detail rows are always replaced by imported batch rows; empty source values are skipped.
    /// </summary>
    public async Task ApplyCreateImportMergeAsync(
        EntityRow mergeMasterSource,
        IReadOnlyList<EntityRow> detailSourceRows,
        IReadOnlyDictionary<string, string>? detailColumnSourceAliases = null)
    {
        // Only a fully loaded create-mode draft accepts a merge; in any other state the call does
        // nothing.
        if (!_isCreate || !IsMasterReady || _masterSchema == null || _model == null || _schema == null)
            return;

        // The master header is merged first because the rebuilt detail rows copy the FK, MaKho and
        // CK from the merged header.
        ApplyCreateMasterMergeFromSource(mergeMasterSource);

        // Without a detail schema or detail key column, the existing detail rows stay as they are
        // and only the totals are recomputed.
        if (_detailSchema != null && _detailPkName != null)
        {
            ReplaceCreateDetailRowsFromImportedSources(detailSourceRows, detailColumnSourceAliases);
            await RecalculateMasterTotalsLocalAsync();
        }
        else
        {
            await RecalculateMasterTotalsLocalAsync();
        }

        _detailError = null;
        _isDirty = true;
        BumpDetailGridRevision();
        // The host is notified last, so it sees the merged header, the new rows and the recomputed
        // totals together.
        await NotifyMasterInteractionAsync();
    }

    /// <summary>
    /// Applies a promotion via the supplied callback, then local total recalc and dirty/UI refresh.
    /// Use only after header and detail fields are in-memory.
    /// </summary>
    public async Task ApplyPromotionDraftAsync(
        Func<MasterPromotionApplyContext, CancellationToken, Task> applyAsync,
        CancellationToken cancellationToken = default)
    {
        // Returns without calling the callback when no draft is loaded.
        if (!IsMasterReady || _model == null || _schema == null)
            return;

        // The callback works on the live master and the live detail list, and appends gift lines
        // through AppendPromotionDetailRow so they are numbered and linked like any other line.
        var ctx = new MasterPromotionApplyContext
        {
            Master = _model,
            DetailRows = _detailRows,
            AppendDetailRow = AppendPromotionDetailRow
        };

        // These snapshots show which header discount field the promotion changed, so the matching
        // CK sync path runs afterwards.
        var ckBefore = _model.GetValue("CK", "");
        var tienCkMasterBefore = _model.GetValue("TienCKMaster", "");
        await applyAsync(ctx, cancellationToken);
        HoaDonBanPromotionDraftPipeline.FinalizeDraftAfterPromotionStoredProc(
            ctx.Master,
            ctx.DetailRows,
            _schema.EntityKey);
        // The context appends to the editor's own list; a new list instance lets the grid notice
        // appended gift lines.
        _detailRows = ctx.DetailRows.ToList();
        // An invoice-level programme sets the header CK or TienCKMaster; it reaches the lines (CK2)
        // and the total as typing that field does.
        if (_model.GetValue("TienCKMaster", "") != tienCkMasterBefore && _model.GetBool("STTien", false))
            ApplyMasterCkDiscountIfNeeded("TienCKMaster");
        else if (_model.GetValue("CK", "") != ckBefore)
            ApplyMasterCkDiscountIfNeeded("CK");
        // Totals are recomputed after the discount sync because that sync rewrites each line's CK2
        // and TienCK2.
        await RecalculateMasterTotalsLocalAsync();
        _detailError = null;
        _isDirty = true;
        BumpDetailGridRevision();
        await NotifyMasterInteractionAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns a trimmed master column value from the in-memory draft (non-persisted edits included), or null when blank.
    /// </summary>
    public string? GetDraftMasterValue(string columnName)
    {
        if (!IsMasterReady || _model == null || string.IsNullOrWhiteSpace(columnName))
            return null;
        var s = _model.GetValue(columnName.Trim(), "");
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>
    /// Returns a new EntityRow built from the draft, not the draft object itself; null before a
    /// load completes.
    /// </summary>
    public EntityRow? GetDraftMasterRow()
    {
        if (!IsMasterReady || _model == null)
            return null;

        return new EntityRow(_model);
    }

    /// <summary>
    /// Returns 0 before a load completes, even if rows exist.
    /// </summary>
    public int GetDraftDetailRowCount()
    {
        if (!IsMasterReady)
            return 0;

        return _detailRows.Count;
    }

    /// <summary>
    /// Blank or non-numeric cells count as 0. For example, cells "10", "" and "2.5" sum to 12.5.
    /// </summary>
    public decimal GetDraftDetailNumericSum(string columnName)
    {
        if (!IsMasterReady || string.IsNullOrWhiteSpace(columnName))
            return 0m;

        var columnKey = columnName.Trim();
        decimal total = 0m;
        foreach (var r in _detailRows)
            total += r.GetDecimal(columnKey) ?? 0m;

        return total;
    }

    /// <summary>
    /// Passed to promotion handlers as AppendDetailRow. The gift-line appender receives the master,
    /// the detail schema, the current master key and the live row list. It does nothing when any
    /// schema or the draft is missing.
    /// </summary>
    private void AppendPromotionDetailRow(EntityRow newRow)
    {
        if (_detailSchema == null || _detailPkName == null || _model == null || _schema == null || _masterSchema == null)
            return;

        HoaDonBanPromotionDetailGiftAppender.AppendPromotionGiftLine(
            _masterSchema,
            _detailSchema,
            _schema,
            _model,
            GetMasterPkValue(),
            _detailPkName,
            DetailCalculatedRules,
            _detailRows,
            newRow);
    }

    /// <summary>Copies import source scalars onto master for non-PK, updatable columns (skipping creator/branch and cancel flags).</summary>
    private void ApplyCreateMasterMergeFromSource(EntityRow src)
    {
        // Columns that are not updatable are added to the skip set alongside creator (MaNVLap) and
        // branch (MaCNBP). Primary columns and Huy are also skipped. A source value overwrites the
        // draft only when it is non-empty after trimming, so blank import cells keep the existing
        // draft values.
        if (_masterSchema == null || _model == null)
            return;

        var skipColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "MaNVLap", "MaCNBP" };
        foreach (var c in _masterSchema.Columns)
        {
            if (!c.Update && !string.IsNullOrWhiteSpace(c.Name))
                skipColumns.Add(c.Name.Trim());
        }

        foreach (var col in EntityFormColumns.EnumerateFormColumns(_masterSchema, includeAutoNumber: true))
        {
            if (col.Primary) continue;
            if (string.Equals(col.Name, "Huy", StringComparison.OrdinalIgnoreCase)) continue;
            if (skipColumns.Contains(col.Name)) continue;
            if (src.TryGetValue(col.Name, out var v) && v != null)
            {
                var s = v.ToString()?.Trim();
                if (!string.IsNullOrEmpty(s))
                    _model[col.Name] = s;
            }
        }
    }

    /// <summary>Replaces all detail rows with materialized copies of source import rows.</summary>
    private void ReplaceCreateDetailRowsFromImportedSources(
        IReadOnlyList<EntityRow> sourceRows,
        IReadOnlyDictionary<string, string>? detailColumnSourceAliases)
    {
        // Each source row becomes one new unsaved detail row. Primary and Reference columns are
        // never copied. For each other column, a non-blank alias that exists in the source wins;
        // otherwise the same-named source column is used. For example, with alias X→Y, column X
        // takes the source Y value, and falls back to source X only when Y is absent. Values that
        // are empty after trimming leave the column blank.
        if (_detailSchema == null || _model == null || _masterSchema == null || _schema == null || _detailPkName == null)
            return;

        // All previous detail rows are discarded, not merged.
        _detailRows = new List<EntityRow>();

        foreach (var src in sourceRows)
        {
            var row = new EntityRow();
            foreach (var c in _detailSchema.GetFormColumns())
                row[c.Name] = "";
            row[_detailPkName] = "";

            foreach (var col in _detailSchema.GetFormColumns())
            {
                if (col.Primary || col.Reference)
                    continue;

                object? rawVal = null;
                if (detailColumnSourceAliases != null &&
                    detailColumnSourceAliases.TryGetValue(col.Name, out var srcName) &&
                    !string.IsNullOrWhiteSpace(srcName) &&
                    src.TryGetValue(srcName.Trim(), out var av))
                {
                    rawVal = av;
                }
                else if (src.TryGetValue(col.Name, out var dv))
                {
                    rawVal = dv;
                }

                if (rawVal != null)
                {
                    var s = rawVal.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(s))
                        row[col.Name] = s;
                }
            }

            EnsureDetailForeignKeyValue(row);
            EnsureDetailMaKhoFromMaster(row);
            EnsureDetailCKFromMaster(row);
            // Numbering scans the list being built, so rows are numbered 1, 2, 3 in source order.
            AssignNextDetailRowOrder(row);
            DetailRowCalculator.Apply(row, DetailCalculatedRules);
            _detailRows.Add(row);
        }

        _detailRows = _detailRows.ToList();
    }

    /// <summary>
    /// Loads the schema and row for the current EntityKey and PrimaryKey, but only when the pair
    /// differs from the last completed load or from the load already in flight. Each real load
    /// resets all draft state, bumps the load session, and then builds a create draft or fetches
    /// the stored row. Detail rows in edit mode arrive later on a detached task. Errors end in
    /// `_error` rather than being thrown.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var sig = BuildLoadSignature();
        // The same key pair with a successfully loaded draft means nothing needs doing; other
        // parameter updates from the host are ignored.
        if (_loadedParameterSignature != null
            && string.Equals(sig, _loadedParameterSignature, StringComparison.Ordinal)
            && _model != null
            && _masterSchema != null)
        {
            return;
        }

        // A repeated parameter set for the key pair that is still loading is dropped, so the load
        // does not start twice.
        if (_loadingParameterSignature != null
            && string.Equals(sig, _loadingParameterSignature, StringComparison.Ordinal))
        {
            return;
        }

        _loadingParameterSignature = sig;

        // Everything from the previous record is cleared before any await, so the UI never shows
        // an old draft under a new key.
        _isApplyingParameters = true;
        _error = null;
        _model = null;
        _schema = null;
        _masterSchema = null;
        _detailSchema = null;
        _detailRows = new List<EntityRow>();
        _detailGridRevision = 0;
        _detailError = null;
        _detailPkName = null;
        DetailCalculatedRules = Array.Empty<DetailCalculatedRule>();
        _masterFormI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
        _isDirty = false;
        _defaultMaBG = null;
        _detailRowsLoading = false;
        _apTheoTyLeCkMaster = null;
        _isCreate = string.IsNullOrWhiteSpace(PrimaryKey);
        _masterInserted = false;
        // The captured value identifies this load; each later check compares it against the field
        // to see whether a newer load has started.
        _detailLoadSession++;
        var detailLoadSession = _detailLoadSession;

        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            DetailCalculatedRules = DetailCalculatedRuleRegistry.GetForEntityKey(_schema.EntityKey);
            _masterSchema = _schema;

            // The system flag is read only for masters that have TienCKMaster. Otherwise it stays
            // null, which ApplyMasterCkDiscountIfNeeded treats as false.
            if (_masterSchema.Columns.Any(c =>
                    c.Name.Equals("TienCKMaster", StringComparison.OrdinalIgnoreCase)))
            {
                var ap = await Repository.IsHeThongFlagEnabledAsync("ApTheoTyLeCKMaster");
                _apTheoTyLeCkMaster = ap;
            }

            if (_masterSchema == null)
            {
                _error = L["MasterDetailEdit_MasterSchemaMissing"];
                return;
            }

            await LoadMasterFormI18nAsync();
            // A load overtaken by a newer navigation leaves the state to that load.
            if (detailLoadSession != _detailLoadSession)
                return;

            // The values below feed only the debug log line.
            var masterFormType = _masterSchema.EditViewType;
            var masterFormResolved =
                MasterFormTypeResolver.TryResolveInlineMasterFormType(_masterSchema);
            Logger.LogDebug(
                "EntityDetailsEdit master custom form: EntityKey={EntityKey}, EditViewType={EditViewType}, ResolvedInnerType={ResolvedInnerType}, SkippedMissingInlineParameters={Skipped}",
                EntityKey,
                masterFormType?.FullName ?? "(null)",
                masterFormResolved?.FullName ?? "(null)",
                masterFormType != null && masterFormResolved == null);

            // Master and Detail are separate forms (e.g. HoaDonBan vs HoaDonBan1).
            _detailSchema = _schema.Detail;
            // Stays null when the detail schema has no primary key column; detail import, add,
            // delete and persist then do nothing.
            if (_detailSchema != null)
                _detailPkName = _detailSchema.GetPrimaryKeyColumn()?.Name;

            if (_isCreate)
            {
                // Every form column, auto-number included, starts as an empty string so bindings
                // have a key to write to.
                _model = new EntityRow();
                foreach (var c in EntityFormColumns.EnumerateFormColumns(_masterSchema, includeAutoNumber: true))
                    _model[c.Name] = "";

                // The creator and branch are stamped only when the master schema has those columns
                // and the signed-in user has a value; SaveAsync stamps them again at save time.
                var empId = await AuthenticationStateProviderExtensions.GetEmpIdAsync(AuthStateProvider);
                if (!string.IsNullOrWhiteSpace(empId))
                {
                    if (_masterSchema.Columns.Any(c => c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
                        _model["MaNVLap"] = empId;
                }

                var maCNBP = await AuthenticationStateProviderExtensions.GetMaCNBPAsync(AuthStateProvider);
                if (!string.IsNullOrWhiteSpace(maCNBP))
                {
                    if (_masterSchema.Columns.Any(c => c.Name.Equals("MaCNBP", StringComparison.OrdinalIgnoreCase)))
                        _model["MaCNBP"] = maCNBP;
                }

                EntityFormDefaults.ApplyCreateDefaults(_masterSchema, _model);

                // This runs after the defaults and before the prefill and runtime loads; the
                // staleness check that follows stops here if the user has already navigated
                // elsewhere.
                _defaultMaBG = await ResolveDefaultMaBGAsync();
                if (detailLoadSession != _detailLoadSession)
                    return;
                // Pivot prefill must run before totals recalc: runtime loaders need _model populated first.
                var prefilledDetailRows = ApplyCreatePrefillFromQuery();
                await ApplyRuntimeColumnLoadsAsync();
                // Adds the single blank starter row only when the prefill produced no detail rows.
                EnsureInitialCreateDetailRow();
                // Only a prefill that created detail rows needs totals; a lone blank row sums to
                // nothing.
                if (prefilledDetailRows)
                    await RecalculateMasterTotalsLocalAsync();
                await NotifyMasterInteractionAsync();
            }
            else
            {
                // The master row (soft-deleted rows included) and the default MaBG are fetched in
                // parallel and both awaited before the staleness check.
                var pk = PrimaryKey!.Trim();
                var masterRowTask = Repository.GetByPrimaryKeyAsync(_masterSchema, pk, includeSoftDeleted: true);
                var maBgTask = ResolveDefaultMaBGAsync();
                await Task.WhenAll(masterRowTask, maBgTask);
                if (detailLoadSession != _detailLoadSession)
                    return;
                var row = await masterRowTask;
                _defaultMaBG = await maBgTask;

                // With no model set, the finally block records no loaded signature, so the next
                // parameter set for the same key tries the load again.
                if (row == null)
                {
                    _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk];
                    return;
                }

                _model = new EntityRow(row);
                if (_detailSchema != null)
                {
                    // The grid is cleared and marked as loading at once. The fetch runs detached
                    // with this load's session id so a newer load can drop its result.
                    _detailRowsLoading = true;
                    _detailRows = new List<EntityRow>();
                    BumpDetailGridRevision();
                    _ = LoadDetailRowsForSessionAsync(pk, detailLoadSession);
                }
            }
        }
        catch (KeyNotFoundException)
        {
            // An unknown entity key gets its own localized message; any other failure shows the
            // raw exception message.
            _error = L["MasterDetailEdit_UnknownMasterDetailEntity", EntityKey];
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Flags and signatures belong to the newest load only.
            if (detailLoadSession == _detailLoadSession)
            {
                _isApplyingParameters = false;
                _loadingParameterSignature = null;
                // A signature is stored only for a load that produced a draft. Failed loads stay
                // retryable.
                if (_masterSchema != null && _model != null)
                    _loadedParameterSignature = sig;
                else
                    _loadedParameterSignature = null;
            }
        }
    }

    private string BuildLoadSignature()
    {
        var pk = string.IsNullOrWhiteSpace(PrimaryKey) ? "" : PrimaryKey.Trim();
        return string.Join('\u001f', EntityKey.Trim(), pk);
    }

    /// <summary>
    /// The guard is registered once, on the first render, and stays until Dispose.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
            return;

        _locationChangingRegistration = Nav.RegisterLocationChangingHandler(OnLocationChanging);
    }

    /// <summary>
    /// Disposes the router navigation subscription.
    /// </summary>
    public void Dispose()
    {
        _locationChangingRegistration?.Dispose();
    }

    /// <summary>Blocks navigation when there are unsaved edits; saves and navigates on Yes, discards on No.</summary>
    private async ValueTask OnLocationChanging(LocationChangingContext context)
    {
        if (!_isDirty || _model == null)
            return;

        // Navigation is always cancelled first; the dialog decides whether to navigate to the
        // target afterwards. The follow-up navigation passes this guard because a Save or Discard
        // clears the dirty flag first.
        context.PreventNavigation();

        await ConfirmLeaveNavigateAsync(context.TargetLocation);
    }

    /// <summary>
    /// The edit route for this entity with no key, under the current route prefix.
    /// </summary>
    private string ResolveEditBasePath()
    {
        return EntityNavigation.GetEditPath(RoutePrefix, EntityKey, null);
    }

    /// <summary>Applies create-mode URL prefill; returns <c>true</c> when detail grid rows were populated (caller should recalc master totals).</summary>
    private bool ApplyCreatePrefillFromQuery()
    {
        if (_masterSchema == null || _model == null)
            return false;

        var query = Nav.ToAbsoluteUri(Nav.Uri).Query;
        // A query of just `?` counts as empty.
        if (string.IsNullOrEmpty(query) || query.Length <= 1)
            return false;

        var rawQuery = query.TrimStart('?');

        EntityRowPrefillPayload? pivotPayload = null;
        foreach (var pair in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Pairs with no `=`, or with `=` as their first character, are skipped.
            if (eq <= 0)
                continue;
            var key = Uri.UnescapeDataString(pair[..eq]);
            if (!string.Equals(key, "prefill", StringComparison.OrdinalIgnoreCase))
                continue;
            var id = Uri.UnescapeDataString(pair[(eq + 1)..]);
            // If the store returns no payload, the method falls through and applies the query
            // pairs as plain column values.
            pivotPayload = PrefillStore.TakePayload(id);
            break;
        }

        if (pivotPayload != null)
        {
            foreach (var col in _masterSchema.Columns)
            {
                if (col.Primary)
                    continue;
                if (!pivotPayload.MasterRow.TryGetValue(col.Name, out var v) || v is null)
                    continue;
                var s = v.ToString()?.Trim();
                if (!string.IsNullOrEmpty(s))
                    _model[col.Name] = s;
            }

            return ApplyCreateDetailPrefillRows(pivotPayload.DetailRows);
        }

        foreach (var pair in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0)
                continue;

            var key = Uri.UnescapeDataString(pair[..eq]);
            var val = Uri.UnescapeDataString(pair[(eq + 1)..]);
            if (string.IsNullOrWhiteSpace(key))
                continue;

            var col = _masterSchema.Columns.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (col != null && !string.IsNullOrEmpty(val))
                _model[col.Name] = val;
        }

        return false;
    }

    /// <summary>Create mode: populate <see cref="_detailRows"/> from cross-entity prefill payload (same row order as source).</summary>
    private bool ApplyCreateDetailPrefillRows(IReadOnlyList<EntityRow> sourceRows)
    {
        if (!_isCreate || sourceRows.Count == 0)
            return false;
        if (_detailSchema == null || _model == null || _masterSchema == null || _schema == null)
            return false;

        _detailRows = new List<EntityRow>();

        foreach (var src in sourceRows)
        {
            var row = new EntityRow();
            foreach (var c in _detailSchema.GetFormColumns())
                row[c.Name] = "";
            if (!string.IsNullOrWhiteSpace(_detailPkName))
                row[_detailPkName] = "";

            var any = false;
            foreach (var col in _detailSchema.GetFormColumns())
            {
                if (col.Primary || col.Reference)
                    continue;
                if (!src.TryGetValue(col.Name, out var v) || v is null)
                    continue;
                var s = v.ToString()?.Trim();
                if (string.IsNullOrEmpty(s))
                    continue;
                row[col.Name] = s;
                any = true;
            }

            if (!any)
                continue;

            EnsureDetailForeignKeyValue(row);
            EnsureDetailMaKhoFromMaster(row);
            EnsureDetailCKFromMaster(row);
            AssignNextDetailRowOrder(row);
            DetailRowCalculator.Apply(row, DetailCalculatedRules);
            _detailRows.Add(row);
        }

        _detailRows = _detailRows.ToList();
        _detailError = null;
        if (_detailRows.Count > 0)
            BumpDetailGridRevision();
        return _detailRows.Count > 0;
    }

    /// <summary>
    /// Three outcomes. Yes saves and then navigates if the save left no error. No clears the dirty
    /// flag and navigates. Stay (null) leaves the user on the page with the edits intact.
    /// </summary>
    private async Task ConfirmLeaveNavigateAsync(string target)
    {
        var saveChanges = await DialogService.ShowMessageBoxAsync(
            L["Shared_Dialog_UnsavedChanges_Title"],
            L["Shared_Dialog_UnsavedChanges_Message"],
            yesText: L["Shared_Button_Save"],
            noText: L["Shared_Button_Discard"],
            cancelText: L["Shared_Button_Stay"]);

        if (saveChanges == true)
        {
            await SaveAsync();
            if (string.IsNullOrEmpty(_error))
                Nav.NavigateTo(target, forceLoad: false);
            return;
        }

        if (saveChanges == false)
        {
            // Cleared before navigating so the re-entered guard lets this navigation through.
            _isDirty = false;
            Nav.NavigateTo(target, forceLoad: false);
        }
    }

    private async Task OnDetailRowChangedAsync(EntityRow _)
    {
        await RecalculateMasterTotalsLocalAsync();
        _isDirty = true;
        // Local-only recalc; avoids re-running master form custom rules that may search the DB (e.g. MaSP_KH, TenSP_KH).
    }

    /// <summary>
    /// Runs as the grid prepares a new row, filling MaKho and CK2 from the header before the user
    /// types, then re-rendering.
    /// </summary>
    private Task OnDetailRowPreparingAsync(EntityRow row)
    {
        EnsureDetailMaKhoFromMaster(row);
        EnsureDetailCKFromMaster(row);
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Recompute master totals from in-memory detail rows.
    /// Uses each master column's detail aggregate when defined; otherwise sums detail <c>TienHang</c> / <c>ThanhTien</c> into master <c>TienHang</c> / <c>TongTien</c>.
    /// </summary>
    private async Task RecalculateMasterTotalsLocalAsync()
    {
        if (_model == null)
            return;
        if (_schema == null)
            return;

        if (_schema.Columns.Any(c => c.DetailAggregate != null))
        {
            // Seeded with the master's current numbers so expressions can refer to master fields
            // that are not aggregated.
            var currentValues = BuildCurrentMasterDecimalValues(_model, _schema.Columns);

            foreach (var col in _schema.Columns)
            {
                if (col.DetailAggregate == null)
                    continue;
                if (string.Equals(col.DetailAggregate.Type, "expression", StringComparison.OrdinalIgnoreCase))
                    continue;

                var metric = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(col);
                var agg = await EntityToolbarMetricEvaluator.EvaluateAsync(
                    metric,
                    _detailRows,
                    currentValues,
                    AppDb,
                    "MasterDetailTotals");
                // Stored under the metric key so later expressions in this call see the new value.
                currentValues[metric.Key] = agg;

                _model[col.Name] = agg.HasValue
                    ? agg.Value.ToString(CultureInfo.InvariantCulture)
                    : "";
            }

            foreach (var col in _schema.Columns)
            {
                if (col.DetailAggregate == null)
                    continue;
                if (!string.Equals(col.DetailAggregate.Type, "expression", StringComparison.OrdinalIgnoreCase))
                    continue;

                var metric = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(col);
                var inExpr = await EntityToolbarMetricEvaluator.EvaluateAsync(
                    metric,
                    _detailRows,
                    currentValues,
                    AppDb,
                    "MasterDetailTotals");
                currentValues[metric.Key] = inExpr;

                _model[col.Name] = inExpr.HasValue
                    ? inExpr.Value.ToString(CultureInfo.InvariantCulture)
                    : "";
            }

            return;
        }

        var tienHang = _detailRows.Sum(r => r.GetDecimal("TienHang") ?? 0m);
        var tongTien = _detailRows.Sum(r => r.GetDecimal("ThanhTien") ?? 0m);
        _model["TienHang"] = tienHang.ToString(CultureInfo.InvariantCulture);
        _model["TongTien"] = tongTien.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Snapshot of current master numeric fields for expression sub-totals (e.g. TienThu when TongTien column is empty).</summary>
    private static Dictionary<string, decimal?> BuildCurrentMasterDecimalValues(
        EntityRow model,
        IEnumerable<EntityColumn> columns)
    {
        var dict = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in columns)
        {
            var v = model.GetDecimal(c.Name);
            if (v != null)
                dict[c.Name] = v.Value;
        }

        return dict;
    }

    /// <summary>
    /// Reads every detail row of the master, page by page, with the master key bound to the
    /// schema's detail parameter. The loop stops on a short page or once the running count reaches
    /// the reported total. For example, with a page size of 100 and 230 rows, it reads pages of
    /// 100, 100 and 30 and stops on the third. A failure returns an empty list plus the message
    /// instead of throwing.
    /// </summary>
    private async Task<(List<EntityRow> Rows, string? Error)> FetchDetailRowsInternalAsync(string masterPk)
    {
        if (_detailSchema == null || _schema == null)
            return (new List<EntityRow>(), null);

        try
        {
            // Every detail row of the document is loaded, page by page, so all of them are shown,
            // totalled and resaved.
            var size = EntityRepository.MaxPageSize;

            var parameters = new Dictionary<string, object?>
            {
                [_schema.DetailMasterPkParamName] = masterPk
            };

            var rows = new List<EntityRow>();
            for (var pageNumber = 1; ; pageNumber++)
            {
                var page = await Repository.ListPagedAsync(new EntityListRequest(
                    _detailSchema,
                    pageNumber,
                    size,
                    null,
                    null,
                    false,
                    false
                ) { SqlParameters = parameters }, CancellationToken.None);
                rows.AddRange(page.Items);
                if (page.Items.Count < size || rows.Count >= page.TotalCount)
                    return (rows, null);
            }
        }
        catch (Exception ex)
        {
            return (new List<EntityRow>(), ex.Message);
        }
    }

    /// <summary>Initial route load must use the same session id as the navigation that caused this parameter set.</summary>
    private async Task LoadDetailRowsForSessionAsync(string masterPk, int session)
    {
        var (items, err) = await FetchDetailRowsInternalAsync(masterPk);
        // The fetch runs detached from the load, so the state change is marshalled back onto the
        // renderer's context before touching fields.
        await InvokeAsync(() =>
        {
            // A newer load has already reset the editor, so these rows belong to a record no
            // longer shown.
            if (session != _detailLoadSession)
                return;
            _detailRows = items;
            _detailError = err;
            _detailRowsLoading = false;
            BumpDetailGridRevision();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Awaited inline during save and delete, with no session check. It replaces the in-memory list
    /// with what is stored, so unsaved lines and edits present at that moment are not kept.
    /// </summary>
    private async Task LoadDetailRowsAsync(string masterPk)
    {
        _detailRowsLoading = false;
        var (items, err) = await FetchDetailRowsInternalAsync(masterPk);
        _detailRows = items;
        _detailError = err;
        BumpDetailGridRevision();
    }

    /// <summary>
    /// Called only after `_masterSchema` has been set in OnParametersSetAsync.
    /// </summary>
    private async Task LoadMasterFormI18nAsync()
    {
        _masterFormI18n = await FormI18nLoader.LoadAsync(FormProvider, _masterSchema!, EntityKey, CancellationToken.None);
    }

    private void BumpDetailGridRevision() => _detailGridRevision++;

    /// <summary>
    /// The order matters: CK sync rewrites line discounts, runtime loads fill dependent master
    /// fields, and totals then sum the updated lines before the host is notified.
    /// </summary>
    private async Task OnMasterFormChangedAsync(string columnName)
    {
        _isDirty = true;
        ApplyMasterCkDiscountIfNeeded(columnName);
        await ApplyRuntimeColumnLoadsAsync();
        await RecalculateMasterTotalsLocalAsync();
        await NotifyMasterInteractionAsync();
    }

    /// <summary>
    /// Keeps master <c>TienCKMaster</c> and detail <c>CK2</c> synchronized:
    /// when master <c>CK</c> changes, recalculate <c>TienCKMaster</c> from <c>sum(detail.TienHang)</c>;
    /// when <c>TienCKMaster</c> changes, backfill master <c>CK</c> from the ratio.
    /// </summary>
    private void ApplyMasterCkDiscountIfNeeded(string? changedColumnName)
    {
        if (_model == null || _masterSchema == null) return;
        if (_detailRows.Count <= 0) return;
        if (!_masterSchema.Columns.Any(c => c.Name.Equals("TienCKMaster", StringComparison.OrdinalIgnoreCase)))
            return;

        var totalThanhTien = _detailRows.Sum(r => r.GetDecimal("TienHang") ?? 0m);
        // This reset runs before the changed-column check, so it applies to whichever column
        // triggered the call.
        if (totalThanhTien <= 0)
        {
            _model["CK"] = "0";
            _model["TienCKMaster"] = "0";
            return;
        }

        // When the ApTheoTyLeCKMaster flag is on, the rate is taken from CK (clamped to at least
        // 0) whichever field changed, and TienCKMaster is later rebuilt from the line discounts.
        var disableDirectMasterCk = _apTheoTyLeCkMaster.GetValueOrDefault();
        var changedCk = string.Equals(changedColumnName, "CK", StringComparison.OrdinalIgnoreCase);
        var changedCkMaster = string.Equals(changedColumnName, "TienCKMaster", StringComparison.OrdinalIgnoreCase);
        if (!changedCk && !changedCkMaster) return;

        decimal discount;
        if (disableDirectMasterCk)
        {
            discount = Math.Max(0m, _model.GetDecimal("CK") ?? 0m);
            _model["CK"] = discount.ToString(CultureInfo.InvariantCulture);
        }
        else if (changedCk)
        {
            discount = Math.Max(0m, _model.GetDecimal("CK") ?? 0m);
            var ckAmt = Math.Round(totalThanhTien * discount / 100m, 0, MidpointRounding.AwayFromZero);
            _model["TienCKMaster"] = ckAmt.ToString(CultureInfo.InvariantCulture);
            // The master rate is stored as a whole percent. For example, CK 5.4 on 36,000 gives
            // TienCKMaster 1,944 and CK 5, and the lines then use 5.
            discount = Math.Round(ckAmt / totalThanhTien * 100m, 0, MidpointRounding.AwayFromZero);
            _model["CK"] = discount.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            var ckAmt = Math.Max(0m, _model.GetDecimal("TienCKMaster") ?? 0m);
            discount = Math.Round(ckAmt / totalThanhTien * 100m, 0, MidpointRounding.AwayFromZero);
            _model["CK"] = discount.ToString(CultureInfo.InvariantCulture);
            // The lines take the typed amount's exact share, so their discounts add up to it (2,000
            // on 36,000 stays 2,000, not 6%); only CK shows the rounded rate.
            discount = ckAmt / totalThanhTien * 100m;
        }

        foreach (var r in _detailRows)
        {
            var rowAmt = r.GetDecimal("TienHang") ?? 0m;
            // Lines with no positive TienHang keep their own CK2 and TienCK2.
            if (rowAmt <= 0) continue;
            // <c>CK2</c> is an editable detail column: always sync from master CK (including 0).
            r["CK2"] = discount.ToString(CultureInfo.InvariantCulture);
            r["TienCK2"] = Math.Round(rowAmt * discount / 100m, 0, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture);
            // Recalculates the line's derived fields after its discount changed.
            DetailRowCalculator.Apply(r, DetailCalculatedRules);
        }

        if (disableDirectMasterCk)
        {
            // When TienCKMaster is hidden/readonly, keep totals consistent by mirroring detail TienCK2 total.
            var totalDetailCk = _detailRows.Sum(r => r.GetDecimal("TienCK2") ?? 0m);
            _model["TienCKMaster"] = totalDetailCk.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Both dropdown areas of the master form share the same handling.
    /// </summary>
    private async Task OnTopDropdownOptionChanged((string columnName, DropdownEditorOption option) args)
    {
        await OnMasterDropdownChangedAsync(args.columnName, args.option);
    }

    private async Task OnRightDropdownOptionChanged((string columnName, DropdownEditorOption option) args)
    {
        await OnMasterDropdownChangedAsync(args.columnName, args.option);
    }

    /// <summary>
    /// Marks the draft dirty, refreshes runtime-loaded fields and totals, and notifies the host.
    /// For MaKH, TenKH follows the chosen option's display text, or becomes empty when no option is
    /// given.
    /// </summary>
    private async Task OnMasterDropdownChangedAsync(string columnName, DropdownEditorOption option)
    {
        if (_model == null) return;

        // Convention: MaKH dropdown is bound to TenKH_V for display, and TenKH is the denormalized master column.
        if (string.Equals(columnName, "MaKH", StringComparison.OrdinalIgnoreCase))
        {
            var display = option?.Display ?? "";
            _model["TenKH"] = display;
        }

        _isDirty = true;
        await ApplyRuntimeColumnLoadsAsync();
        await RecalculateMasterTotalsLocalAsync();
        await NotifyMasterInteractionAsync();
    }

    /// <summary>
    /// Skipped when the master uses an inline custom form type; otherwise the runtime loaders may
    /// fill master columns from the database.
    /// </summary>
    private async Task ApplyRuntimeColumnLoadsAsync()
    {
        if (_masterSchema == null || _model == null)
            return;
        if (MasterFormTypeResolver.TryResolveInlineMasterFormType(_masterSchema) != null)
            return;

        await RuntimeColumnValueLoader.ApplyAllAsync(_masterSchema, _model, _isCreate, AppDb, Logger);
    }

    /// <summary>
    /// The host is called only when a draft exists.
    /// </summary>
    private async Task NotifyMasterInteractionAsync()
    {
        if (OnMasterInteractionAsync.HasDelegate)
        {
            var ctx = CurrentEditContext;
            if (ctx != null)
                await OnMasterInteractionAsync.InvokeAsync(ctx);
        }

        // Do not force a re-render while OnParametersSetAsync is still loading (SaveContext can be non-null briefly).
        if (!_isApplyingParameters)
            await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns true when the save leaves no error. A call made while another save runs, or before a
    /// draft exists, returns the current error state without saving. On success in create mode it
    /// navigates to the edit route of the new key. Any exception is logged, kept in `_error`, and
    /// reported as false.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_saveBusy)
            return string.IsNullOrEmpty(_error);
        if (_masterSchema == null || _model == null)
            return string.IsNullOrEmpty(_error);

        _saveBusy = true;
        // Re-renders so the busy state shows before the first database call.
        await InvokeAsync(StateHasChanged);

        try
        {
            // The current user and branch overwrite the stored creator and branch on every save,
            // not only on create.
            if (_masterSchema.Columns.Any(c => c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
            {
                var empId = await AuthenticationStateProviderExtensions.GetEmpIdAsync(AuthStateProvider);
                if (!string.IsNullOrWhiteSpace(empId))
                    _model["MaNVLap"] = empId;
            }

            if (_masterSchema.Columns.Any(c => c.Name.Equals("MaCNBP", StringComparison.OrdinalIgnoreCase)))
            {
                var maCNBP = await AuthenticationStateProviderExtensions.GetMaCNBPAsync(AuthStateProvider);
                if (!string.IsNullOrWhiteSpace(maCNBP))
                    _model["MaCNBP"] = maCNBP;
            }

            // Runs only for detail schemas with CheckWarning enabled. Cancelling the warning
            // returns before anything is written and leaves `_error` as it was.
            if (_detailSchema != null && _detailSchema.CheckWarning && _detailRows.Count > 0)
            {
                var overStock = await DetailSaleStockGuard.CollectOverStockWarningsAsync(
                    AppDb, _masterSchema, _detailSchema, _model, _detailRows, Logger, CancellationToken.None);
                if (overStock.Count > 0)
                {
                    var body = string.Join("\n", overStock);
                    var goAhead = await DialogService.ShowMessageBoxAsync(
                        title: L["SaleStockGuard_Title"],
                        message: L["SaleStockGuard_Body", body],
                        yesText: L["SaleStockGuard_ContinueAnyway"],
                        noText: null,
                        cancelText: L["Shared_Button_Cancel"]);

                    if (goAhead != true)
                        return string.IsNullOrEmpty(_error);
                }
            }

            var pkVal = "";
            // A retry after a failed create save updates the master row the first attempt inserted.
            if (_isCreate && !_masterInserted)
            {
                // The key is read from the model after the insert rather than computed beforehand.
                await Repository.InsertAsync(_masterSchema, _model);
                _masterInserted = true;
                pkVal = _model.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
            }
            else
            {
                pkVal = _model.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
                // Updates cannot proceed without a key; this returns false with an error instead
                // of throwing.
                if (string.IsNullOrWhiteSpace(pkVal))
                {
                    _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
                    return false;
                }
                await Repository.UpdateAsync(_masterSchema, pkVal, _model);
            }

            // Details are written after the master so new lines have a master row to point to. An
            // exception for incomplete lines lands in the catch below after the other rows are
            // stored.
            await PersistAllDetailsAsync();

            // Posting runs only for schemas that allow it, with the key when known and null
            // otherwise.
            if (_masterSchema.GhiSo?.Allow == true)
            {
                await Repository.InvokeGhiSoAsync(
                    _masterSchema,
                    _model,
                    string.IsNullOrWhiteSpace(pkVal) ? null : pkVal);
            }

            // The same snapshot feeds the email queue and then the host's after-save callback.
            var saveCtx = BuildSaveContext();
            if (saveCtx != null)
                await EmailNotificationQueue.TryEnqueueAfterMasterSaveAsync(saveCtx);
            if (saveCtx != null && OnAfterSaveAsync.HasDelegate)
                await OnAfterSaveAsync.InvokeAsync(saveCtx);

            await TryWriteAuditAsync();

            // State is cleared only after every step succeeded, so a failure keeps the dirty flag
            // and, in create mode, `_masterInserted`.
            _isDirty = false;
            _masterInserted = false;
            _error = null;
            // Bottom-right toast after a successful save.
            Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-right";
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            // In create mode with a key, this leaves the create route for the record's edit route
            // and reports success.
            if (_isCreate && !string.IsNullOrWhiteSpace(pkVal))
            {
                Navigation.NavigateToEdit(RoutePrefix, EntityKey, pkVal);
                return true;
            }

            return string.IsNullOrEmpty(_error);
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "Save entity failed. EntityKey={EntityKey}, PrimaryKey={PrimaryKey}",
                EntityKey,
                PrimaryKey);
            _error = ex.Message;
            return false;
        }
        finally
        {
            _saveBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Uses the key from the model, falling back to the route PrimaryKey. The model and every
    /// detail row are wrapped in new EntityRow instances so handlers do not receive the live draft
    /// objects.
    /// </summary>
    private MasterEntitySaveContext? BuildSaveContext()
    {
        if (_masterSchema == null || _model == null)
            return null;

        var pkVal = _model.GetPrimaryKeyValue(_masterSchema);
        if (string.IsNullOrWhiteSpace(pkVal) && !string.IsNullOrWhiteSpace(PrimaryKey))
            pkVal = PrimaryKey.Trim();

        return new MasterEntitySaveContext
        {
            Model = new EntityRow(_model),
            MasterSchema = _masterSchema,
            DetailSchema = _detailSchema,
            DetailRows = _detailRows.Select(x => new EntityRow(x)).ToList(),
            IsCreate = _isCreate,
            MenuId = MenuId ?? "",
            PrimaryKeyValue = string.IsNullOrWhiteSpace(pkVal) ? null : pkVal,
            Action = _isCreate ? "insert" : "update"
        };
    }

    /// <summary>
    /// Writes the master-with-details audit entry; it is skipped for masters without a detail
    /// schema.
    /// </summary>
    private async Task TryWriteAuditAsync()
    {
        if (_masterSchema == null || _detailSchema == null || _model == null)
            return;

        var action = _isCreate ? "insert" : "update";
        await EntitySaveAudit.WriteMasterDetailAsync(
            EntityKey,
            _masterSchema,
            _detailSchema,
            _model,
            _detailRows,
            action,
            AuditLogWriter);
    }

    /// <summary>
    /// Appends a blank line, recomputes totals and marks the draft dirty. It does not bump the grid
    /// revision, because the new list reference is enough for the grid.
    /// </summary>
    private async Task AddDetailRowAsync()
    {
        var newRow = CreateBlankDetailRow();
        if (newRow == null)
            return;

        _detailRows.Add(newRow);
        _detailRows = _detailRows.ToList();
        _detailError = null;
        // Line items are not persisted until master save - do not run master form re-render / custom search here.
        await RecalculateMasterTotalsLocalAsync();
        _isDirty = true;
    }

    /// <summary>
    /// Create mode only, and only when no rows exist yet.
    /// </summary>
    private void EnsureInitialCreateDetailRow()
    {
        if (!_isCreate || _detailRows.Count > 0)
            return;

        var newRow = CreateBlankDetailRow();
        if (newRow == null)
            return;

        _detailRows.Add(newRow);
        _detailRows = _detailRows.ToList();
        _detailError = null;
        BumpDetailGridRevision();
    }

    /// <summary>
    /// Builds a blank unsaved line and returns null (with no row added) when schemas or the master
    /// key column are missing. In edit mode it also requires a stored master key and sets
    /// `_detailError` otherwise. In create mode the FK stays blank until
    /// EnsureDetailForeignKeyValue fills it at save time. MaKho, CK2 and RowOrder are filled from
    /// the header and the existing lines.
    /// </summary>
    private EntityRow? CreateBlankDetailRow()
    {
        if (_detailSchema == null || _masterSchema == null || _model == null || _schema == null)
            return null;

        var masterPkCol = _masterSchema.GetPrimaryKeyColumn();
        if (masterPkCol == null)
            return null;

        var masterPk = _model.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(masterPk) && !_isCreate)
        {
            _detailError = "Cannot add detail row: master primary key is missing.";
            return null;
        }

        var newRow = new EntityRow();

        // Initialize all detail columns with blank values first
        foreach (var col in _detailSchema.GetFormColumns())
            newRow[col.Name] = "";

        // Explicit detail FK column wins; otherwise the master PK name when the detail has it, else ID1.
        var detailFkColumn = _schema.DetailForeignKeyColumn;
        if (string.IsNullOrWhiteSpace(detailFkColumn))
            detailFkColumn = _detailSchema.Columns.Any(c => string.Equals(c.Name, masterPkCol.Name, StringComparison.OrdinalIgnoreCase))
                ? masterPkCol.Name
                : "ID1";

        if (!string.IsNullOrWhiteSpace(masterPk))
            newRow[detailFkColumn] = masterPk;

        EnsureDetailMaKhoFromMaster(newRow);
        EnsureDetailCKFromMaster(newRow);
        AssignNextDetailRowOrder(newRow);

        return newRow;
    }

    /// <summary><c>RowOrder</c> = next sequence after existing rows (<c>max+1</c>, or <c>1</c> when none).</summary>
    private void AssignNextDetailRowOrder(EntityRow newRow)
    {
        if (_detailSchema == null)
            return;
        if (!_detailSchema.Columns.Any(c => string.Equals(c.Name, "RowOrder", StringComparison.OrdinalIgnoreCase)))
            return;

        var maxOrder = 0;
        foreach (var r in _detailRows)
        {
            var d = r.GetDecimal("RowOrder");
            int rn;
            if (d.HasValue)
                rn = (int)Math.Truncate(d.Value);
            else if (!int.TryParse(r.GetValue("RowOrder", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out rn))
                continue;
            if (rn > maxOrder)
                maxOrder = rn;
        }

        newRow["RowOrder"] = (maxOrder + 1).ToString(CultureInfo.InvariantCulture);
    }

    private Task DeleteDetailRowAsync(EntityRow row) => DeleteDetailRowCoreAsync(row, suppressDetailDeletedSnackbar: false);

    /// <summary>Same deletion as row delete, then persists the parent master and its remaining detail rows.</summary>
    private async Task DeleteDetailRowAndSaveAsync(EntityRow row)
    {
        await DeleteDetailRowCoreAsync(row, suppressDetailDeletedSnackbar: true);
        if (!string.IsNullOrWhiteSpace(_detailError))
            return;
        await SaveAsync();
    }

    /// <summary>
    /// A line without a key exists only in memory and is simply removed locally. A stored line is
    /// deleted in the database, the lines are reloaded, and the master totals are written straight
    /// away. The reload drops unsaved lines and edits present at that moment. Errors land in
    /// `_detailError`.
    /// </summary>
    private async Task DeleteDetailRowCoreAsync(EntityRow row, bool suppressDetailDeletedSnackbar)
    {
        if (_detailSchema == null || _detailPkName == null) return;

        var detailPk = row.GetPrimaryKeyValue(_detailSchema)?.Trim();
        if (string.IsNullOrWhiteSpace(detailPk))
        {
            _detailRows.Remove(row);
            _detailRows = _detailRows.ToList();
            await RecalculateMasterTotalsLocalAsync();
            _detailError = null;
            _isDirty = true;
            BumpDetailGridRevision();
            return;
        }

        try
        {
            Logger.LogDebug(
                "Delete detail row. DetailEntity={DetailEntity}, Pk={Pk}",
                _detailSchema.EntityKey,
                detailPk);
            await Repository.DeleteAsync(_detailSchema, detailPk);
            var masterPk = GetMasterPkValue();
            if (!string.IsNullOrWhiteSpace(masterPk))
                await LoadDetailRowsAsync(masterPk!);
            // The master row is updated here, outside SaveAsync, so its stored totals match the
            // remaining lines.
            await RecalculateAndPersistMasterTotalsAsync();
            if (!suppressDetailDeletedSnackbar)
                Snackbar.Add(L["MasterDetailEdit_DetailRowDeleted"], Severity.Success);
        }
        catch (Exception ex)
        {
            _detailError = ex.Message;
        }
    }

    /// <summary>Required columns on the detail form must not be blank when flushing an unsaved (new) row.</summary>
    private static bool DetailRowMeetsRequiredForPersist(EntitySchema schema, EntityRow row)
    {
        foreach (var c in schema.GetFormColumns())
        {
            if (!c.Required || c.Primary)
                continue;
            var s = row.GetValue(c.Name, "").Trim();
            if (string.IsNullOrWhiteSpace(s))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Lines without a key are inserted and lines with a key are updated, each after restoring FK,
    /// MaKho and CK2 from the header. New lines with blank required columns are set aside. After
    /// inserts the lines are reloaded, the master totals are written, and set-aside lines are added
    /// back before the exception reports them.
    /// </summary>
    private async Task PersistAllDetailsAsync()
    {
        if (_detailSchema == null || _detailPkName == null) return;
        if (_detailRows.Count == 0) return;

        // Blank unsaved lines are dropped first so they are neither inserted nor counted as
        // incomplete.
        var removedEmptyUnsavedRows = RemoveEmptyUnsavedDetailRows();
        if (_detailRows.Count == 0)
        {
            // If only blank lines existed, the master is still updated so stored totals reflect an
            // empty detail list.
            if (removedEmptyUnsavedRows > 0)
                await RecalculateAndPersistMasterTotalsAsync();
            return;
        }

        Logger.LogDebug(
            "PersistAllDetails started. EntityKey={EntityKey}, DetailEntity={DetailEntity}, RowCount={RowCount}, PkColumn={PkColumn}",
            EntityKey,
            _detailSchema.EntityKey,
            _detailRows.Count,
            _detailPkName);

        var updatedCount = 0;
        var skippedCount = removedEmptyUnsavedRows;
        var insertedCount = 0;
        var incompleteRows = new List<EntityRow>();

        foreach (var row in _detailRows)
        {
            var detailPk = row.GetPrimaryKeyValue(_detailSchema)?.Trim();
            if (string.IsNullOrWhiteSpace(detailPk))
            {
                EnsureDetailForeignKeyValue(row);
                EnsureDetailMaKhoFromMaster(row);
                EnsureDetailCKFromMaster(row);
                // New rows missing a required value are not inserted; they stay in the editor and
                // the save reports them once the other rows are stored.
                if (!DetailRowMeetsRequiredForPersist(_detailSchema, row))
                {
                    skippedCount++;
                    incompleteRows.Add(row);
                    Logger.LogDebug(
                        "PersistAllDetails skipped new row (required columns not filled). DetailEntity={DetailEntity}",
                        _detailSchema.EntityKey);
                    continue;
                }

                Logger.LogDebug(
                    "PersistAllDetails inserting detail row. DetailEntity={DetailEntity}",
                    _detailSchema.EntityKey);
                await Repository.InsertAsync(_detailSchema, row);
                insertedCount++;
                continue;
            }

            Logger.LogDebug(
                "PersistAllDetails updating detail row. DetailEntity={DetailEntity}, Pk={Pk}",
                _detailSchema.EntityKey,
                detailPk);
            EnsureDetailForeignKeyValue(row);
            EnsureDetailMaKhoFromMaster(row);
            EnsureDetailCKFromMaster(row);
            await Repository.UpdateAsync(_detailSchema, detailPk, row);
            updatedCount++;
        }

        if (insertedCount > 0)
        {
            // Identity PK: reload so any later UPDATE uses the real key.
            var masterPk = GetMasterPkValue();
            if (!string.IsNullOrWhiteSpace(masterPk))
                await LoadDetailRowsAsync(masterPk!);
        }

        Logger.LogDebug(
            "PersistAllDetails completed. DetailEntity={DetailEntity}, Inserted={InsertedCount}, Updated={UpdatedCount}, Skipped={SkippedCount}",
            _detailSchema.EntityKey,
            insertedCount,
            updatedCount,
            skippedCount);
        // Runs even when some lines were incomplete, so the stored master matches the stored
        // lines.
        await RecalculateAndPersistMasterTotalsAsync();

        if (incompleteRows.Count > 0)
        {
            // The reload above returns only stored rows, so the incomplete ones are put back.
            _detailRows.AddRange(incompleteRows.Except(_detailRows).ToList());
            BumpDetailGridRevision();
            // Thrown after the master and complete lines are stored; SaveAsync turns it into
            // `_error` and keeps the draft dirty.
            throw new InvalidOperationException(L["MasterDetailEdit_DetailRowsMissingRequired", incompleteRows.Count]);
        }
    }

    /// <summary>
    /// Drops in-memory product rows the user never filled. Runs before totals recalc and persist so the editor
    /// does not keep stale blanks; covers empty grid clicks, draft clutter, and the initial blank create row.
    /// </summary>
    private int RemoveEmptyUnsavedDetailRows()
    {
        if (_detailSchema == null || _detailRows.Count == 0)
            return 0;

        var initialCount = _detailRows.Count;
        _detailRows = _detailRows
            .Where(row => !IsEmptyUnsavedProductDetailRow(row))
            .ToList();

        var removedCount = initialCount - _detailRows.Count;
        if (removedCount == 0)
            return 0;

        BumpDetailGridRevision();
        Logger.LogDebug(
            "Removed empty unsaved detail rows before save. DetailEntity={DetailEntity}, Removed={RemovedCount}",
            _detailSchema.EntityKey,
            removedCount);
        return removedCount;
    }

    /// <summary>
    /// A row counts as empty when it has no key and its primary field is blank, even if other cells
    /// hold values. For example, a new line with only a quantity but no product is dropped.
    /// </summary>
    private bool IsEmptyUnsavedProductDetailRow(EntityRow row)
    {
        if (_detailSchema == null)
            return false;

        var detailPk = row.GetPrimaryKeyValue(_detailSchema)?.Trim();
        if (!string.IsNullOrWhiteSpace(detailPk))
            return false; // Already persisted (has PK)

        var primaryFieldValue = row.GetValue(_detailSchema.GetPrimaryFieldName(), "").Trim();
        return string.IsNullOrWhiteSpace(primaryFieldValue); // Unsaved with blank primary field
    }

    /// <summary>
    /// Used after detail writes so the stored master totals follow the stored lines.
    /// </summary>
    private async Task RecalculateAndPersistMasterTotalsAsync()
    {
        await RecalculateMasterTotalsLocalAsync();
        await PersistMasterAsync("detail-total-recalc");
    }

    /// <summary>
    /// Skipped when the master has no key yet, such as in create mode before the insert. The reason
    /// is only logged.
    /// </summary>
    private async Task PersistMasterAsync(string reason)
    {
        if (_masterSchema == null || _model == null)
            return;

        var masterPk = _model.GetPrimaryKeyValue(_masterSchema);
        if (string.IsNullOrWhiteSpace(masterPk))
            return;

        Logger.LogDebug(
            "Persist master update. Reason={Reason}, EntityKey={EntityKey}, Pk={Pk}",
            reason,
            EntityKey,
            masterPk);

        await Repository.UpdateAsync(_masterSchema, masterPk, _model);
    }

    /// <summary>
    /// Returns null for blank keys, including when no draft or schema is loaded.
    /// </summary>
    private string? GetMasterPkValue()
    {
        var fromModel = _model?.GetPrimaryKeyValue(_masterSchema);

        if (!string.IsNullOrWhiteSpace(fromModel))
            return fromModel;

        return null;
    }

    /// <summary>
    /// The row's own MaBG wins; otherwise the default resolved at load, which may be null.
    /// </summary>
    private string? GetMasterMaBG()
    {
        if (_model == null)
            return _defaultMaBG;

        var value = _model.GetValue("MaBG", "").Trim();
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        return _defaultMaBG;
    }

    /// <summary>
    /// Null when there is no draft or MaKH is blank.
    /// </summary>
    private string? GetMasterMaKH()
    {
        if (_model == null)
            return null;

        var value = _model.GetValue("MaKH", "").Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Never throws. Both a timeout and any other failure are logged and yield null.
    /// </summary>
    private async Task<string?> ResolveDefaultMaBGAsync()
    {
        try
        {
            return await EntityEditRepository.ResolveDefaultMaBGAsync(AppDb, ResolveDefaultMaBgTimeout);
        }
        catch (OperationCanceledException)
        {
            Logger.LogWarning("Resolve default MaBG timed out after {TimeoutMs}ms.", ResolveDefaultMaBgTimeout.TotalMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to resolve default MaBG.");
            return null;
        }
    }

    private void EnsureDetailForeignKeyValue(EntityRow row)
    {
        if (_detailSchema == null || _masterSchema == null || _model == null || _schema == null)
            return;

        // Explicit detail FK column wins; otherwise the master PK name when the detail has it, else ID1.
        var detailFkColumn = EntityRepository.ResolveDetailForeignKeyColumn(_masterSchema, _detailSchema)?.Name;

        // Nothing happens when the resolved FK column is absent from the detail schema.
        if (!_detailSchema.Columns.Any(c => string.Equals(c.Name, detailFkColumn, StringComparison.OrdinalIgnoreCase)))
            return;

        var masterPkCol = _masterSchema.GetPrimaryKeyColumn();
        if (masterPkCol == null)
            return;

        var masterPk = _model.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(masterPk))
            return;

        var detailFk = row.GetValue(detailFkColumn, "").Trim();
        // The comparison ignores case, so "a1" already matches master "A1" and is kept; any other
        // value, blank included, is replaced with the master key.
        if (!string.IsNullOrWhiteSpace(detailFk) &&
            string.Equals(detailFk, masterPk, StringComparison.OrdinalIgnoreCase))
            return;

        row[detailFkColumn] = masterPk;
        Logger.LogDebug(
            "Restored missing detail FK before update. DetailEntity={DetailEntity}, FkColumn={FkColumn}, FkValue={FkValue}",
            _detailSchema.EntityKey,
            detailFkColumn,
            masterPk);
    }

    /// <summary>
    /// Mirror the master header warehouse (<c>MaKho</c>) onto a detail row when the column exists on master and detail and the row value is empty.
    /// </summary>
    private void EnsureDetailMaKhoFromMaster(EntityRow row)
    {
        if (_detailSchema == null || _masterSchema == null || _model == null)
            return;
        if (!_detailSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
            return;
        if (!_masterSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
            return;

        var masterKho = _model.GetValue("MaKho", "").Trim();
        if (string.IsNullOrWhiteSpace(masterKho))
            return;

        if (!string.IsNullOrWhiteSpace(row.GetValue("MaKho", "").Trim()))
            return;

        row["MaKho"] = masterKho;
    }

    /// <summary>
    /// Applies master <c>CK</c> to detail <c>CK2</c> when the master value is non-zero and the detail value is zero or blank.
    /// </summary>
    private void EnsureDetailCKFromMaster(EntityRow row)
    {
        if (_detailSchema == null || _masterSchema == null || _model == null)
            return;
        if (!_detailSchema.Columns.Any(c => string.Equals(c.Name, "CK2", StringComparison.OrdinalIgnoreCase)))
            return;
        if (!_masterSchema.Columns.Any(c => string.Equals(c.Name, "CK", StringComparison.OrdinalIgnoreCase)))
            return;

        // A blank or non-numeric master CK counts as 0 and copies nothing.
        var masterCk = _model.GetDecimal("CK") ?? 0m;
        if (masterCk == 0)
            return;

        // Only an empty or zero line rate is filled; for example, a master CK of 5 fills CK2 "0"
        // but leaves CK2 "3" alone.
        var rowCk = row.GetDecimal("CK2") ?? 0m;
        if (rowCk != 0)
            return;

        row["CK2"] = masterCk.ToString(CultureInfo.InvariantCulture);
    }
}
