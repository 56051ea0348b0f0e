/*
 * Drives a schema-configured list screen: each parameter change resolves an entity schema, builds
 * the grid's column set, resets paging, sorting and filters, and loads the first page. Column
 * order and visibility come from the schema, optionally narrowed by a fixed filter. Saved grid
 * metadata from the column provider can then reorder, add or hide columns, and the visible set is
 * turned into a cloned list schema. Imports upsert sheet rows by primary key on one connection,
 * then reload the list.
 */
using System.Text.Json;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Settings;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.Views.ListView;

public partial class EntityList : ComponentBase, IDisposable
{
    /// <summary>
    /// Content type used for .xlsx spreadsheet downloads.
    /// </summary>
    private const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILogger<EntityList> Log { get; set; } = default!;
    [Inject] private IGridColumnProvider GridProvider { get; set; } = default!;
    [Inject] private ICurrentUserAccessor CurrentUserAccessor { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private SysReportExcelTemplateService ExcelTemplateReportService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IPdfImagePathResolver PdfImagePathResolver { get; set; } = default!;

    private string? _databaseDisplayName;

    private string? ResolveDatabaseDisplayName()
    {
        // Yields the claim only for an authenticated user with a non-blank "InitialCatalog" value;
        // otherwise null.
        var u = CurrentUserAccessor.User;
        if (u is null || u.Identity?.IsAuthenticated != true) return null;
        var cat = u.FindFirst("InitialCatalog")?.Value;
        return string.IsNullOrWhiteSpace(cat) ? null : cat;
    }

    [Parameter] public RenderFragment<EntityRow>? RowActions { get; set; }

    [Parameter] public bool UseDatabaseColumnVisibility { get; set; } = false;

    [Parameter] public string? FixedFilter { get; set; }

    private EntitySchema? _config;
    private EntitySchema? _masterSchema;
    private EntitySchema? _masterListSchema;
    private Type? _customRowActionsType;
    private EntitySchema? _detailSchema;
    private bool _detailDialogOpen;
    private bool _importOpen;
    private bool _detailIsCreate;
    private EntityRow? _detailEditModel;
    private string? _detailError;
    private string? _selectedMasterPk;
    private bool _confirmDeleteOpen;
    private string? _deletePkValue;
    private string? _error;

    /// <summary>
    /// True only when the latest list load reported at least one row.
    /// </summary>
    private bool HasTemplateExportTarget => _masterTotalCount > 0;

    private int _masterTotalCount;

    private string? _masterSortColumn;
    private bool _masterSortDescending;
    private CancellationTokenSource? _masterSearchDebounceCts;
    private CancellationTokenSource? _masterQuickFilterDebounceCts;
    private bool _masterHasSoftDelete;
    private string? _masterDateRangeParameterKey;
    private string? _masterDateRangeColumnName;
    private string? _masterDateRangeLabel;
    private double _excelProgressPercent;
    private bool _reportExportBusy;
    private EntityListTreeDefinition? _listTreeDef;
    private string? _selectedNode;
    private bool _masterSidebarVisible;

    private bool HasMasterLeftSidebar => _listTreeDef is not null || HasMasterParameterFilters;

    private int MasterSidebarMd => _listTreeDef is not null ? 2 : 2;

    /// <summary>
    /// Widths are in MudBlazor's 12-column grid, so the content takes 10 units beside a visible
    /// sidebar and all 12 without it.
    /// </summary>
    private int MasterContentMd => _masterSidebarVisible ? 12 - MasterSidebarMd : 12;

    private IReadOnlyDictionary<string, object?>? _masterFixedListFilters;

    /// <summary>
    /// A null schema or key still yields "_List"; a key " Orders " gives "Orders_List".
    /// </summary>
    private string SysReportListTemplateKey => _masterSchema?.EntityKey?.Trim() + "_List";

    private IReadOnlyList<EntityColumn> MasterDisplayColumns =>
        _masterListColumns.Where(c => !_masterHiddenColumns.Contains(c.Name)).ToList();

    protected override async Task OnParametersSetAsync()
    {
        // Every piece of state from the previous entity is cleared before any early return, so no
        // stale rows or columns show for a new key.
        _loading = true;
        _error = null;
        _databaseDisplayName = ResolveDatabaseDisplayName();
        _config = null;
        _masterSchema = null;
        _masterListSchema = null;
        _detailSchema = null;
        _masterDateRangeParameterKey = null;
        _masterDateRangeColumnName = null;
        _masterDateRangeLabel = null;
        _masterNgayLapRange = new DateRange(null, null);
        _masterFixedListFilters = null;
        _masterListColumns = [];
        _masterHiddenColumns.Clear();
        _masterColumnMeta = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
        _masterRows = [];
        _selectedMasterPk = null;
        _detailDialogOpen = false;
        _detailError = null;

        if (string.IsNullOrWhiteSpace(EntityKey))
        {
            _error = "Missing entity key.";
            return;
        }

        try
        {
            _config = await ResolveEntitySchemaAsync(EntityKey);
            _masterSchema = _config;
            // Looks up a row-actions type by naming convention in this assembly, ignoring case; it
            // stays null when no such type exists.
            string customRowActionsTypeName = $"Sydara.Components.{EntityKey}.{EntityKey}RowActions";
            _customRowActionsType = GetType().Assembly.GetType(customRowActionsTypeName, throwOnError: false, ignoreCase: true);
            _detailSchema = _config.Detail;
            if (_masterSchema is null)
            {
                throw new InvalidOperationException(
                    "Master schemas are missing in configuration.");
            }

            _masterListSchema = _masterSchema;
            // A non-blank FixedFilter parameter takes precedence over the schema's own list
            // filter.
            var fixedFilter = !string.IsNullOrWhiteSpace(FixedFilter)
                ? FixedFilter
                : _masterListSchema!.List?.FixedFilter;
            _masterFixedListFilters = FixedFilterParser.Parse(fixedFilter);

            // Must run after the fixed filters are parsed, because building the base columns drops
            // a "SiLe" column when those filters contain it.
            await RebuildMasterListColumnsFromSettingsAsync();

            _masterPage = 1;
            _masterPageSize = 20;
            _masterTotalCount = 0;
            _masterPageCount = 1;
            _masterSearch = "";
            _masterSortColumn = null;
            _masterSortDescending = false;
            _masterColumnQuickFilters.Clear();
            _masterParameterFilters.Clear();
            _listTreeDef = _masterListSchema?.List?.Tree ?? _masterSchema.List?.Tree;
            _selectedNode = null;
            _masterSidebarVisible = false;
            _masterHasSoftDelete = !string.IsNullOrWhiteSpace(_masterSchema.SoftDelete);
            _masterListActiveOnly = true;
            ResolveMasterDateRangeParameterBindings();
            // Defaults to the current month: first day through first day plus one month minus one
            // day, so in a leap-year February the range ends on the 29th.
            if (HasMasterNgayLapDateRangeFilter)
            {
                var now = DateTime.Today;
                var firstDay = new DateTime(now.Year, now.Month, 1);
                var lastDay = firstDay.AddMonths(1).AddDays(-1);
                _masterNgayLapRange = new DateRange(firstDay, lastDay);
            }

            // Loads page 1 only after paging, sorting, filters and the date range have all been
            // reset.
            await RefreshMasterAsync();
        }
        catch (KeyNotFoundException ex)
        {
            // Schema lookup failures and any other error become the screen's error text instead of
            // propagating; loading is cleared either way.
            _error = ex.Message;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task<EntitySchema> ResolveEntitySchemaAsync(string entityKey) =>
        await SchemaMenuRepository.ResolveEntitySchemaAsync(entityKey);

    private List<EntityColumn> BuildBaseMasterListColumns()
    {
        if (_masterSchema is null)
        {
            return [];
        }

        List<EntityColumn> columnsSource;
        // Schema mode uses the list schema's configured list columns. Database mode takes every
        // named schema column, keeping the first of each case-insensitive duplicate.
        if (!UseDatabaseColumnVisibility)
        {
            columnsSource = _masterListSchema?.GetListColumns().ToList() ?? _masterSchema.GetListColumns().ToList();
        }
        else
        {
            columnsSource = _masterSchema.Columns
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var pkName = _masterSchema.PrimaryKey?.Trim();
            if (!string.IsNullOrWhiteSpace(pkName))
            {
                var pkIdx = columnsSource.FindIndex(c => string.Equals(c.Name, pkName, StringComparison.OrdinalIgnoreCase));
                // An index of 0 (already first) or -1 (not found) leaves the order alone; [Name,
                // Id, Code] with key "id" becomes [Id, Name, Code].
                if (pkIdx > 0)
                {
                    var pkCol = columnsSource[pkIdx];
                    columnsSource.RemoveAt(pkIdx);
                    columnsSource.Insert(0, pkCol);
                }
            }
        }

        var fixedFilters = _masterFixedListFilters;
        // A column whose value the fixed filter pins is removed from the grid.
        if (fixedFilters is not null && fixedFilters.Count > 0 &&
            fixedFilters.Keys.Any(k => string.Equals(k, "SiLe", StringComparison.OrdinalIgnoreCase)))
        {
            columnsSource = columnsSource
                .Where(c => !string.Equals(c.Name, "SiLe", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return columnsSource;
    }

    private async Task RebuildMasterListColumnsFromSettingsAsync()
    {
        if (_masterSchema is null)
        {
            return;
        }

        // Starts from the full master schema so a previous clone's narrowed columns never feed
        // into the rebuild.
        _masterListSchema = _masterSchema;
        _masterListColumns = BuildBaseMasterListColumns();

        // Order matters: metadata loading may reorder, add and hide columns, and the schema clone
        // is built only from that result.
        await LoadMasterGridMetadataAsync();
        ApplyCurrentMasterColumnsToListSchema();
    }

    private void OpenImport()
    {
        if (_masterSchema is null)
        {
            return;
        }

        _importOpen = true;
    }

    private void OnImportOpenChanged(bool open) => _importOpen = open;

    /// <summary>
    /// Each row is looked up by primary key on one shared connection: a found record is updated
    /// with the sheet's values over its stored ones (columns the sheet lacks keep theirs),
    /// otherwise the row is inserted. A row with a blank key is always inserted. The counts are
    /// written back on the batch for the caller to read.
    /// </summary>
    private async Task OnImportRowsAsync(ImportListDialog.ImportRowsBatch batch)
    {
        var rows = batch.Rows;
        if (_masterSchema is null || rows.Count == 0)
        {
            return;
        }

        var inserted = 0;
        var updated = 0;
        // The connection is shared by every lookup, update and insert in the batch and is disposed
        // when the method exits.
        await using var conn = await Repository.AcquireConnectionAsync(connectionName: "importMasterRows");
        foreach (var row in rows)
        {
            var pkValue = row.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(pkValue) &&
                await Repository.GetByPrimaryKeyAsync(_masterSchema, pkValue, conn, includeSoftDeleted: true) is { } stored)
            {
                foreach (var kv in row)
                    stored[kv.Key] = kv.Value;
                await Repository.UpdateAsync(_masterSchema, pkValue, stored, conn);
                updated++;
            }
            else
            {
                await Repository.InsertAsync(_masterSchema, row, conn);
                inserted++;
            }
        }

        batch.Inserted = inserted;
        batch.Updated = updated;
        await RefreshMasterAsync();
    }
    /// <summary>
    /// Page 3 of size 20 with 45 rows shows entries 41 to 45; an empty list shows 0 to 0.
    /// </summary>
    private int MasterFromEntry =>
        _masterTotalCount == 0 ? 0 : (_masterPage - 1) * _masterPageSize + 1;

    private int MasterToEntry =>
        Math.Min(_masterPage * _masterPageSize, _masterTotalCount);

    private string MasterEditBasePath =>
        $"/{MasterDetailRoutePrefix.Trim('/')}/{Uri.EscapeDataString(EntityKey)}";

    private string MasterListHeading =>
        _config?.Title ?? "";

    private string ListTreePanelTitle =>
        !string.IsNullOrWhiteSpace(_listTreeDef?.Title) ? _listTreeDef!.Title! : MasterListHeading;

    private async Task LoadMasterGridMetadataAsync()
    {
        if (_masterSchema is null)
        {
            return;
        }

        var lang = _masterSchema.LangKey;
        // Without a language key, hidden columns and metadata are left as they were.
        if (string.IsNullOrWhiteSpace(lang))
        {
            return;
        }

        _masterHiddenColumns.Clear();

        var names = _masterListColumns.Select(c => c.Name).ToList();
        var meta = await GridProvider.GetAsync(lang, names);
        _masterColumnMeta = meta;

        // Once any column has saved settings, the module counts as customised and unsaved columns
        // are hidden.
        var hasPersistedMetadata = meta.Values.Any(HasPersistedModuleGridMetadata);
        if (hasPersistedMetadata)
        {
            EnsureMasterListColumnsContainSavedVisibleColumns(meta);
        }

        // A stable sort by saved display index; columns without one go last in their original
        // order. A (none), B (2), C (1) becomes C, B, A.
        _masterListColumns = _masterListColumns
            .Select((c, i) => (c, i, meta.TryGetValue(c.Name, out var m) ? m.DisplayIndex : (int?)null))
            .OrderBy(x => x.Item3 ?? int.MaxValue)
            .ThenBy(x => x.i)
            .Select(x => x.c)
            .ToList();

        foreach (var c in _masterListColumns)
        {
            // The first column can never be hidden.
            if (!CanHideMasterColumn(c))
            {
                continue;
            }

            if (_masterColumnMeta.TryGetValue(c.Name, out var colMeta))
            {
                // A column is hidden when its metadata marks it invisible, or when the module has
                // saved settings but this column has none.
                if (!colMeta.IsVisible || (hasPersistedMetadata && !HasPersistedModuleGridMetadata(colMeta)))
                {
                    _masterHiddenColumns.Add(c.Name);
                }
            }
            else if (hasPersistedMetadata)
            {
                // Module already has saved grid settings; columns without a persisted row stay hidden.
                _masterHiddenColumns.Add(c.Name);
            }
        }
    }

    private void EnsureMasterListColumnsContainSavedVisibleColumns(
        IReadOnlyDictionary<string, ColumnDisplayMetadata> meta)
    {
        if (_masterSchema is null || meta.Count == 0)
        {
            return;
        }

        var schemaByName = _masterSchema.Columns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var existingNames = _masterListColumns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Saved visible columns missing from the list are appended in display-index order, then by
        // name.
        foreach (var kv in meta
                     .Where(kv => kv.Value.IsVisible && HasPersistedModuleGridMetadata(kv.Value))
                     .OrderBy(kv => kv.Value.DisplayIndex ?? int.MaxValue)
                     .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Add returns false for a name already present, so existing columns and duplicates are
            // skipped.
            if (string.IsNullOrWhiteSpace(kv.Key) || !existingNames.Add(kv.Key))
            {
                continue;
            }

            // Uses the schema's definition when one exists; otherwise a bare column carrying only
            // the name.
            _masterListColumns.Add(schemaByName.TryGetValue(kv.Key, out var schemaColumn)
                ? schemaColumn
                : new EntityColumn { Name = kv.Key });
        }
    }

    private void ApplyCurrentMasterColumnsToListSchema()
    {
        if (_masterSchema is null)
        {
            return;
        }

        // Visible names are trimmed and deduplicated case-insensitively before becoming the
        // clone's list columns.
        var columns = _masterListColumns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !_masterHiddenColumns.Contains(c.Name))
            .Select(c => c.Name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var pk = _masterSchema.PrimaryKey?.Trim();
        // The primary key goes in front only if it is hidden or absent and the schema asks for it
        // to be prepended.
        if (!string.IsNullOrWhiteSpace(pk) &&
            !columns.Contains(pk, StringComparer.OrdinalIgnoreCase) &&
            _masterSchema.ShouldAutoPrependPrimaryKeyToListShowColumns())
        {
            columns.Insert(0, pk);
        }

        // If every column ended up hidden, all listed columns are used instead, so the grid never
        // requests zero columns.
        if (columns.Count == 0)
        {
            columns = _masterListColumns
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => c.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // With no named columns at all, the unmodified master schema serves as the list schema.
        if (columns.Count == 0)
        {
            _masterListSchema = _masterSchema;
            return;
        }

        _masterListSchema = CloneSchemaWithListColumns(_masterSchema, columns);
    }

    /// <summary>
    /// Mask, display index, column size or format each count as saved settings; visibility and
    /// header caption alone do not.
    /// </summary>
    private static bool HasPersistedModuleGridMetadata(ColumnDisplayMetadata metadata) =>
        metadata.Mask.HasValue
        || metadata.DisplayIndex.HasValue
        || metadata.ColSize.HasValue
        || !string.IsNullOrWhiteSpace(metadata.Format);

    private string GetMasterHeaderText(EntityColumn c) =>
        _masterColumnMeta.TryGetValue(c.Name, out var m) && !string.IsNullOrWhiteSpace(m.HeaderCaption)
            ? m.HeaderCaption
            : c.Name;

    private bool CanHideMasterColumn(EntityColumn c)
    {
        // With one column or none, nothing can be hidden.
        if (_masterListColumns.Count <= 1)
        {
            return false;
        }

        var first = _masterListColumns.First();
        // Compares names case-insensitively, so any column sharing the first column's name is also
        // kept visible.
        return !string.Equals(c.Name, first.Name, StringComparison.OrdinalIgnoreCase);
    }
}
