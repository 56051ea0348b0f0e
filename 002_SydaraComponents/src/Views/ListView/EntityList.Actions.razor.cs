/*
 * Action handlers for the entity list. They build the master export request from the current
 * search, filters, date range and SQL parameters; seed, generate and download the Excel list
 * template and open its designer; name the PDF and load the selected row with its details and
 * company data for printing; and drive the quick-edit dialog, delete confirmation, tree-parent
 * filter and sidebar toggle. Handlers that change data or filters end with RefreshMasterAsync so
 * the grid shows the change. Errors go to the snackbar or to an error field instead of
 * propagating.
 */
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.Views.ListView;

public partial class EntityList : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds an unsorted request for the caller's page and page size, carrying the same search,
    /// soft-delete setting and filters as the on-screen list.
    /// </summary>
    private EntityListRequest BuildMasterExportListRequest(int page, int pageSize)
    {
        var schema = _masterListSchema ?? _masterSchema ?? throw new InvalidOperationException("Master schema is not loaded.");
        bool hasSqlStore = !string.IsNullOrWhiteSpace(schema.List?.Store);

        var req = new EntityListRequest(
            Schema: schema,
            Page: page,
            PageSize: pageSize,
            Search: string.IsNullOrWhiteSpace(_masterSearch) ? null : _masterSearch,
            SortColumn: null,
            SortDescending: false,
            IncludeSoftDeleted: !_masterListActiveOnly)
        {
            FixedListFilters = BuildRuntimeMasterFixedListFilters()
        };

        // Later writes win on a case-insensitive key: column quick filters first, then parameter
        // filters, then the date range, so a quick filter named "ngayLap" is replaced by the range
        // value.
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _masterColumnQuickFilters)
            merged[kv.Key] = kv.Value;
        if (!hasSqlStore)
        {
            foreach (var kv in _masterParameterFilters)
                merged[kv.Key] = kv.Value;
        }

        if (HasMasterNgayLapDateRangeFilter)
        {
            // Falls back to "ngayLap" when no parameter key was configured for the date range.
            var key = _masterDateRangeParameterKey ?? "ngayLap";
            merged[key] = new EntityDateRangeQuickFilterValue(_masterNgayLapRange.Start, _masterNgayLapRange.End);
        }

        // QuickFilters is set only when something was merged, so an unfiltered request keeps the
        // record's default.
        if (merged.Count > 0)
            req = req with { QuickFilters = merged };

        var listDef = schema.List;
        if (listDef != null)
        {
            // SQL parameters are built for a stored-procedure list, or for a tree list once a
            // parent node has put a parameter filter in place.
            var sqlParams = BuildMasterSqlParameters(listDef, hasSqlStore || (_listTreeDef != null && _masterParameterFilters.Count > 0));
            // An empty SqlParameters set is still attached when the list declares parameters.
            if (sqlParams.Count > 0 || (listDef.Parameters?.Count ?? 0) > 0)
                req = req with { SqlParameters = sqlParams };
        }

        return req;
    }

    private async Task DownloadBlankMasterReportTemplateXlsxAsync()
    {
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_masterSchema.EntityKey))
            return;

        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var createdBy = authState.User.Identity?.Name?.Trim();
            // An anonymous user yields an empty creator name rather than null.
            if (string.IsNullOrEmpty(createdBy))
                createdBy = "";
            var reportKey = _masterSchema.EntityKey.Trim();

            // Seeding first stores a template with this list's columns when none exists, so the
            // fetch below reads that template.
            await SeedListTemplateAsync();
            var bytes = await ExcelTemplateReportService.GetOrSeedEntityXlsxTemplateAsync(SysReportListTemplateKey, createdBy);
            // The download is named after the entity key, not after SysReportListTemplateKey.
            var fileName = reportKey + ".xlsx";
            // The JS helper takes the file name, MIME type and base64 content, and triggers the
            // browser download.
            await JS.InvokeVoidAsync(
                "sydaraDownloadBase64File",
                fileName,
                XlsxMime,
                Convert.ToBase64String(bytes));
            Snackbar.Add(L["MasterDetailEdit_BlankTemplateDownloaded", fileName], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Generates the list template from the embedded seed and downloads it without storing it.
    /// </summary>
    private async Task GenerateListTemplateFromEmbeddedSeedAsync()
    {
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_masterSchema.EntityKey))
            return;

        try
        {
            var reportKey = _masterSchema.EntityKey.Trim();

            var cols = ListTemplateHeaderColumns();


            var bytes = await ExcelTemplateReportService.TryGenerateEntityTemplateFromEmbeddedAsync(
                listTemplate: true,
                columns: cols);

            // A null or empty result means no embedded seed was found; the message names the
            // pattern "EntityKey_List.xlsx", not the real key.
            if (bytes is null || bytes.Length == 0)
            {
                Snackbar.Add(L["MasterDetailEdit_TemplateFileNotFound", "EntityKey_List.xlsx"], Severity.Error);
                return;
            }

            var fileName = reportKey + "_List.xlsx";
            await JS.InvokeVoidAsync(
                "sydaraDownloadBase64File",
                fileName,
                XlsxMime,
                Convert.ToBase64String(bytes));

            Snackbar.Add(L["MasterDetailEdit_BlankTemplateDownloaded", fileName], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Uses the displayed columns when there are any, otherwise every list column, pairing each
    /// column name with its header text.
    /// </summary>
    private List<SysReportExcelTemplateService.TemplateHeaderColumn> ListTemplateHeaderColumns() =>
        (MasterDisplayColumns.Count > 0 ? MasterDisplayColumns : _masterListColumns)
            .Select(c => new SysReportExcelTemplateService.TemplateHeaderColumn(
                c.Name,
                GetMasterHeaderText(c)))
            .ToList();

    /// <summary>
    /// The list template ("{EntityKey}_List") is seeded from the shipped list template with this
    /// list's columns in its header rows, so the blank download, the designer and the filled export
    /// meet a template whose placeholders name real columns. An existing template is kept.
    /// </summary>
    private async Task SeedListTemplateAsync()
    {
        // An existing database template is never overwritten, so designer edits survive.
        if (await ExcelTemplateReportService.TryGetEntityXlsxTemplateFromDatabaseAsync(SysReportListTemplateKey) is not null)
            return;
        var bytes = await ExcelTemplateReportService.TryGenerateEntityTemplateFromEmbeddedAsync(listTemplate: true, columns: ListTemplateHeaderColumns());
        // Matches both null and zero-length output; in that case nothing is saved.
        if (bytes is not { Length: > 0 })
            return;
        var createdBy = (await AuthStateProvider.GetAuthenticationStateAsync()).User.Identity?.Name?.Trim() ?? "";
        await ExcelTemplateReportService.SaveEntityXlsxTemplateAsync(SysReportListTemplateKey, bytes, createdBy);
    }

    /// <summary>
    /// Examples: with key "HD" and a loaded row whose ID2 is "0012" the result is "HD-0012.pdf".
    /// Without ID2 it is "HD-" plus the primary key. With no selection it is "HD.pdf", or
    /// "report.pdf" when no schema is loaded.
    /// </summary>
    private string GetMasterPdfFileName()
    {
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_selectedMasterPk))
            return (_masterSchema?.EntityKey ?? "report").Trim() + ".pdf";

        // Searches only the rows already loaded on the current page, with an exact ordinal match
        // on the primary key.
        var row = _masterRows.FirstOrDefault(r =>
            string.Equals(r.GetPrimaryKeyValue(_masterSchema), _selectedMasterPk, StringComparison.Ordinal));
        var id2 = row?.GetValue("ID2", "")?.Trim();
        var entityKey = _masterSchema.EntityKey.Trim();
        if (!string.IsNullOrWhiteSpace(id2))
            return entityKey + "-" + id2 + ".pdf";
        return entityKey + "-" + _selectedMasterPk + ".pdf";
    }

    /// <summary>
    /// Returns an empty master row and an empty detail list when nothing is selected or the schema
    /// has no primary-key column.
    /// </summary>
    private async Task<(EntityRow Master, IReadOnlyList<EntityRow> Detail)> LoadMasterReportRowsAsync()
    {
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_selectedMasterPk))
            return (new EntityRow(), Array.Empty<EntityRow>());

        var pk = _masterSchema.GetPrimaryKeyColumn();
        if (pk is null)
            return (new EntityRow(), Array.Empty<EntityRow>());

        // The repository receives a one-entry search map keyed by the primary-key column name.
        var searchMap = new EntityRow { [pk.Name] = _selectedMasterPk };
        return await Repository.LoadExportRowsAsync(_masterSchema, _masterSchema.Detail, searchMap);
    }

    private Task<IReadOnlyDictionary<string, string>> LoadMasterReportCompanyValuesAsync() =>
        Repository.GetCompanyInfoValuesAsync();

    private Task<byte[]?> LoadMasterReportCompanyLogoAsync() => Repository.GetCompanyLogoAsync();

    /// <summary>
    /// A seeding failure shows an error and cancels navigation, so the designer never opens without
    /// a list template.
    /// </summary>
    private async Task NavigateToCategoryExcelTemplateDesigner()
    {
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_masterSchema.EntityKey))
            return;
        try
        {
            await SeedListTemplateAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
            return;
        }
        Nav.NavigateTo(
            "/settings/excel-template/" + Uri.EscapeDataString(_masterSchema.EntityKey.Trim()) + "?saveAsList=true");
    }

    /// <summary>
    /// Returns the same schema instance when the requested columns are empty or already match, so
    /// callers can compare references to detect a change.
    /// </summary>
    private static EntitySchema CloneSchemaWithListColumns(EntitySchema schema, IReadOnlyList<string> columnNames)
    {
        var normalized = NormalizeListColumnNames(columnNames);
        if (normalized.Count == 0) return schema;

        var current = NormalizeListColumnNames(schema.List?.ShowColumns);
        // Order counts but case does not: ["A","b"] equals ["a","B"], while ["B","A"] differs from
        // ["A","B"].
        if (current.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
            return schema;

        var list = CloneListDefinitionWithColumns(schema.List, normalized);
        // Only List is replaced; every other property listed is assigned from the source schema.
        return new EntitySchema
        {
            EntityKey = schema.EntityKey,
            EditViewType = schema.EditViewType,
            ViewType = schema.ViewType,
            ImportDialogType = schema.ImportDialogType,
            Title = schema.Title,
            TableName = schema.TableName,
            PrimaryKey = schema.PrimaryKey,
            PrimaryField = schema.PrimaryField,
            Columns = schema.Columns,
            List = list,
            LangKey = schema.LangKey,
            SoftDelete = schema.SoftDelete,
            GhiSo = schema.GhiSo,
            EditDetail = schema.EditDetail,
            EditType = schema.EditType,
            AllowPrimaryKeyEditOnCreate = schema.AllowPrimaryKeyEditOnCreate,
            CheckWarning = schema.CheckWarning,
            Tabs = schema.Tabs,
            RelatedTabs = schema.RelatedTabs,
            MaCongTo = schema.MaCongTo,
            CounterId1Column = schema.CounterId1Column,
            CounterId2Column = schema.CounterId2Column,
            MaCongToMap = schema.MaCongToMap,
            Detail = schema.Detail,
            DetailMasterPkParamName = schema.DetailMasterPkParamName,
            DetailForeignKeyColumn = schema.DetailForeignKeyColumn,
            Summary = schema.Summary,
            Charts = schema.Charts
        };
    }

    private static EntityListDefinition CloneListDefinitionWithColumns(EntityListDefinition? list, IReadOnlyList<string> columnNames)
    {
        // Both dictionaries are copied into new case-insensitive dictionaries, and a null source
        // gives an empty one, so the clone never has null maps.
        return new EntityListDefinition
        {
            Sql = list?.Sql,
            Store = list?.Store,
            FieldStores = list?.FieldStores is null
                ? new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Dictionary<string, string>>(list.FieldStores, StringComparer.OrdinalIgnoreCase),
            OrderBy = list?.OrderBy,
            Tree = list?.Tree,
            FixedFilter = list?.FixedFilter,
            Parameters = list?.Parameters is null
                ? new Dictionary<string, EntityListParameterBinding>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, EntityListParameterBinding>(list.Parameters, StringComparer.OrdinalIgnoreCase),
            ShowColumns = columnNames.ToList(),
        };
    }

    /// <summary>
    /// Drops blank entries, trims, and removes case-insensitive duplicates while keeping the first:
    /// [" A","a","","B"] becomes ["A","B"].
    /// </summary>
    private static List<string> NormalizeListColumnNames(IEnumerable<string>? columnNames)
    {
        if (columnNames is null) return new List<string>();
        return columnNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>editDetail "dialog": rows open, and new rows start, in the quick-edit dialog over the list.</summary>
    private bool EditsInDetailDialog =>
        string.Equals(_masterSchema?.EditDetail?.Trim(), "dialog", StringComparison.OrdinalIgnoreCase);

    /// <summary>The opened row becomes the selected one.</summary>
    private async Task OpenDetailDialogAsync(string pkVal)
    {
        // Assumes a loaded master schema; a missing row leaves the selection and dialog unchanged.
        var row = await Repository.GetByPrimaryKeyAsync(_masterSchema!, pkVal);
        if (row is null)
            return;
        _selectedMasterPk = pkVal;
        OpenDetailDialog(row, isCreate: false);
    }

    private void OpenDetailDialog(EntityRow model, bool isCreate)
    {
        // The dialog always edits with the master schema; the detail fields only hold the dialog's
        // state.
        _detailSchema = _masterSchema;
        _detailEditModel = model;
        _detailIsCreate = isCreate;
        _detailError = null;
        _detailDialogOpen = true;
    }

    private async Task SaveDetailAsync()
    {
        if (_detailSchema is null || _detailEditModel is null) return;

        try
        {
            if (_detailIsCreate)
            {
                await Repository.InsertAsync(_detailSchema, _detailEditModel);
            }
            else
            {
                // The update key comes from the edited model itself, trimmed; a blank key fails
                // before the repository is called.
                var pk = _detailEditModel.GetPrimaryKeyValue(_detailSchema)?.Trim();
                if (string.IsNullOrWhiteSpace(pk)) throw new InvalidOperationException("Primary key is missing.");
                await Repository.UpdateAsync(_detailSchema, pk, _detailEditModel);
            }

            // The dialog closes only after a successful save; on failure it stays open with the
            // error text. The list then shows the saved row.
            await CloseDetailDialogAsync();
            await RefreshMasterAsync();
        }
        catch (Exception ex)
        {
            // The error is logged and kept in _detailError, so the open dialog shows it.
            Log.LogError(ex, "Error saving detail: {ErrorMessage}", ex);
            _detailError = ex.Message;
        }
    }

    /// <summary>
    /// Resets all dialog state synchronously and returns a completed task so it can be awaited like
    /// other handlers.
    /// </summary>
    private Task CloseDetailDialogAsync()
    {
        _detailDialogOpen = false;
        _detailIsCreate = false;
        _detailEditModel = null;
        _detailError = null;
        return Task.CompletedTask;
    }

    private void CancelDeleteConfirm()
    {
        _confirmDeleteOpen = false;
        _deletePkValue = null;
    }

    private async Task ExecuteDeleteAsync()
    {
        // Does nothing unless a schema is loaded and a row was marked for deletion.
        if (_masterSchema is null || string.IsNullOrWhiteSpace(_deletePkValue))
            return;

        try
        {
            await Repository.DeleteAsync(_masterSchema, _deletePkValue);
            _confirmDeleteOpen = false;
            _deletePkValue = null;
            await RefreshMasterAsync();
        }
        catch (Exception ex)
        {
            // On failure the confirmation closes and the message goes to the list-level error,
            // while _deletePkValue keeps its value.
            _error = ex.Message;
            _confirmDeleteOpen = false;
        }
    }

    /// <summary>
    /// Selecting a tree node turns it into a parameter filter on the tree's filter column; a blank
    /// value removes that filter. It is ignored while the edit dialog is open or when the tree has
    /// no filter column.
    /// </summary>
    private async Task OnParentSelectedAsync(string? value)
    {
        if (_detailDialogOpen) return;
        var pFilter = _listTreeDef?.FilterColumn;
        if (string.IsNullOrWhiteSpace(pFilter)) return;

        _selectedNode = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (string.IsNullOrWhiteSpace(_selectedNode))
            _masterParameterFilters.Remove(pFilter);
        else
            _masterParameterFilters[pFilter] = _selectedNode;

        // Returns to page 1 because the filtered row count changes and the old page may no longer
        // exist.
        _masterPage = 1;
        await RefreshMasterAsync();
    }

    private async Task ClearParentFilterAsync()
    {
        var pFilter = _listTreeDef?.FilterColumn;
        if (string.IsNullOrWhiteSpace(pFilter)) return;

        _selectedNode = null;
        _masterParameterFilters.Remove(pFilter);
        _masterPage = 1;
        await RefreshMasterAsync();
    }

    private void ToggleMasterSidebar()
    {
        // The sidebar cannot be toggled while the edit dialog is open, or when the list has no
        // left sidebar.
        if (!HasMasterLeftSidebar || _detailDialogOpen) return;
        _masterSidebarVisible = !_masterSidebarVisible;
    }

    public void Dispose()
    {
        // Cancels any pending search or quick-filter debounce before disposing its token source,
        // so no delayed refresh runs after disposal.
        _masterSearchDebounceCts?.Cancel();
        _masterSearchDebounceCts?.Dispose();
        _masterQuickFilterDebounceCts?.Cancel();
        _masterQuickFilterDebounceCts?.Dispose();
    }
}
