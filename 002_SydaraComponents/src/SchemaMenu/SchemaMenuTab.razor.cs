/*
 * Edits per-entity schema overrides that live inside a single menu-schema JSON document, and
 * copies them to and from flat editor fields. On init it loads the latest document, menu groups
 * and entity keys, caches the provider's entity keys, then resolves the selected entity's schema
 * into the editor fields. Saving runs the other way: it deserializes the cached document,
 * overwrites a copy of the base schema with editor fields (all of them or one section), merges the
 * result with the current override JSON, and upserts it into SchemaOverrides by case-insensitive
 * entity key. It then persists and rebuilds the cached JSON, groups and keys from the saved
 * document. After each load or save it reloads the previews and the assigned menu group.
 */
using Sydara.Initialize;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.Json;

namespace Sydara.Components.SchemaMenu;

public partial class SchemaMenuTab : ComponentBase
{
    /// <summary>
    /// True only while an action passed to RunWithBusyAsync is running; the finally block clears
    /// it.
    /// </summary>
    private bool _tabBusy;
    /// <summary>
    /// Derived in PopulateStructuredEditorFromSchema and read in ApplyCoreFieldsToSchema, where it
    /// decides whether List.Sql or List.Store is written and which one is cleared.
    /// </summary>
    private ListSourceMode _listSourceMode;
    private bool _showMasterShowColumnsPicker;
    private bool _masterShowColumnsPickerLoading;
    private string? _masterShowColumnsPickerError;
    private bool _masterSourcePreviewLoading;
    private string? _masterSourcePreviewError;
    private string? _masterSourcePreviewHint;
    /// <summary>
    /// Kept in step with _columnsItems by EnsureSelectedColumnItem after the column list is
    /// rebuilt.
    /// </summary>
    private EntityColumn? _selectedColumnItem;
    /// <summary>
    /// Kept in step with _detailColumnsItems by EnsureSelectedDetailColumnItem, including after
    /// preview cells are merged in.
    /// </summary>
    private EntityColumn? _selectedDetailColumnItem;
    private bool _showDetailShowColumnsPicker;
    private bool _detailShowColumnsPickerLoading;
    private string? _detailShowColumnsPickerError;
    private bool _showEntityKeyOverlay;
    private EntityKeyOverlayMode _entityKeyOverlayMode;
    private string? _assignedMenuGroupIdForEditor;
    /// <summary>
    /// Switching to JsonDocument reloads the editor fields from the resolved schema, as
    /// SetEntityEditorModeAsync shows.
    /// </summary>
    private SchemaDesignerEntityMode _entityEditorMode;
    private bool _showSchemaPreview;
    private bool _listPreviewLoading;
    private string? _listPreviewError;
    private string? _listPreviewHint;
    private string? _listPreviewSourceLabel;
    private ListPreviewSingleRow? _listPreviewRow;
    private bool _summaryPreviewLoading;
    private string? _summaryPreviewError;
    private string? _summaryPreviewHint;

    [Inject]
    private SchemaMenuDesignerLogic Logic { get; set; } = default!;

    [Inject]
    private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

    [Inject]
    private SchemaProvider SchemaProvider { get; set; } = default!;

    [Inject]
    private INavMenuRepository NavMenuRepository { get; set; } = default!;

    [Inject]
    private AppDatabase AppDb { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Trims keys, drops blank ones and removes case-insensitive duplicates, keeping the first
    /// spelling: tab keys "Main", " main " and "" give just "Main".
    /// </summary>
    private IEnumerable<string> TabOptionKeys => _tabsItems
        .Select(x => (x.Key ?? "").Trim())
        .Where(x => x.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Order matters: the cached document and entity keys are loaded first, then provider keys,
    /// then the editor fields; the last step returns at once if no entity is selected.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadLatestAsync();
        await SchemaHydrateProviderKeysAsync();
        await LoadStructuredFromJsonAsync();
    }

    /// <summary>
    /// Replaces the cached JSON, menu group rows and entity keys together from one snapshot.
    /// </summary>
    private async Task ReloadLatestAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await Logic.LoadLatestAsync(cancellationToken);
        _menuSchemaJson = snapshot.MenuSchemaJson;
        _menuGroupRows = snapshot.MenuGroupRows;
        _entityKeys = snapshot.EntityKeys;
    }

    /// <summary>
    /// Menu groups are validated before the write. The caches are only updated after
    /// PersistMenuSchemaConfigAsync completes, so a failing persist leaves them unchanged. Groups
    /// are cloned, so later edits to the rows do not alter the saved document.
    /// </summary>
    private async Task PersistAndRefreshAsync(MenuSchemaDesignerConfigDocument doc, CancellationToken cancellationToken = default)
    {
        Logic.EnsureMenuGroupsValid(doc.MenuGroups);
        await Logic.PersistMenuSchemaConfigAsync(doc, cancellationToken);
        _menuSchemaJson = JsonSerializer.Serialize(doc, JsonOpts);
        _menuGroupRows = SchemaMenuDesignerLogic.CloneMenuGroups(doc.MenuGroups);
        _entityKeys = await Logic.BuildEntityKeysAsync(doc, cancellationToken);
    }

    private async Task SchemaHydrateProviderKeysAsync()
    {
        await SchemaProvider.EnsureInitializedAsync();
        var keys = SchemaProvider.GetAllEntityKeys().ToList();
        // Case-insensitive, so a lookup for "orders" matches a provider key "Orders".
        _providerEntityKeys = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The flag is reset even when the action throws. The exception still reaches the caller,
    /// because there is no catch here.
    /// </summary>
    private async Task RunWithBusyAsync(Func<Task> action)
    {
        _tabBusy = true;
        try
        {
            await action();
        }
        finally
        {
            _tabBusy = false;
        }
    }

    private async Task SetEntityEditorModeAsync(SchemaDesignerEntityMode mode)
    {
        // Selecting the current mode again does nothing, so the editor fields are not reloaded and
        // unsaved edits survive.
        if (_entityEditorMode == mode)
        {
            return;
        }

        _entityEditorMode = mode;
        if (mode == SchemaDesignerEntityMode.JsonDocument)
        {
            await LoadStructuredFromJsonAsync();
        }
    }

    /// <summary>
    /// Clears both new-key drafts before switching. The preview is reloaded and the editor fields
    /// are repopulated for the new key before the assigned menu group is recomputed.
    /// </summary>
    private async Task OnSelectedEntityChanged(string? value)
    {
        _newEntityKeyDraft = "";
        _cloneNewEntityKeyDraft = "";
        _selectedEntityKey = value;
        ReloadPreview();
        await LoadStructuredFromJsonAsync();
        RefreshAssignedMenuGroupId();
    }

    private async Task LoadStructuredFromJsonAsync()
    {
        // No selection means no editor state to load.
        if (string.IsNullOrWhiteSpace(_selectedEntityKey))
        {
            return;
        }

        try
        {
            var resolvedSchema = await GetResolvedEntitySchemaForKeyAsync(_selectedEntityKey);
            var schema = resolvedSchema;

            // An unresolved key still gets an editable schema, built as a minimal custom one.
            if (schema is null)
            {
                schema = BuildMinimalCustomEntitySchema(_selectedEntityKey);
            }
            // The key is forced to the trimmed selection, whatever the resolved schema carried.
            schema.EntityKey = _selectedEntityKey.Trim();
            PopulateStructuredEditorFromSchema(schema);
            // Called with notify false, so merge failures during a load are swallowed without a
            // message.
            await MergeDetailColumnsFromDetailSqlAsync(notify: false);
            await LoadListPreviewAsync();
        }
        catch (Exception ex)
        {
            // Failures are reported as a snackbar message and not rethrown, so initialization
            // continues.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Copies every schema section into editor fields. Null strings become "", null collections
    /// become empty lists, and a blank PrimaryKey becomes "ID1".
    /// </summary>
    private void PopulateStructuredEditorFromSchema(EntitySchema schema)
    {
        _showColumnsCsv = string.Join(",", schema.List?.ShowColumns ?? new List<string>());
        _listSql = schema.List?.Sql ?? "";
        _storeName = schema.List?.Store ?? "";
        _listOrderBy = schema.List?.OrderBy ?? "";
        _listRowLink = schema.List?.RowLink ?? "";
        _fixedFilter = schema.List?.FixedFilter ?? "";
        // Builds new item and mapping lists, so editing them does not touch the source schema's
        // FieldStores.
        _fieldStoreItems = (schema.List?.FieldStores ?? new(StringComparer.OrdinalIgnoreCase))
            .Select(x => new FieldStoreItem
            {
                ParamName = x.Key,
                ValueMappings = x.Value.Select(v => new KeyValueItem { Key = v.Key, Value = v.Value }).ToList()
            })
            .ToList();
        _entityTitle = schema.Title;
        _rootTableName = schema.TableName;
        _primaryKey = string.IsNullOrWhiteSpace(schema.PrimaryKey) ? "ID1" : schema.PrimaryKey;
        _langKey = schema.LangKey ?? "";
        _softDelete = schema.SoftDelete ?? "";
        _maCongTo = schema.MaCongTo ?? "";
        _counterId1Column = string.IsNullOrWhiteSpace(schema.CounterId1Column) ? "" : schema.CounterId1Column;
        _counterId2Column = string.IsNullOrWhiteSpace(schema.CounterId2Column) ? "" : schema.CounterId2Column;
        // Cleared on each load, so in Table mode ApplyCoreFieldsToSchema writes List.Sql as ""
        // until a table name is entered again.
        _tableName = "";

        _tabsItems = (schema.Tabs ?? new(StringComparer.OrdinalIgnoreCase))
            .Select(x => new KeyValueItem { Key = x.Key, Value = x.Value })
            .ToList();

        _summaryItems = (schema.Summary?.Fields ?? new List<EntityToolbarMetricDefinition>())
            .Select(CloneSummaryItem)
            .ToList();
        _summaryLocation = schema.Summary?.Location ?? "";
        // Dropdown is deep-copied through a JSON serialize/deserialize round trip, so editor rows
        // do not share it with the schema.
        _filterParamItems = (schema.List?.Parameters ?? new(StringComparer.OrdinalIgnoreCase))
            .Select(x => new FilterParamItem
            {
                Name = x.Key,
                Bind = x.Value.Bind,
                Value = x.Value.Value,
                Column = x.Value.Column,
                LabelKey = x.Value.LabelKey,
                Editor = x.Value.Editor,
                Default = x.Value.Default,
                Width = x.Value.Width,
                Dropdown = x.Value.Dropdown is null
                    ? null
                    : JsonSerializer.Deserialize<EntityDropdownDefinition>(JsonSerializer.Serialize(x.Value.Dropdown, JsonOpts), JsonOpts)
            })
            .ToList();

        _columnsItems = (schema.Columns ?? new List<EntityColumn>())
            .Select(CloneColumn)
            .ToList();
        EnsureSelectedColumnItem();

        _detailColumnsItems = (schema.Detail?.Columns ?? new List<EntityColumn>())
            .Select(CloneColumn)
            .ToList();
        EnsureSelectedDetailColumnItem();

        _detailTitle = schema.Detail?.Title ?? "";
        _detailTableName = schema.Detail?.TableName ?? "";
        _detailPrimaryKey = schema.Detail?.PrimaryKey ?? "";
        _detailListSql = schema.Detail?.List?.Sql ?? "";
        _detailListStore = schema.Detail?.List?.Store ?? "";
        _detailShowColumnsCsv = string.Join(",", schema.Detail?.List?.ShowColumns ?? new List<string>());

        // Non-blank SQL wins over a store name, and Table is the fallback: Sql " " with Store
        // "Proc" gives Store, and both blank gives Table.
        if (!string.IsNullOrWhiteSpace(_listSql))
        {
            _listSourceMode = ListSourceMode.Sql;
        }
        else if (!string.IsNullOrWhiteSpace(_storeName))
        {
            _listSourceMode = ListSourceMode.Store;
        }
        else
        {
            _listSourceMode = ListSourceMode.Table;
        }
    }

    /// <summary>
    /// Core fields go first; they also create List when it is null, which the later steps write
    /// into.
    /// </summary>
    private void ApplyStructuredEditorFieldsToSchema(EntitySchema schema)
    {
        ApplyCoreFieldsToSchema(schema);
        ApplySummaryToSchema(schema);
        ApplyFilterParametersToSchema(schema);
        ApplyTabsToSchema(schema);
        ApplyDetailToSchema(schema);
        ApplyColumnsToSchema(schema);
    }

    private void ApplySchemaSectionToSchema(EntitySchema schema, SchemaSaveSection section)
    {
        // Core fields are written for every section. Enum values not matched below save only the
        // core fields.
        ApplyCoreFieldsToSchema(schema);
        switch (section)
        {
            case SchemaSaveSection.All:
                ApplySummaryToSchema(schema);
                ApplyFilterParametersToSchema(schema);
                ApplyTabsToSchema(schema);
                ApplyDetailToSchema(schema);
                ApplyColumnsToSchema(schema);
                break;
            case SchemaSaveSection.Tabs:
                ApplyTabsToSchema(schema);
                break;
            case SchemaSaveSection.Summary:
                ApplySummaryToSchema(schema);
                break;
            case SchemaSaveSection.FilterParameters:
                ApplyFilterParametersToSchema(schema);
                break;
            case SchemaSaveSection.Columns:
                ApplyColumnsToSchema(schema);
                break;
            // Rewrites only Detail.Columns and creates Detail if needed, while the Detail case may
            // set the whole Detail to null.
            case SchemaSaveSection.DetailColumns:
                ApplyDetailColumnsToSchema(schema);
                break;
            case SchemaSaveSection.Detail:
                ApplyDetailToSchema(schema);
                break;
        }
    }

    /// <summary>
    /// Strings are trimmed and optional ones become null when blank, and PrimaryKey falls back to
    /// "ID1". The key is assigned untrimmed here, unlike the load path.
    /// </summary>
    private void ApplyCoreFieldsToSchema(EntitySchema schema)
    {
        schema.EntityKey = _selectedEntityKey;
        schema.Title = _entityTitle.Trim();
        schema.TableName = _rootTableName.Trim();
        schema.PrimaryKey = string.IsNullOrWhiteSpace(_primaryKey) ? "ID1" : _primaryKey.Trim();
        schema.LangKey = string.IsNullOrWhiteSpace(_langKey) ? null : _langKey.Trim();
        schema.SoftDelete = string.IsNullOrWhiteSpace(_softDelete) ? null : _softDelete.Trim();
        schema.MaCongTo = string.IsNullOrWhiteSpace(_maCongTo) ? null : _maCongTo.Trim();
        schema.CounterId1Column = string.IsNullOrWhiteSpace(_counterId1Column) ? null : _counterId1Column.Trim();
        schema.CounterId2Column = string.IsNullOrWhiteSpace(_counterId2Column) ? null : _counterId2Column.Trim();
        schema.List ??= new EntityListDefinition();
        // Empty and whitespace entries are dropped: " A, ,B " becomes ["A", "B"].
        schema.List.ShowColumns = _showColumnsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        schema.List.OrderBy = string.IsNullOrWhiteSpace(_listOrderBy) ? null : _listOrderBy.Trim();
        schema.List.RowLink = string.IsNullOrWhiteSpace(_listRowLink) ? null : _listRowLink.Trim();
        schema.List.FixedFilter = string.IsNullOrWhiteSpace(_fixedFilter) ? null : _fixedFilter.Trim();
        schema.List.FieldStores = ToFieldStoresDictionary(_fieldStoreItems);
        // Only one source survives. Sql and Table modes clear Store; Store mode clears Sql.
        if (_listSourceMode == ListSourceMode.Sql)
        {
            schema.List.Sql = _listSql.Trim();
            schema.List.Store = null;
        }
        else if (_listSourceMode == ListSourceMode.Table)
        {
            // Any "]" in the name is doubled inside the brackets: table x]y gives SELECT t.* FROM
            // dbo.[x]]y] t.
            schema.List.Sql = string.IsNullOrWhiteSpace(_tableName)
                ? ""
                : $"SELECT t.* FROM dbo.[{_tableName.Trim().Replace("]", "]]")}] t";
            schema.List.Store = null;
        }
        else
        {
            schema.List.Sql = null;
            schema.List.Store = _storeName.Trim();
        }
    }

    private void ApplySummaryToSchema(EntitySchema schema)
    {
        // Replaces the whole Summary with copies of the editor items; a blank location is stored
        // as null.
        schema.Summary = new EntitySchemaSummary
        {
            Fields = _summaryItems
                .Select(CloneSummaryItem)
                .ToList(),
            Location = string.IsNullOrWhiteSpace(_summaryLocation) ? null : _summaryLocation.Trim()
        };
    }

    private void ApplyFilterParametersToSchema(EntitySchema schema)
    {
        schema.List ??= new EntityListDefinition();
        var parameters = new Dictionary<string, EntityListParameterBinding>(StringComparer.OrdinalIgnoreCase);
        // Rows with blank names are skipped. Names compare case-insensitively, so with rows "From"
        // and "from" the later row's binding is kept under the first spelling.
        foreach (var row in _filterParamItems)
        {
            var name = (row.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            parameters[name] = new EntityListParameterBinding
            {
                Bind = row.Bind,
                Value = row.Value,
                Column = row.Column,
                LabelKey = row.LabelKey,
                Editor = row.Editor,
                Default = row.Default,
                Width = row.Width,
                Dropdown = CloneDropdown(row.Dropdown)
            };
        }

        schema.List.Parameters = parameters;
    }

    private void ApplyTabsToSchema(EntitySchema schema)
    {
        schema.Tabs = ToDictionary(_tabsItems);
    }

    private void ApplyDetailToSchema(EntitySchema schema)
    {
        // With table, title and SQL all blank, the detail is removed entirely, even if detail
        // columns, store or show columns were filled in.
        if (string.IsNullOrWhiteSpace(_detailTableName)
            && string.IsNullOrWhiteSpace(_detailTitle)
            && string.IsNullOrWhiteSpace(_detailListSql))
        {
            schema.Detail = null;
            return;
        }

        schema.Detail ??= new EntitySchema();
        schema.Detail.Title = _detailTitle.Trim();
        schema.Detail.TableName = _detailTableName.Trim();
        schema.Detail.PrimaryKey = string.IsNullOrWhiteSpace(_detailPrimaryKey) ? "ID1" : _detailPrimaryKey.Trim();
        schema.Detail.List ??= new EntityListDefinition();
        schema.Detail.List.Sql = _detailListSql.Trim();
        schema.Detail.List.Store = string.IsNullOrWhiteSpace(_detailListStore) ? null : _detailListStore.Trim();
        schema.Detail.List.ShowColumns = _detailShowColumnsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Columns with blank names are dropped, so a half-filled new row is not saved.
        schema.Detail.Columns = _detailColumnsItems
            .Select(CloneColumn)
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .ToList();
    }

    private void ApplyColumnsToSchema(EntitySchema schema)
    {
        // Columns are copied, and unnamed rows are dropped as for detail columns.
        schema.Columns = _columnsItems
            .Select(CloneColumn)
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .ToList();
    }

    private void ApplyDetailColumnsToSchema(EntitySchema schema)
    {
        schema.Detail ??= new EntitySchema();
        schema.Detail.Columns = _detailColumnsItems
            .Select(CloneColumn)
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .ToList();
    }

    private async Task ApplyStructuredToJsonAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedEntityKey))
        {
            return;
        }

        try
        {
            // A null deserialization result falls back to an empty document.
            var doc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts) ?? new MenuSchemaDesignerConfigDocument();
            // An empty row list keeps the stored groups rather than clearing them.
            if (_menuGroupRows.Count > 0)
            {
                doc.MenuGroups = CloneMenuGroups(_menuGroupRows);
            }

            // The current override JSON is fetched before editing and passed to MergeSchemaJson as
            // the base of the merge.
            var originalSchemaJson = await GetCurrentSchemaJsonForKeyAsync(_selectedEntityKey);
            var baseSchema = await GetResolvedEntitySchemaForKeyAsync(_selectedEntityKey) ?? BuildMinimalCustomEntitySchema(_selectedEntityKey);
            // The resolved schema is deep-copied through JSON, so applying editor fields does not
            // change the resolved instance.
            var clone = JsonSerializer.Deserialize<EntitySchema>(JsonSerializer.Serialize(baseSchema, JsonOpts), JsonOpts) ?? new EntitySchema();
            ApplyStructuredEditorFieldsToSchema(clone);

            var mergedSchemaJson = MergeSchemaJson(originalSchemaJson, clone, SchemaSaveSection.All);

            // Upsert by case-insensitive key: an existing override is replaced in place, keeping
            // its position, otherwise a new one is appended.
            var idx = doc.SchemaOverrides.FindIndex(x =>
                string.Equals(x.EntityKey, _selectedEntityKey, StringComparison.OrdinalIgnoreCase));
            var row = new DesignerSchemaOverrideConfig
            {
                EntityKey = _selectedEntityKey,
                SchemaJson = mergedSchemaJson
            };
            if (idx >= 0)
            {
                doc.SchemaOverrides[idx] = row;
            }
            else
            {
                doc.SchemaOverrides.Add(row);
            }

            // Uses the title taken from the editor, so the menu entry reflects an edited title.
            EnsureMenuItemForSchemaOverride(doc, _selectedEntityKey, mergedSchemaJson, clone.Title);

            // Previews and the assigned group are refreshed only after persistence succeeds; any
            // failure goes to the catch below.
            await PersistAndRefreshAsync(doc);
            ReloadPreview();
            await LoadListPreviewAsync();
            RefreshAssignedMenuGroupId();
            Snackbar.Add(L["SchemaMenuDesigner_Msg_AppliedToJson_MenuUpdated"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Saves one section. Unlike ApplyStructuredToJsonAsync, it starts from the stored override
    /// JSON or the resolver's fallback JSON rather than the resolved schema. It has no catch, so
    /// errors leave through RunWithBusyAsync to the caller.
    /// </summary>
    private async Task SaveSchemaSectionAsync(SchemaSaveSection section)
    {
        await RunWithBusyAsync(async () =>
        {
            var doc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts) ?? new MenuSchemaDesignerConfigDocument();
            if (_menuGroupRows.Count > 0)
            {
                doc.MenuGroups = CloneMenuGroups(_menuGroupRows);
            }

            var existingIndex = doc.SchemaOverrides.FindIndex(x =>
                string.Equals(x.EntityKey, _selectedEntityKey, StringComparison.OrdinalIgnoreCase));
            var originalSchemaJson = await GetCurrentSchemaJsonForKeyAsync(_selectedEntityKey);
            var baseSchemaJson = !string.IsNullOrWhiteSpace(originalSchemaJson)
                ? originalSchemaJson
                : SchemaEntityTitleResolver.ResolveWithFallback(_selectedEntityKey);

            // A null result still produces a schema carrying the selected key, and the key is
            // reassigned anyway for non-null results.
            var schema = JsonSerializer.Deserialize<EntitySchema>(baseSchemaJson, JsonOpts) ?? new EntitySchema { EntityKey = _selectedEntityKey };
            schema.EntityKey = _selectedEntityKey;
            ApplySchemaSectionToSchema(schema, section);

            // Receives the section, so MergeSchemaJson can limit what it takes from the edited
            // schema.
            var mergedSchemaJson = MergeSchemaJson(originalSchemaJson, schema, section);

            var row = new DesignerSchemaOverrideConfig
            {
                EntityKey = _selectedEntityKey,
                SchemaJson = mergedSchemaJson
            };

            if (existingIndex >= 0)
            {
                doc.SchemaOverrides[existingIndex] = row;
            }
            else
            {
                doc.SchemaOverrides.Add(row);
            }

            EnsureMenuItemForSchemaOverride(doc, _selectedEntityKey, mergedSchemaJson, schema.Title);

            await PersistAndRefreshAsync(doc);
            ReloadPreview();
            await LoadListPreviewAsync();
            RefreshAssignedMenuGroupId();
            // The section name is passed into the localized message, for example "Columns".
            Snackbar.Add(L["SchemaMenuDesigner_Msg_SchemaSectionSaved", section.ToString()], Severity.Info);
        });
    }

    /// <summary>
    /// Merges columns found in the detail preview cells into the detail column list. An empty cell
    /// list leaves it unchanged.
    /// </summary>
    private async Task MergeDetailColumnsFromDetailSqlAsync(bool notify)
    {
        try
        {
            var cells = await LoadDetailPreviewCellsForMergeAsync();
            if (cells.Count == 0)
                return;

            MergeColumnsFromPreviewCells(_detailColumnsItems, cells, EnsureSelectedDetailColumnItem, notify, "detail");
        }
        catch (Exception ex)
        {
            // Errors are shown as warnings only when notify is true; otherwise they are silently
            // ignored.
            if (notify)
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Warning);
        }
    }
}
